/*
 * Runs one pass that fetches routed cargas from the Fusion API and reconciles each one with the
 * ERP through the MU repository, writing to a log file for the day. BuscarCargasRoteirizadas
 * branches on TipoCarga. Montagem cargas go through ProcessarCarga, which builds an item-level
 * update from paged ControleRoteirizadorPedido lookups, updates MU, sends the items to
 * conferência, pushes the new load number to Fusion with retries and records a status for each
 * pedido. Routed or merged cargas go through AtualizarDadosCargaNoERP and are then finalized in
 * Fusion, and other types are only finalized. Failures are logged, written to ELMAH and folded
 * into a run-wide flag that decides the final summary.
 */
using AutoMapper;
using MonitorIntegracaoFusion.Business.Interfaces;
using MonitorIntegracaoFusion.Business.Services;
using MonitorIntegracaoFusion.Enums;
using MonitorIntegracaoFusion.Helpers;
using MonitorIntegracaoFusion.Infrastructure.Fusion;
using MonitorIntegracaoFusion.Infrastructure.Fusion.DTO.BuscarDados;
using MonitorIntegracaoFusion.Infrastructure.MU;
using MonitorIntegracaoFusion.Infrastructure.MU.DTO;
using Serilog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Runtime.InteropServices;

namespace MonitorIntegracaoFusion.Business
{
    /// <summary>
    /// The only mutable field is the logger, which each run replaces. _fusionRepository,
    /// _muRepository and the LogInfo/LogError helpers are not declared here, so they come from
    /// BaseService, which receives the mapper and both repositories from this constructor.
    /// </summary>
    public class BuscaCargasRoteirizadasService : BaseService, IBuscaCargasRoteirizadasService
    {
        /// <summary>
        /// Rebuilt on every run by ConfigurarLog, which disposes the previous instance before
        /// replacing it.
        /// </summary>
        private Serilog.Core.Logger _log;
        /// <summary>
        /// In this class it is only given the run's logger.
        /// </summary>
        private readonly IEnvioPedidoBaseService _envioPedido;
        /// <summary>
        /// Writes ControleRoteirizadorPedido rows through GravarControleRoteirizacaoItens, and its
        /// boolean result is treated as an error flag by every caller here.
        /// </summary>
        private readonly IControleRoteirizacaoBaseService _controleRoteirizacao;
        /// <summary>
        /// Raised at the very end of BuscarCargasRoteirizadas after the summary line. That happens
        /// whether the run succeeded or the outer catch handled a failure.
        /// </summary>
        public event Action OnFinalizar;
        public BuscaCargasRoteirizadasService(
            IMapper mapper,
            IFusionRepository fusionRepository,
            IMURepository muRepository,
            IEnvioPedidoBaseService envioPedido,
            IControleRoteirizacaoBaseService controleRoteirizacao)
            : base(mapper, fusionRepository, muRepository)
        {
            _envioPedido = envioPedido;
            _controleRoteirizacao = controleRoteirizacao;
        }

        /// <summary>
        /// Points all logging for a run at a file named after the current day, under the logsPath
        /// setting and a folder for the integration type, so several runs on one day write into the
        /// same file.
        /// </summary>
        private void ConfigurarLog()
        {
            // Slashes are replaced because they would otherwise be read as folder separators, so
            // the file name becomes day_month_year.
            string data = DateTime.Now.ToString("dd/MM/yyyy").Replace("/", "_");
            // Disposing the prior logger flushes and closes its file before the field is replaced.
            // On the first run the field is null and the call is skipped.
            _log?.Dispose();
            // shared: true lets other processes or loggers open the same file at the same time,
            // which matters because every run reopens the day's file.
            _log = new LoggerConfiguration().WriteTo.File(ConfigurationManager.AppSettings["logsPath"] + $"/{TipoIntegracao.BuscarCargasRoteirizadas}/{data}.txt", shared: true)
                                                .CreateLogger();
            // The base class and both collaborators receive this same logger instance.
            SetLogger(_log);
            _envioPedido.DefinirLog(_log);
            _controleRoteirizacao.DefinirLog(_log);
        }

        /// <summary>
        /// Entry point for one pass, and it does not rethrow. An exception from fetching, or from
        /// any carga step that escapes that step's own handlers, is logged and written to ELMAH,
        /// marks the run as failed and stops the loop. Cargas later in the list are then left
        /// unprocessed.
        /// </summary>
        public void BuscarCargasRoteirizadas()
        {
            ConfigurarLog();

            // Flag for the current carga, reset at the top of each iteration. Only the montagem
            // branch assigns it, from ProcessarCarga, and it drives the SUCESSO/ERRO line logged
            // for each carga.
            bool atualizarCargaFusionComErroEmAlgumMomento = false;
            // Flag for the whole run. Once true it stays true and turns the final summary into the
            // ERRO message that points to ControleRoteirizadorPedido and ELMAH.
            bool gravarControleRoteirizadorPedidoComErroEmAlgumMomento = false;

            LogInfo("");
            LogInfo("Iniciando obtenção e processamento de cargas roteirizadas na API Fusion.");
            LogInfo("");

            try
            {
                // The empty list is replaced by whatever the repository returns. The check below
                // covers both a null and an empty result.
                List<CargaDto> cargas = new List<CargaDto>();
                LogInfo("Obtendo cargas roteirizadas na API Fusion.");
                BuscarCargasDto cargasFusion = _fusionRepository.ObterCargasRoteirizadasFusion();
                cargas = cargasFusion.Cargas;
                if (cargas != null && cargas.Count > 0)
                {
                    LogInfo("");
                    LogInfo("Retorno API Fusion:");
                    // The raw API response is logged only when there is at least one carga to
                    // process.
                    LogInfo(cargasFusion.RetornoApi);
                    LogInfo("--||--");
                    LogInfo("");
                    LogInfo($"Cargas roteirizadas na API Fusion obtidas com sucesso. Total de cargas a serem processadas [{cargas.Count}]");
                    // One-based counter for the "x de y" progress lines. For example, the third of
                    // five cargas logs "Processando carga 3 de 5".
                    int totalProcessado = 1;
                    foreach (var carga in cargas)
                    {
                        LogInfo($"Processando carga {totalProcessado} de {cargas.Count}.");
                        atualizarCargaFusionComErroEmAlgumMomento = false;
                        // The comparison is exact and case-sensitive. Any other spelling falls
                        // through to the final branch and is finalized with the "não tratado"
                        // message.
                        if (carga.TipoCarga.Equals("T10_ROMANEIO_MONTAGEM_CARGA"))
                        {
                            LogInfo($"Carga [{carga.NumeroCarga}] do tipo [{carga.TipoCarga}]. Iniciando processamento.");
                            // True means failure: a failed check, a failed MU update, conferência
                            // or Fusion send, or a control-table write that returned true.
                            atualizarCargaFusionComErroEmAlgumMomento = ProcessarCarga(carga);
                            if (atualizarCargaFusionComErroEmAlgumMomento)
                            {
                                gravarControleRoteirizadorPedidoComErroEmAlgumMomento = true;
                            }
                            LogInfo($"Carga [{carga.NumeroCarga}] do tipo [{carga.TipoCarga}]. Processamento concluído.");
                        }
                        else if (carga.TipoCarga.Equals("T10_ROMANEIO_ROTEIRIZADO") || carga.TipoCarga.Equals("T10_ROMANEIO_UNIDO"))
                        {
                            LogInfo($"Carga [{carga.NumeroCarga}] do tipo [{carga.TipoCarga}]. Iniciando processamento.");

                            // Without a CargaErp there is nothing to update in the ERP. The carga
                            // is reported back to Fusion as inconsistent and no MU call is made.
                            if (carga.CargaErp == null)
                            {
                                string msg = $"Carga [{carga.NumeroCarga}] do tipo [{carga.TipoCarga}] com o campo da Carga ERP (t10_cargas_erp) com valor 'null'. Verificar suporte Fusion.";
                                LogInfo(msg);
                                FinalizarCargaInconsistente(carga, msg, string.Empty);
                            }
                            else if (!AtualizarDadosCargaNoERP(carga))
                            {
                                // Reached only when AtualizarDadosCargaNoERP returned false,
                                // meaning success. CargaErp holds one or more ERP load numbers
                                // separated by commas. For example, "123,456" splits into two
                                // entries and takes the merged-load path, while "123" yields one
                                // entry and goes straight to finalization.
                                string[] cargasErp = carga.CargaErp.Split(",");
                                // Stays empty unless the merged-load update throws. Its text
                                // becomes the motivo sent to Fusion, so the carga is still
                                // finalized, but with the error text attached.
                                string msgErroUnificacaoCarga = string.Empty;
                                if (cargasErp.Length > 1)
                                {
                                    LogInfo($"A Carga atual é decorrente de um processo de unificação de cargas (mais de um número de carga) [{carga.NumeroCarga}] do tipo [{carga.TipoCarga}]. Iniciando processo de atualização do IdRomaneioRoteirizador na ControleRoteirizadorPedido dos itens da carga.");
                                    try
                                    {
                                        // Rebuilds the full item list with paged lookups for each
                                        // pedido. Each pedido/remessa is then stamped Enviado with
                                        // this carga's number as IdRomaneioRoteirizador.
                                        AtualizarCargaDto atualizarCargaDto = MontarAtualizacaoCarga(carga);
                                        // Using |= means a later success cannot clear an error
                                        // recorded earlier in the run.
                                        gravarControleRoteirizadorPedidoComErroEmAlgumMomento |= GravarControleRoteirizacaoItens(carga, atualizarCargaDto, SituacaoIntegracaoSistema.Enviado, "Carga Atualizada (IdRomaneioRoteirizador) no ERP.");
                                    }
                                    catch (Exception ex)
                                    {
                                        // A thrown error is kept both in the run-wide flag and in
                                        // the motivo, instead of ending the run.
                                        gravarControleRoteirizadorPedidoComErroEmAlgumMomento = true;
                                        msgErroUnificacaoCarga = ex.Message;
                                    }
                                    // SUCESSO/ERRO here reads the run-wide flag, so an error from
                                    // an earlier carga in the same run also shows as ERRO.
                                    LogInfo($"Processo de atualização do IdRomaneioRoteirizador na ControleRoteirizadorPedido dos itens da carga [{carga.NumeroCarga}] concluída com [{(!gravarControleRoteirizadorPedidoComErroEmAlgumMomento ? "SUCESSO" : "ERRO")}].");
                                }
                                // Runs for both single and merged loads and echoes CargaErp back
                                // to Fusion. If this call fails it throws and ends the run through
                                // the outer catch.
                                FinalizarCargaOutrosStatus(carga, msgErroUnificacaoCarga, carga.CargaErp);
                            }
                            else
                            {
                                // AtualizarDadosCargaNoERP returned true, which means failure. It
                                // has already recorded the error, and if it caught an exception it
                                // has also reported the carga as inconsistent, so no finalization
                                // is sent from here.
                                gravarControleRoteirizadorPedidoComErroEmAlgumMomento = true;
                            }
                            LogInfo($"Carga [{carga.NumeroCarga}] do tipo [{carga.TipoCarga}]. Processamento concluído.");
                        }
                        else if (carga.TipoCarga.Equals("T10_ROMANEIO_FINALIZADO"))
                        {
                            // Finalized cargas are acknowledged with CargaFormadaErp rather than
                            // CargaErp and with an empty motivo. No ERP update is made.
                            FinalizarCargaOutrosStatus(carga, string.Empty, carga.CargaFormadaErp);
                        }
                        else
                        {
                            // Any other type gets no ERP work and is closed in Fusion with this
                            // text as the motivo.
                            string msg = "Tipo Evento não tratado na integração";
                            FinalizarCargaOutrosStatus(carga, msg, carga.CargaErp);
                        }
                        LogInfo($"Carga {totalProcessado} de {cargas.Count} processada com {(!atualizarCargaFusionComErroEmAlgumMomento ? "SUCESSO" : "ERRO")}.");
                        totalProcessado++;
                    }
                }
                else
                {
                    LogInfo($"Não existem cargas roteirizadas na API Fusion para serem processadas.");
                }
            }
            catch (Exception ex)
            {
                // Reaching here means the fetch, or a step outside a carga's own handling, failed,
                // for example a Fusion finalization call.
                gravarControleRoteirizadorPedidoComErroEmAlgumMomento = true;
                LogError("Erro ao obter e processar cargas roteirizadas na API Fusion: " + ex.Message, ex);
                // The ELMAH entry wraps only the message text and sets Source to the integration
                // type. The original exception is passed as the second argument.
                ElmahErrorWriter.GravarElmahError(new Exception($"Erro ao obter e processar cargas roteirizadas na API Fusion.", new Exception(ex.Message)) { Source = $"MonitorIntegracaoFusion.{TipoIntegracao.BuscarCargasRoteirizadas}" }, ex);
            }

            // Decided only by the run-wide flag. In the montagem branch, a failure on a single
            // carga is copied into it right away.
            string mensagemConclusao = !gravarControleRoteirizadorPedidoComErroEmAlgumMomento ? "SUCESSO!" : "ERRO! Verifique a tabela ControleRoteirizadorPedido e/ou ELMAH_Error";
            LogInfo($"Obtenção e processamento de cargas roteirizadas na API Fusion concluído com {mensagemConclusao}");
            // Subscribers are notified after the summary is logged, on both the success and the
            // error path.
            OnFinalizar();
        }

        /// <summary>
        /// Full creation flow for a montagem carga, returning true on any failure. The order of
        /// steps matters: the MU update returns the new ERP load number that the Fusion send needs,
        /// and conferência uses the item IDs gathered while building the DTO. An exception raised
        /// inside a catch block, such as a failed Fusion finalization, escapes to the caller.
        /// </summary>
        private bool ProcessarCarga(CargaDto carga)
        {
            bool erroStatus;
            // Stays null until the DTO is built.
            AtualizarCargaDto atualizarCargaDto = null;
            try
            {
                // A missing driver, a missing vehicle code, or a vehicle code of "0" all count as
                // having no carrier. Any of them stops processing before any MU call is made.
                if (string.IsNullOrEmpty(carga.Motorista) || string.IsNullOrEmpty(carga.CodigoVeiculo) || carga.CodigoVeiculo.Equals("0"))
                    throw new Exception($"Carga não possui transportadora e/ou motorista.");

                if (carga.PedidosCarga == null || carga.PedidosCarga.Count == 0)
                    throw new Exception($"Carga não possui pedidos.");

                // A failure while building the DTO is a plain Exception and lands in the generic
                // catch. That catch finalizes the carga in Fusion without writing control rows.
                atualizarCargaDto = MontarAtualizacaoCarga(carga);
                // Returns the ERP load number. A result of zero is rejected inside AtualizarCarga.
                int novaCarga = AtualizarCarga(carga, atualizarCargaDto);

                // Throws on the first pedido that MU rejects. Pedidos already sent stay sent, and
                // the carga is then reported as inconsistent.
                EnviarItensParaConferencia(atualizarCargaDto);

                // Either returns a response without error or throws after the configured retries.
                // When it throws, the generic catch reports the carga as inconsistent.
                var responseEnviarCargaFusion = EnviarCargaGeradaErpParaFusion(carga, novaCarga);

                if (responseEnviarCargaFusion.HasError)
                {
                    erroStatus = true;
                    GravarControleRoteirizacaoItens(carga, atualizarCargaDto, SituacaoIntegracaoSistema.ProcessadoComErro, responseEnviarCargaFusion.ErrorMessage);
                }
                else
                {
                    // Success path: each pedido/remessa row is marked Enviado with the Fusion
                    // carga number. The result of these writes becomes the method's result.
                    erroStatus = GravarControleRoteirizacaoItens(carga, atualizarCargaDto, SituacaoIntegracaoSistema.Enviado, "Carga Gerada no ERP.");
                }

                return erroStatus;
            }
            catch (ExternalException ex)
            {
                // Among the steps shown, AtualizarCarga is the one that raises ExternalException,
                // and it runs after the DTO is built. The control rows can therefore be marked
                // ProcessadoComErro here before Fusion is told.
                erroStatus = true;
                LogError(ex.Message, ex);
                GravarControleRoteirizacaoItens(carga, atualizarCargaDto, SituacaoIntegracaoSistema.ProcessadoComErro, ex.Message);
                FinalizarCargaInconsistente(carga, ex.Message, string.Empty);
                ElmahErrorWriter.GravarElmahError(ex);
            }
            catch (Exception ex)
            {
                // Plain exceptions come from the checks, the DTO build, a zero load number,
                // conferência or the Fusion send. They are logged and sent to ELMAH, but the
                // control rows are left untouched.
                LogError($"Erro ao processar carga Fusion [Nº: {carga.NumeroCarga} | Cod Int: {carga.CodigoIntegracao}]: " + ex.Message, ex);
                erroStatus = true;
                ElmahErrorWriter.GravarElmahError(new Exception($"Erro ao processar carga Fusion [Nº: {carga.NumeroCarga} | Cod Int: {carga.CodigoIntegracao}].", new Exception(ex.Message)) { Source = $"MonitorIntegracaoFusion.{TipoIntegracao.BuscarCargasRoteirizadas}" }, ex);
                // Called last, so the log and ELMAH entries already exist even if this Fusion call
                // throws and escapes.
                FinalizarCargaInconsistente(carga, ex.Message, string.Empty);
            }
            return erroStatus;
        }

        /// <summary>
        /// Reports a carga back to Fusion with a reason, after processing failures or when CargaErp
        /// is missing. Any failure, including a Fusion error response, is rethrown as a plain
        /// Exception carrying the carga identifiers and the motivo, so no ExternalException leaves
        /// this method.
        /// </summary>
        private void FinalizarCargaInconsistente(CargaDto carga, string motivo, string cargaErp = null)
        {
            try
            {
                // The machine name prefixes the return text. For example, motivo "Carga não possui
                // pedidos." on station HOST1 is sent as "[Estação: HOST1] - Carga não possui
                // pedidos.".
                string nomeEstacao = Environment.GetEnvironmentVariable("COMPUTERNAME") ?? "Estação_Não_Encontrada";
                LogInfo($"Sinalizando carga inconsistente [Número Carga: {carga.NumeroCarga} | Código Integracação: {carga.CodigoIntegracao} | Motivo: {motivo}] na API Fusion.");
                EnviarCargaDto enviarCargaDto = new EnviarCargaDto
                {
                    CodigoIntegracao = Convert.ToInt32(carga.CodigoIntegracao),
                    CargaErp = cargaErp,
                    RetornoCarga = $"[Estação: {nomeEstacao}] - " + motivo
                };
                // CodigoIntegracao is converted to int inside the try, so a non-numeric code also
                // ends up in the rethrown message.
                var atualizarCargaFusion = _fusionRepository.AtualizarCargaFusion(enviarCargaDto);
                if (atualizarCargaFusion.HasError)
                {
                    // The ExternalException is caught immediately below and wrapped again as a
                    // plain Exception.
                    throw new ExternalException(atualizarCargaFusion.ErrorMessage);
                }
                LogInfo($"Carga inconsistente [Número Carga: {carga.NumeroCarga} | Código Integracação: {carga.CodigoIntegracao} | Motivo: {motivo}] sinalizada na API Fusion com sucesso.");
            }
            catch (Exception ex)
            {
                throw new Exception($"Erro ao sinalizar carga inconsistente [Número Carga: {carga.NumeroCarga} | Código Integracação: {carga.CodigoIntegracao} | Motivo: {motivo}] na API Fusion: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds the same request as FinalizarCargaInconsistente, but logs it as a normal
        /// finalization and uses a CargaErp chosen by the caller, either CargaErp or
        /// CargaFormadaErp. An empty motivo still produces the station prefix, followed by nothing.
        /// </summary>
        private void FinalizarCargaOutrosStatus(CargaDto carga, string motivo, string cargaErp)
        {
            try
            {
                string nomeEstacao = Environment.GetEnvironmentVariable("COMPUTERNAME") ?? "Estação_Não_Encontrada";
                LogInfo($"Finalizando carga do Tipo: '{carga.TipoCarga}': [Número Carga: {carga.NumeroCarga} | Código Integracação: {carga.CodigoIntegracao}] na API Fusion.");
                EnviarCargaDto enviarCargaDto = new EnviarCargaDto
                {
                    CodigoIntegracao = Convert.ToInt32(carga.CodigoIntegracao),
                    CargaErp = cargaErp,
                    RetornoCarga = $"[Estação: {nomeEstacao}] - " + motivo
                };
                // A Fusion error response is thrown and then rewrapped below, so the main loop
                // receives a plain Exception that ends the run.
                var atualizarCargaFusion = _fusionRepository.AtualizarCargaFusion(enviarCargaDto);
                if (atualizarCargaFusion.HasError)
                {
                    throw new ExternalException(atualizarCargaFusion.ErrorMessage);
                }
                LogInfo($"Carga do Tipo: '{carga.TipoCarga}': [Número Carga: {carga.NumeroCarga} | Código Integracação: {carga.CodigoIntegracao}] finalizada na API Fusion com sucesso.");
            }
            catch (Exception ex)
            {
                throw new Exception($"Erro ao finalizar carga do Tipo: '{carga.TipoCarga}': [Número Carga: {carga.NumeroCarga} | Código Integracação: {carga.CodigoIntegracao}] na API Fusion: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes the ERP load number into the Fusion carga and, if Fusion reports an error,
        /// resends the same request. It returns only a response without error. Exhausting the
        /// retries, or any exception, ends in a plain Exception with both load numbers in its
        /// message.
        /// </summary>
        private BasicReturnFusionDto EnviarCargaGeradaErpParaFusion(CargaDto carga, int novaCarga)
        {
            try
            {
                LogInfo($"Enviando carga gerada pelo ERP " +
                            $"[{novaCarga} para a carga [{carga.NumeroCarga}] da API Fusion.");
                // Only CodigoIntegracao and CargaErp are set. RetornoCarga is left unset, unlike
                // in the finalization requests.
                EnviarCargaDto enviarCargaDto = new EnviarCargaDto
                {
                    CodigoIntegracao = Convert.ToInt32(carga.CodigoIntegracao),
                    CargaErp = novaCarga.ToString()
                };
                var atualizarCargaFusion = _fusionRepository.AtualizarCargaFusion(enviarCargaDto);
                if (atualizarCargaFusion.HasError)
                {
                    LogError($"Erro ao enviar carga gerada ERP para Fusion: {atualizarCargaFusion.ErrorMessage}", null);
                    LogInfo($"O sistema tentará reenviar para API Fusion novamente.");
                    // The retry limit comes from the TentativasEnvioCargaGeradaErpParaFusion
                    // setting.
                    int numeroTentativasReenvio;
                    int contTentativa = 1;
                    try
                    {
                        LogInfo("O número máximo de tentativas deve ser configurado no parâmetro de inicialização do monitor 'TentativasEnvioCargaGeradaErpParaFusion'.");
                        string tentativasReenvio = ConfigurationManager.AppSettings["TentativasEnvioCargaGeradaErpParaFusion"];
                        // A blank or missing setting becomes "10". A non-numeric value makes
                        // Convert.ToInt32 throw, and the catch below applies the same default.
                        tentativasReenvio = string.IsNullOrWhiteSpace(tentativasReenvio) ? "10" : tentativasReenvio;
                        numeroTentativasReenvio = Convert.ToInt32(tentativasReenvio);
                    }
                    catch (Exception ex)
                    {
                        LogError($"Erro ao converter parâmentro de inicialização [TentativasEnvioCargaGeradaErpParaFusion]: {ex.Message}.\n\nVerifique se o parâmetro está preenchido corretamente, com um número inteiro positivo maior que 0 (zero).", null);
                        LogInfo("O monitor irá ignorar a falha e executar até 10 tentativas de reenvio.");
                        numeroTentativasReenvio = 10;
                    }
                    // Retries start at attempt 1 and wait 2 seconds after each failed retry. With
                    // a limit of 3, the first call fails, retries 1, 2 and 3 fail, the counter
                    // reaches 4 and the exception is thrown. A limit of 0 or a negative value
                    // throws before any retry.
                    while (true)
                    {
                        if (contTentativa > numeroTentativasReenvio)
                        {
                            LogInfo($"Número máximo [{contTentativa}] de tentativas de reenvio antingidas. Será sinalizado erro no Fusion da carga [{carga.CodigoIntegracao}].");
                            throw new Exception(atualizarCargaFusion.ErrorMessage + $" Foram realizadas [{contTentativa}] tentativas de reenvio para o Fusion, porém sem sucesso.");
                        }
                        LogInfo($"Tentativa de reenvio {contTentativa} de {numeroTentativasReenvio}");
                        // The same request object is resent unchanged. The response variable is
                        // overwritten each time, so the final error message comes from the last
                        // attempt.
                        atualizarCargaFusion = _fusionRepository.AtualizarCargaFusion(enviarCargaDto);
                        if (!atualizarCargaFusion.HasError)
                            break;
                        contTentativa++;
                        // Blocks the thread, so the whole run waits. With the default limit, a
                        // persistent failure adds about 20 seconds of sleep for each carga.
                        System.Threading.Thread.Sleep(2000);
                    }
                }
                LogInfo($"Carga gerada pelo ERP " +
                            $"[{novaCarga} para a carga [{carga.NumeroCarga}] da API Fusion enviada com sucesso.");
                // At this point the response has no error: either the first call succeeded or the
                // loop broke on a successful retry.
                return atualizarCargaFusion;
            }
            catch (Exception ex)
            {
                // Every failure is rethrown as a plain Exception, so ProcessarCarga handles it in
                // its generic catch.
                throw new Exception($"Erro ao enviar numero de carga gera pelo ERP " +
                            $"[{novaCarga} para a carga [{carga.NumeroCarga}] da API Fusion: {ex.Message}");
            }
        }

        /// <summary>
        /// Sends the assembled DTO to MU and returns the ERP load number it produces. An MU error
        /// response becomes an ExternalException and a zero result becomes a plain Exception. Both
        /// are written to ELMAH and rethrown with the Fusion carga number prefixed, keeping their
        /// type so ProcessarCarga can tell them apart.
        /// </summary>
        private int AtualizarCarga(CargaDto carga, AtualizarCargaDto atualizarCargaDto)
        {
            try
            {
                LogInfo("Atualizando carga na API MU para a carga Fusion [" + carga.NumeroCarga + "].");

                LogInfo("Dados para atualização da carga Fusion [" + carga.NumeroCarga + "]:");

                // The payload is logged field by field before the call, so a rejected update can
                // be traced from the log.
                LogInfo($"CargaRoteirizador: [{atualizarCargaDto.CargaRoteirizador}]");
                LogInfo($"CodigoTransportadora: [{atualizarCargaDto.CodigoTransportadora}]");
                LogInfo($"Placa: [{atualizarCargaDto.Placa}]");
                LogInfo($"NomeMotorista: [{atualizarCargaDto.NomeMotorista}]");
                LogInfo("Pedidos:");
                atualizarCargaDto.Orcamentos.ForEach(o => {
                    LogInfo($"[{o.Orcamento}]");
                });

                var atualizeCarga = _muRepository.AtualizarCarga(atualizarCargaDto);
                LogInfo($"Atualização carga na API MU para a carga Fusion [{carga.NumeroCarga}] executada com [{(atualizeCarga.HasError ? "ERRO" : "SUCESSO")}].");
                // HasError is checked before Data, so Data is only read from a response without
                // error.
                if (atualizeCarga.HasError)
                {
                    throw new ExternalException(atualizeCarga.Error.UserMessage);
                }
                else if (atualizeCarga.Data == 0)
                {
                    // Zero counts as failure even when the response has no error flag. Only a
                    // non-zero value is returned.
                    throw new Exception($"Não foi possível atualizar carga, valor retornado = 0.");
                }
                else
                {
                    LogInfo("Atualização da carga na API MU para a carga Fusion [" + carga.NumeroCarga + "] concluída com sucesso.");
                    return atualizeCarga.Data;
                }
            }
            catch (ExternalException ex)
            {
                // ELMAH receives the inner exception here, and ProcessarCarga writes the rewrapped
                // one again, so one MU failure produces two ELMAH entries.
                ElmahErrorWriter.GravarElmahError(ex);
                throw new ExternalException("Erro ao atualizar carga na API MU numero carga Fusion [" + carga.NumeroCarga + "]: " + ex.Message);
            }
            catch (Exception ex)
            {
                ElmahErrorWriter.GravarElmahError(ex);
                throw new Exception("Erro ao atualizar carga na API MU da carga Fusion [" + carga.NumeroCarga + "]: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds the MU update for a montagem or merged carga. The header fields come from the
        /// carga, followed by one orcamento per pedido/remessa holding every item ID found in
        /// ControleRoteirizadorPedido. Any failure is rethrown naming the pedido and remessa being
        /// processed, which are 0 if it happened before the first pedido.
        /// </summary>
        private AtualizarCargaDto MontarAtualizacaoCarga(CargaDto carga)
        {
            int pedido = 0;
            int remessa = 0;
            // This initializer sits outside the try, so an exception from converting NumeroCarga
            // is not wrapped with the pedido context.
            AtualizarCargaDto atualizarCargaDto = new AtualizarCargaDto
            {
                CargaRoteirizador = Convert.ToInt32(carga.NumeroCarga),
                CodigoTransportadora = carga.CodigoVeiculo,
                Placa = carga.PlacaVeiculo,
                NomeMotorista = carga.Motorista,
                Orcamentos = new List<OrcamentoCargaDto>()
            };

            try
            {
                foreach (var pedidoCarga in carga.PedidosCarga)
                {
                    // Copied into outer variables so the catch can name the pedido/remessa that
                    // failed.
                    pedido = pedidoCarga.NumeroPedido;
                    remessa = pedidoCarga.NumeroRemessa;
                    LogInfo($"Montando objeto para atualização de carga na API MU do pedido: {pedidoCarga.NumeroPedido}, remessa: {pedidoCarga.NumeroRemessa} da carga {carga.NumeroCarga}.");
                    // DestinoRoteirizador is filled only for T10_ROMANEIO_MONTAGEM_CARGA. The
                    // merged-load path calls this with ROTEIRIZADO or UNIDO cargas and so sends an
                    // empty destination.
                    OrcamentoCargaDto orcamentoCarga = new OrcamentoCargaDto
                    {
                        Orcamento = pedidoCarga.NumeroPedido,
                        Remessa = pedidoCarga.NumeroRemessa,
                        OrdemEntrega = pedidoCarga.OrdemEntrega,
                        DestinoRoteirizador = carga.TipoCarga.Equals("T10_ROMANEIO_MONTAGEM_CARGA") ? carga.DestinoRoteirizador : "",
                        Itens = new List<ItemOrcamentoCargaDto>()
                    };
                    LogInfo($"Obtendo IDs dos itens do pedido: {pedidoCarga.NumeroPedido}, remessa: {pedidoCarga.NumeroRemessa} da carga {carga.NumeroCarga}.");
                    // Pages start at 1 and the loop stops on IsLastPage. totalPagina is taken from
                    // the first response's PageCount and is used only in the log. For example, if
                    // page 3 reports IsLastPage, pages 1, 2 and 3 are fetched and their entities
                    // joined.
                    int paginaAtual = 1;
                    int totalPagina = 0;
                    var listaItensPedido = new List<ControleRoteirizadorPedidoDto>();
                    while (true)
                    {
                        LogInfo($"Obtendo IDs dos itens do pedido: {pedidoCarga.NumeroPedido}, remessa: {pedidoCarga.NumeroRemessa} da carga {carga.NumeroCarga} [Página:{paginaAtual}].");
                        // Filters by pedido and remessa only, with the other filters null. The
                        // current logger is passed through.
                        var obterInfoControleRoteirizadoPedido = _muRepository.ObterPorPedidoEItem(paginaAtual, null, pedidoCarga.NumeroPedido, pedidoCarga.NumeroRemessa, null, null, null, GetLog());
                        if (obterInfoControleRoteirizadoPedido.HasError)
                        {
                            throw new Exception($"Erro ao obter IDs dos itens do pedido: {pedidoCarga.NumeroPedido}, remessa: {pedidoCarga.NumeroRemessa}:" + " " + obterInfoControleRoteirizadoPedido.Error.UserMessage);
                        }
                        // Any page without entities aborts the whole carga, so a pedido with no
                        // control rows is never sent with an empty item list.
                        if (!obterInfoControleRoteirizadoPedido.HasError && !obterInfoControleRoteirizadoPedido.Data.HasEntities)
                        {
                            throw new Exception("Não foram encontrados registros na ControleRoteirizadorPedido " +
                                                $"para o pedido: {pedidoCarga.NumeroPedido}, remessa: {pedidoCarga.NumeroRemessa}.");
                        }
                        totalPagina = totalPagina == 0 ? obterInfoControleRoteirizadoPedido.Data.PageCount : totalPagina;
                        LogInfo($"IDs dos itens do pedido: {pedidoCarga.NumeroPedido}, remessa: {pedidoCarga.NumeroRemessa} da carga {carga.NumeroCarga} obtidos com sucesso. Processando [Página {paginaAtual} de {totalPagina}].");
                        listaItensPedido.AddRange(obterInfoControleRoteirizadoPedido.Data.Entities);
                        if (obterInfoControleRoteirizadoPedido.Data.IsLastPage)
                            break;
                        paginaAtual = paginaAtual + 1;
                    }
                    LogInfo($"[{listaItensPedido.Count}] IDs dos itens do pedido: {pedidoCarga.NumeroPedido}, remessa: {pedidoCarga.NumeroRemessa} da carga {carga.NumeroCarga} obtidos com sucesso.");
                    // Each control row contributes one item ID, in the order the pages returned
                    // them.
                    foreach (var itemPedido in listaItensPedido)
                    {
                        ItemOrcamentoCargaDto itemOrcamentoCargaDto = new ItemOrcamentoCargaDto { IdItem = itemPedido.IdItemPedido };
                        orcamentoCarga.Itens.Add(itemOrcamentoCargaDto);
                        LogInfo($"Item [{itemOrcamentoCargaDto.IdItem}] do pedido: {pedidoCarga.NumeroPedido}, remessa: {pedidoCarga.NumeroRemessa} da carga {carga.NumeroCarga} adicionado para atualização da carga.");
                    }
                    // The orcamento is added only after all of its pages were read.
                    atualizarCargaDto.Orcamentos.Add(orcamentoCarga);
                    LogInfo($"Montagem do objeto para atualização de carga na API MU do pedido:" +
                                $" {pedidoCarga.NumeroPedido}, remessa: {pedidoCarga.NumeroRemessa} da carga {carga.NumeroCarga} concluída com sucesso.");
                }
                return atualizarCargaDto;
            }
            catch (Exception ex)
            {
                throw new Exception("Erro ao montar objeto para atualização de carga na API MU do " +
                                $"pedido: {pedido}, remessa: {remessa} da carga: {carga.NumeroCarga}: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes one control row per orcamento in the DTO and returns true if any write returned
        /// true. The |= operator on bool does not short-circuit, so every orcamento is written even
        /// after a true result. The last argument is the carga number when situacao is Enviado and
        /// 0 for any other situacao.
        /// </summary>
        private bool GravarControleRoteirizacaoItens(CargaDto carga, AtualizarCargaDto atualizarCargaDto, SituacaoIntegracaoSistema situacao, string mensagem)
        {
            bool gravarControleRoteirizadorPedidoComErroEmAlgumMomento = false;
            foreach (var pedidoCarga in atualizarCargaDto.Orcamentos)
            {
                gravarControleRoteirizadorPedidoComErroEmAlgumMomento |=
                   _controleRoteirizacao.GravarAtualizarControleRoteirizadorPedido(
                                                         pedidoCarga.Orcamento,
                                                         pedidoCarga.Remessa,
                                                         string.Empty,
                                                         mensagem,
                                                         situacao,
                                                         null,
                                                         TipoIntegracao.BuscarCargasRoteirizadas,
                                                         situacao == SituacaoIntegracaoSistema.Enviado ? Convert.ToInt32(carga.NumeroCarga) : 0);
            }
            return gravarControleRoteirizadorPedidoComErroEmAlgumMomento;
        }

        /// <summary>
        /// Same as the overload above, but for the data-update DTO and using an if instead of |=.
        /// Every orcamento is still written.
        /// </summary>
        private bool GravarControleRoteirizacaoItens(CargaDto carga, AtualizarDadosCargaRoteirizadorDto atualizarDadosCargaDto, SituacaoIntegracaoSistema situacao, string mensagem)
        {
            bool gravarControleRoteirizadorPedidoComErroEmAlgumMomento = false;
            foreach (var pedidoCarga in atualizarDadosCargaDto.Orcamentos)
            {
                if (_controleRoteirizacao.GravarAtualizarControleRoteirizadorPedido(
                                                         pedidoCarga.Orcamento,
                                                         pedidoCarga.Remessa,
                                                         string.Empty,
                                                         mensagem,
                                                         situacao,
                                                         null,
                                                         TipoIntegracao.BuscarCargasRoteirizadas,
                                                         situacao == SituacaoIntegracaoSistema.Enviado ? Convert.ToInt32(carga.NumeroCarga) : 0))
                {
                    gravarControleRoteirizadorPedidoComErroEmAlgumMomento = true;
                }
            }
            return gravarControleRoteirizadorPedidoComErroEmAlgumMomento;
        }

        /// <summary>
        /// Sends each orcamento's item IDs to MU for conferência, one request per orcamento, in DTO
        /// order. The first orcamento MU rejects is logged and thrown, and the ones after it are
        /// not sent.
        /// </summary>
        private void EnviarItensParaConferencia(AtualizarCargaDto atualizarCargaDto)
        {
            LogInfo("Enviar itens para conferência.");
            LogInfo($"Quatidade de orçamentos: [{atualizarCargaDto.Orcamentos?.Count}]");
            foreach (var orcamento in atualizarCargaDto.Orcamentos)
            {
                LogInfo($"Orçamento: [{orcamento.Orcamento}].");
                EnviarItensConferenciaPedidoDto enviarItensConferenciaPedidoDto = new EnviarItensConferenciaPedidoDto()
                {
                    IdItem = new List<int>(),
                    NumeroPedido = orcamento.Orcamento
                };
                LogInfo("Adicionando Ids Itens.");
                foreach (var item in orcamento.Itens)
                {
                    LogInfo($"Item: [{item.IdItem}] adicionado para o envio para conferência.");
                    enviarItensConferenciaPedidoDto.IdItem.Add(item.IdItem);
                }
                LogInfo("Enviando itens para conferência.");
                var responseEnviarItensConferencia = _muRepository.EnviarItemConferencia(enviarItensConferenciaPedidoDto);
                LogInfo($"Itens para conferência enviado com {(!responseEnviarItensConferencia.HasError ? "SUCESSO" : "ERRO")}.");
                if (responseEnviarItensConferencia.HasError)
                {
                    var msgErro = $"Não foi possível enviar item para conferência do pedido {enviarItensConferenciaPedidoDto.NumeroPedido}. " + responseEnviarItensConferencia.Error.UserMessage;
                    LogError(msgErro, null);
                    throw new Exception(msgErro);
                }
            }
        }

        /// <summary>
        /// Update path for ROTEIRIZADO and UNIDO cargas, returning true on failure. It applies the
        /// same checks as ProcessarCarga but makes a single MU data-update call, with no new load
        /// and no conferência. An MU error response only marks the control rows ProcessadoComErro,
        /// while a caught exception also reports the carga to Fusion as inconsistent.
        /// </summary>
        private bool AtualizarDadosCargaNoERP(CargaDto carga)
        {
            bool erroStatus;
            AtualizarDadosCargaRoteirizadorDto? atualizarDadosCargaDto = null;
            try
            {
                // These checks match ProcessarCarga. Failing them sends the carga to the generic
                // catch, which reports it as inconsistent.
                if (string.IsNullOrEmpty(carga.Motorista) || string.IsNullOrEmpty(carga.CodigoVeiculo) || carga.CodigoVeiculo.Equals("0"))
                    throw new Exception($"Carga não possui transportadora e/ou motorista.");

                if (carga.PedidosCarga == null || carga.PedidosCarga.Count == 0)
                    throw new Exception($"Carga não possui pedidos.");

                atualizarDadosCargaDto = MontarAtualizacaoDadosCarga(carga);

                var responseCargaAtualizadaMu = _muRepository.AtualizarDadosCargaRoteirizador(atualizarDadosCargaDto);

                if (responseCargaAtualizadaMu.HasError)
                {
                    erroStatus = true;
                    GravarControleRoteirizacaoItens(carga, atualizarDadosCargaDto, SituacaoIntegracaoSistema.ProcessadoComErro, responseCargaAtualizadaMu.Error.UserMessage);
                }
                else
                {
                    // Marks the rows Enviado with the Fusion carga number. A write that returns
                    // true makes the result true, and the caller then skips finalization.
                    erroStatus = GravarControleRoteirizacaoItens(carga, atualizarDadosCargaDto, SituacaoIntegracaoSistema.Enviado, "Carga atualizada no ERP.");
                }

                return erroStatus;
            }
            catch (ExternalException ex)
            {
                erroStatus = true;
                LogError(ex.Message, ex);
                GravarControleRoteirizacaoItens(carga, atualizarDadosCargaDto, SituacaoIntegracaoSistema.ProcessadoComErro, ex.Message);
                FinalizarCargaInconsistente(carga, ex.Message, string.Empty);
                ElmahErrorWriter.GravarElmahError(ex);
            }
            catch (Exception ex)
            {
                LogError($"Erro ao processar carga Fusion [Nº: {carga.NumeroCarga} | Cod Int: {carga.CodigoIntegracao}]: " + ex.Message, ex);
                erroStatus = true;
                ElmahErrorWriter.GravarElmahError(new Exception($"Erro ao processar carga Fusion [Nº: {carga.NumeroCarga} | Cod Int: {carga.CodigoIntegracao}].", new Exception(ex.Message)) { Source = $"MonitorIntegracaoFusion.{TipoIntegracao.BuscarCargasRoteirizadas}" }, ex);
                FinalizarCargaInconsistente(carga, ex.Message, string.Empty);
            }
            return erroStatus;
        }

        /// <summary>
        /// Uses the same paged item lookup as MontarAtualizacaoCarga, but the DTO carries only
        /// orcamentos: no carrier, plate, driver, load number or OrdemEntrega. DestinoRoteirizador
        /// is always taken from the carga, and items are added without logging each one.
        /// </summary>
        private AtualizarDadosCargaRoteirizadorDto MontarAtualizacaoDadosCarga(CargaDto carga)
        {
            int pedido = 0;
            int remessa = 0;
            AtualizarDadosCargaRoteirizadorDto atualizarDadosCargaDto = new AtualizarDadosCargaRoteirizadorDto
            {
                Orcamentos = new List<OrcamentoCargaDto>()
            };

            try
            {
                foreach (var pedidoCarga in carga.PedidosCarga)
                {
                    pedido = pedidoCarga.NumeroPedido;
                    remessa = pedidoCarga.NumeroRemessa;
                    LogInfo($"Montando objeto para atualização de carga na API MU do pedido: {pedidoCarga.NumeroPedido}, remessa: {pedidoCarga.NumeroRemessa} da carga {carga.NumeroCarga}.");
                    OrcamentoCargaDto orcamentoCarga = new OrcamentoCargaDto
                    {
                        Orcamento = pedidoCarga.NumeroPedido,
                        Remessa = pedidoCarga.NumeroRemessa,
                        DestinoRoteirizador = carga.DestinoRoteirizador,
                        Itens = new List<ItemOrcamentoCargaDto>()
                    };
                    LogInfo($"Obtendo IDs dos itens do pedido: {pedidoCarga.NumeroPedido}, remessa: {pedidoCarga.NumeroRemessa} da carga {carga.NumeroCarga}.");
                    int paginaAtual = 1;
                    int totalPagina = 0;
                    var listaItensPedido = new List<ControleRoteirizadorPedidoDto>();
                    while (true)
                    {
                        LogInfo($"Obtendo IDs dos itens do pedido: {pedidoCarga.NumeroPedido}, remessa: {pedidoCarga.NumeroRemessa} da carga {carga.NumeroCarga} [Página:{paginaAtual}].");
                        var obterInfoControleRoteirizadoPedido = _muRepository.ObterPorPedidoEItem(paginaAtual, null, pedidoCarga.NumeroPedido, pedidoCarga.NumeroRemessa, null, null, null, GetLog());
                        if (obterInfoControleRoteirizadoPedido.HasError)
                        {
                            throw new Exception($"Erro ao obter IDs dos itens do pedido: {pedidoCarga.NumeroPedido}, remessa: {pedidoCarga.NumeroRemessa}:" + " " + obterInfoControleRoteirizadoPedido.Error.UserMessage);
                        }
                        if (!obterInfoControleRoteirizadoPedido.HasError && !obterInfoControleRoteirizadoPedido.Data.HasEntities)
                        {
                            throw new Exception("Não foram encontrados registros na ControleRoteirizadorPedido " +
                                                $"para o pedido: {pedidoCarga.NumeroPedido}, remessa: {pedidoCarga.NumeroRemessa}.");
                        }
                        // As in MontarAtualizacaoCarga, the page count from the first response is
                        // used only in the log, and IsLastPage ends the loop.
                        totalPagina = totalPagina == 0 ? obterInfoControleRoteirizadoPedido.Data.PageCount : totalPagina;
                        LogInfo($"IDs dos itens do pedido: {pedidoCarga.NumeroPedido}, remessa: {pedidoCarga.NumeroRemessa} da carga {carga.NumeroCarga} obtidos com sucesso. Processando [Página {paginaAtual} de {totalPagina}].");
                        listaItensPedido.AddRange(obterInfoControleRoteirizadoPedido.Data.Entities);
                        if (obterInfoControleRoteirizadoPedido.Data.IsLastPage)
                            break;
                        paginaAtual = paginaAtual + 1;
                    }
                    LogInfo($"[{listaItensPedido.Count}] IDs dos itens do pedido: {pedidoCarga.NumeroPedido}, remessa: {pedidoCarga.NumeroRemessa} da carga {carga.NumeroCarga} obtidos com sucesso.");
                    foreach (var itemPedido in listaItensPedido)
                    {
                        ItemOrcamentoCargaDto itemOrcamentoCargaDto = new ItemOrcamentoCargaDto { IdItem = itemPedido.IdItemPedido };
                        orcamentoCarga.Itens.Add(itemOrcamentoCargaDto);
                    }
                    atualizarDadosCargaDto.Orcamentos.Add(orcamentoCarga);
                    LogInfo($"Montagem do objeto para atualização de dados da carga na API MU do pedido:" +
                                $" {pedidoCarga.NumeroPedido}, remessa: {pedidoCarga.NumeroRemessa} da carga {carga.NumeroCarga} concluída com sucesso.");
                }
                return atualizarDadosCargaDto;
            }
            catch (Exception ex)
            {
                // The message names the last pedido/remessa reached, which lets a failing pedido
                // be found in the control table.
                throw new Exception("Erro ao montar objeto para atualização de dados da carga na API MU do " +
                                $"pedido: {pedido}, remessa: {remessa} da carga: {carga.NumeroCarga}: {ex.Message}");
            }
        }
    }
}
