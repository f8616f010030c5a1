/*
 * Reads the routing events not yet processed from the MU repository and hands each one, according
 * to its event code, to the event operations service. It records progress flags on each event back
 * through the repository as it goes. ProcessarEventosRoteirizador is the entry point: it rebuilds
 * a daily file logger that the three injected services share, then loops over the events so that
 * one failing event does not stop the rest. ProcessarEvento first loads every note of the event's
 * romaneio and then branches on CodigoEvento. After each finished step it sets a flag on the event
 * to 1 and saves it with GravarEventoRoteirizador, which throws when the repository reports an
 * error.
 */
using AutoMapper;
using Microsoft.Extensions.DependencyInjection;
using MonitorIntegracaoFusion.Business.Interfaces;
using MonitorIntegracaoFusion.Business.Services;
using MonitorIntegracaoFusion.Enums;
using MonitorIntegracaoFusion.Helpers;
using MonitorIntegracaoFusion.Infrastructure.Fusion;
using MonitorIntegracaoFusion.Infrastructure.MU;
using MonitorIntegracaoFusion.Infrastructure.MU.Contracts;
using MonitorIntegracaoFusion.Infrastructure.MU.DTO;
using Newtonsoft.Json;
using Serilog;
using Serilog.Core;
using GalraRo.MonitorIntegracaoFusion.Domain.MU;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace MonitorIntegracaoFusion.Business
{
    public class ProcessarEventosRoteirizadorService : BaseService, IProcessarEventosRoteirizadorService
    {
        /// <summary>
        /// Replaced on every run by ConfigurarLog, which disposes the previous instance first.
        /// </summary>
        private Logger _log;
        private readonly IEnvioPedidoBaseService _envioPedido;
        private readonly IControleRoteirizacaoBaseService _controleRoteirizacao;
        private readonly IOperacoesDeEventosService _operacoesDeEventoService;
        /// <summary>
        /// Raised at the end of ProcessarEventosRoteirizador, after a successful run and after
        /// errors caught by its handlers.
        /// </summary>
        public event Action OnFinalizar;

        /// <summary>
        /// True when the key is absent, or when its value, lowercased and with trailing whitespace
        /// trimmed, equals "true": "True " gives true, while "false" or "" give false. Being static
        /// readonly, it is read once per process.
        /// </summary>
        private static readonly bool _integrarSAM =
            ConfigurationManager.AppSettings["integrarSAM"] == null ||
            (ConfigurationManager.AppSettings["integrarSAM"])?.ToLower()?.TrimEnd() == "true";

        /// <summary>
        /// Mapper and repositories go to BaseService, and the MU repository passed there is the
        /// _muRepository used below; the three services are kept for the dispatch in
        /// ProcessarEvento.
        /// </summary>
        public ProcessarEventosRoteirizadorService(
            IMapper mapper,
            IFusionRepository fusionRepository,
            IMURepository muRepository,
            IEnvioPedidoBaseService envioPedido,
            IControleRoteirizacaoBaseService controleRoteirizacao,
            IOperacoesDeEventosService operacoesDeEventoService)
            : base(mapper, fusionRepository, muRepository)
        {
            _envioPedido = envioPedido;
            _controleRoteirizacao = controleRoteirizacao;
            _operacoesDeEventoService = operacoesDeEventoService;
        }

        private void ConfigurarLog()
        {
            // Turns the day into a name like dd_MM_yyyy, so each calendar day writes to its own
            // file.
            string agora = DateTime.Now.ToString("dd/MM/yyyy").Replace("/", "_");

            // Disposing the previous run's logger flushes it and releases its file before a new
            // one is opened on the same path.
            _log?.Dispose();
            // Path is logsPath plus /ProcessarEventosRoteirizador/<day>.txt; shared: true lets
            // more than one logger append to the same file, and the size limit is 1073741824 bytes
            // (1 GiB).
            _log = new LoggerConfiguration()
                .WriteTo
                .File(ConfigurationManager.AppSettings["logsPath"] + string.Format("/{0}/{1}.txt", TipoIntegracao.ProcessarEventosRoteirizador, agora),
                              outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                                     fileSizeLimitBytes: 1073741824,
                                     shared: true)
                .CreateLogger();

            // The same logger goes to the base class and to every injected service, so all output
            // of a run lands in one file; this must happen before any LogInfo call, which is why
            // the run starts here.
            SetLogger(_log);

            _envioPedido.DefinirLog(_log);
            _controleRoteirizacao.DefinirLog(_log);
            _operacoesDeEventoService.DefinirLog(_log);
        }





        public void ProcessarEventosRoteirizador()
        {
            ConfigurarLog();

            // Set by any failing event or by the outer failure; it only selects the wording of the
            // closing log line.
            bool hasError = false;

            LogInfo("");
            LogInfo("Iniciando obtenção e processamento de eventos Fusion na API MU.");
            LogInfo("");

            try
            {
                LogInfo("Obtendo eventos gravados na API MU.");

                var responseEventosGravados = _muRepository.ObterListaEventosNaoProcessados(GetLog());

                // A repository error becomes an exception caught by the outer handler, ending the
                // run before any event is processed.
                if (responseEventosGravados.HasError)
                {
                    throw new Exception(responseEventosGravados.Error.UserMessage);
                }

                if (responseEventosGravados.Data.Count() == 0)
                {
                    LogInfo("Não existem eventos a serem processados.");
                }
                else
                {

                    LogInfo("Eventos gravados obtidos com sucesso.");
                    LogInfo(string.Format("Inciando processamento de eventos. [{0} eventos a serem processados].", responseEventosGravados.Data.Count()));

                    // Events are handled in the order the repository returns them; the inner try
                    // keeps one event's exception from stopping the loop.
                    foreach (var evento in responseEventosGravados.Data)
                    {
                        try
                        {
                            LogInfo(string.Format("Processando evento {0}-{1} ", evento.CodigoEvento, evento.DescricaoEvento) +
                                    string.Format("- [NumeroCarga: {0} | IdRomaneio: {1}].", evento.NumeroCarga, evento.IdRomaneio));

                            ProcessarEvento(evento);

                            LogInfo(string.Format("Evento {0}-{1} - [NumeroCarga: {2} | IdRomaneio: {3}] processado com sucesso.",
                                                                     evento.CodigoEvento, evento.DescricaoEvento, evento.NumeroCarga, evento.IdRomaneio));
                        }
                        catch (Exception ex)
                        {
                            // The error is logged and also written to ELMAH, then the loop moves
                            // on to the next event.
                            hasError = true;

                            LogError(string.Format("Erro ao processar evento {0}-{1} - [NumeroCarga: {2} | IdRomaneio: {3}] da API Fusion: {4}",
                                                                          evento.CodigoEvento, evento.DescricaoEvento,
                                                                          evento.NumeroCarga, evento.IdRomaneio, ex.Message),
                                     ex);



                            // The ELMAH entry wraps a new exception that carries only the original
                            // message, tagged with this integration's source name; the original
                            // exception is passed alongside.
                            ElmahErrorWriter.GravarElmahError(new Exception(string.Format("Erro ao obter e processar evento {0}-{1}", evento.CodigoEvento, evento.DescricaoEvento) +
                                                                                 string.Format(" - [NumeroCarga: {0} | IdRomaneio: {1}] da API Fusion.", evento.NumeroCarga, evento.IdRomaneio), new Exception(ex.Message))
                            { Source = String.Format("MonitorIntegracaoFusion.{0}", TipoIntegracao.ProcessarEventosRoteirizador) }, ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached when fetching the list fails or an exception escapes outside the
                // per-event handler.
                hasError = true;

                LogError("Erro ao obter e processar eventos da API Fusion: " + ex.Message, ex);

                ElmahErrorWriter.GravarElmahError(new Exception("Erro ao obter e processar eventos da API Fusion.", new Exception(ex.Message))
                { Source = String.Format("MonitorIntegracaoFusion.{0}", TipoIntegracao.ProcessarEventosRoteirizador) }, ex);
            }

            // The failure text points to ControleRoteirizadorPedido and ELMAH_Error as the places
            // to inspect.
            string retornoResultado = !hasError ? "SUCESSO!" : "ERRO! Verifique a tabela ControleRoteirizadorPedido e/ou ELMAH_Error";

            LogInfo("Obtenção e processamento de cargas roteirizadas na API Fusion concluído com " + retornoResultado);

            OnFinalizar();
        }

        /// <summary>
        /// Loads all notes of the event's romaneio, then acts by code: 1 affects every note,
        /// 998/999 affect every note with per-note failures tolerated, and the remaining handled
        /// codes act on the single note matching the event's order and remessa. Exceptions not
        /// caught here propagate to the per-event handler in ProcessarEventosRoteirizador.
        /// </summary>
        private void ProcessarEvento(EventoRoteirizadorDto evento)
        {
            LogInfo($"Método ProcessarEvento INICIO -> CodigoEvento:{evento.CodigoEvento} - DataEvento:{evento.DataEvento} - NumeroPedido:{evento.NumeroPedido} - Remessa:{evento.Remessa} {evento.IdRomaneio}");
            List<ControleRoteirizadorNotaFiscalDadosNFDto> controleRoteirizadorNotaFiscalPorRomaneio = null;



            try
            {
                // Every branch below depends on this list.
                controleRoteirizadorNotaFiscalPorRomaneio = _operacoesDeEventoService.ObterControleRoteirizadorTodasNotasRomaneio(evento.IdRomaneio, 1000);
            }
            catch (Exception ex)
            {
                // On lookup failure, tries to persist the AdicionarHistoricoExpedicao flag; any
                // error from that attempt is swallowed so that the throw below rethrows the lookup
                // exception with its stack intact.
                try
                {
                    evento.AdicionarHistoricoExpedicao = 1;
                    GravarEventoRoteirizador(evento, nameof(evento.AdicionarHistoricoExpedicao));
                }
                catch
                {

                }
                LogInfo($"Não foi encontrado nota para romaneio {evento.IdRomaneio} - {evento.CodigoEvento} - {evento.DataEvento} - {evento.NumeroPedido} - {evento.Remessa}");
                LogError($"Erro ao obter e processar eventos da API Fusion: \n Não foi encontrado nota para romaneio {evento.IdRomaneio} - {evento.CodigoEvento} - {evento.DataEvento} - {evento.NumeroPedido} - {evento.Remessa}  \n\n{ ex.Message } \n\n", ex);
                throw;
            }



            // Code 1: expedition history for each note, then the expedition flag, integration
            // history for all notes, and finally the control flag. Any exception here leaves the
            // later flags unsaved.
            if (evento.CodigoEvento == 1)
            {
                foreach (var nota in controleRoteirizadorNotaFiscalPorRomaneio)
                {


                    _operacoesDeEventoService.GerarHistoricoExpedicaoParaNota(nota.NumeroOrdem, evento);
                }


                evento.AdicionarHistoricoExpedicao = 1;
                GravarEventoRoteirizador(evento, nameof(evento.AdicionarHistoricoExpedicao));
                _operacoesDeEventoService.AtualizarHistoricoIntegracaoTodasNotas(evento);

                evento.AdicionarControleRoteirizadorNotaFiscal = 1;
                GravarEventoRoteirizador(evento, nameof(evento.AdicionarControleRoteirizadorNotaFiscal));
                return;
            }
            // Codes 998 and 999: a note whose history fails is logged and skipped, and the control
            // flag is saved regardless. Unlike code 1, the expedition flag is not set.
            if (evento.CodigoEvento == 998 || evento.CodigoEvento == 999)
            {

                try
                {
                    foreach (var nota in controleRoteirizadorNotaFiscalPorRomaneio)
                    {

                        try
                        {
                            _operacoesDeEventoService.GerarHistoricoExpedicaoParaNota(nota.NumeroOrdem, evento);

                        }
                        catch (Exception ex1)
                        {
                            LogError($"Erro ao obter e processar eventos da API Fusion: " + ex1.Message, ex1);
                        }

                    }


                }
                catch (Exception ex1)
                {
                    LogError($"Erro ao obter e processar eventos da API Fusion: " + ex1.Message, ex1);
                }

                evento.AdicionarControleRoteirizadorNotaFiscal = 1;
                GravarEventoRoteirizador(evento, nameof(evento.AdicionarControleRoteirizadorNotaFiscal));

                return;
            }




            // Only codes other than 1, 998 and 999 reach this point; the note is chosen from the
            // romaneio list by NumeroPedido and Remessa.
            var controleRoteirizadorNotaFiscal = _operacoesDeEventoService.ObterNumeroOrdemNotaFiscalEvento(controleRoteirizadorNotaFiscalPorRomaneio, evento.NumeroPedido, evento.Remessa);


            // Codes 2 and 6: no local error handling, so any failure aborts the event with later
            // flags unsaved.
            if (evento.CodigoEvento == 2 || evento.CodigoEvento == 6)
            {
                _operacoesDeEventoService.GerarHistoricoExpedicaoParaNota(controleRoteirizadorNotaFiscal.NumeroOrdem, evento);
                evento.AdicionarHistoricoExpedicao = 1;
                GravarEventoRoteirizador(evento, nameof(evento.AdicionarHistoricoExpedicao));

                GerarHistoricoIntegracaoParaNota(evento, controleRoteirizadorNotaFiscal);

            }
            else if (evento.CodigoEvento == 20 || evento.CodigoEvento == 21 || evento.CodigoEvento == 14) //Entregue Parcial//Entregue//Tentativa
            {
                // Expedition history, canhoto image and canhoto update each have their own try, so
                // a failure in one still lets the canhoto flag and integration history run. The
                // integration history call at the end is unguarded.
                try
                {
                    _operacoesDeEventoService.GerarHistoricoExpedicaoParaNota(controleRoteirizadorNotaFiscal.NumeroOrdem, evento);
                }
                catch (Exception ex)
                {
                    LogError($"Erro ao obter e processar eventos da API Fusion: " + ex.Message, ex);
                }

                try
                {

                    // The canhoto update below runs only when storing the image returned without
                    // throwing.
                    var notaCanhoto = _operacoesDeEventoService.GravarImagemCanhoto(controleRoteirizadorNotaFiscal, evento);

                    try
                    {

                        AtualizarCanhotoNotaFiscal(notaCanhoto);
                    }
                    catch (Exception ex)
                    {
                        LogError($"Erro ao 'AtualizarCanhotoNotaFiscal' da API Fusion: " + ex.Message, ex);
                    }




                }
                catch (Exception ex)
                {
                    LogError($"Erro ao obter e GravarImagemCanhoto: " + ex.Message, ex);
                }

                try
                {

                    // Set even when the canhoto image or update failed above, because those errors
                    // were only logged.
                    evento.AtualizarCanhotoNotaFiscal = 1;
                    GravarEventoRoteirizador(evento, nameof(evento.AtualizarCanhotoNotaFiscal));

                }
                catch (Exception ex)
                {
                    LogError($"Erro ao 'AtualizarCanhotoNotaFiscal' [2] da API Fusion: " + ex.Message, ex);
                }

                GerarHistoricoIntegracaoParaNota(evento, controleRoteirizadorNotaFiscal);


            }

            else if (evento.CodigoEvento == 5 || evento.CodigoEvento == 8 || evento.CodigoEvento == 9 || evento.CodigoEvento == 10 || evento.CodigoEvento == 12) //Devolução Total //Devolução Parcial //Cliente Ausente //Insucesso //Recusa - OC de Sistema
            {
                // Expedition history and its flag are unguarded. After them, a motive validation
                // failure, a SAM failure or an integration history failure is only logged.
                _operacoesDeEventoService.GerarHistoricoExpedicaoParaNota(controleRoteirizadorNotaFiscal.NumeroOrdem, evento);
                evento.AdicionarHistoricoExpedicao = 1;
                GravarEventoRoteirizador(evento, nameof(evento.AdicionarHistoricoExpedicao));

                try
                {
                    // Return value is not used; the call matters for its logging and for recording
                    // a missing mapping on the note.
                    ValidarCodigoMotivoDevolucao(evento, controleRoteirizadorNotaFiscal.NumeroOrdem);

                }
                catch (Exception ex)
                {
                    LogError($"Erro ao obter e processar eventos da API Fusion: " + ex.Message, ex);
                }
                // TratarSAM repeats this same check.
                if (_integrarSAM)
                {

                    TratarSAM(evento, controleRoteirizadorNotaFiscalPorRomaneio, controleRoteirizadorNotaFiscal);


                }
                try
                {
                    GerarHistoricoIntegracaoParaNota(evento, controleRoteirizadorNotaFiscal);
                }
                catch (Exception ex)
                {
                    LogError($"Erro ao obter e processar eventos da API Fusion: " + ex.Message, ex);
                }
            }
            else if (evento.CodigoEvento == 7)
            {

                // Code 7 confirms delivery using the note's carrier code; failures propagate.
                _operacoesDeEventoService.ConfirmarEntregaExpedicao(controleRoteirizadorNotaFiscal.NumeroOrdem, controleRoteirizadorNotaFiscal.CodigoTransportadora, evento);

                evento.ConfirmarEntregaExpedicao = 1;
                GravarEventoRoteirizador(evento, nameof(evento.ConfirmarEntregaExpedicao));

                GerarHistoricoIntegracaoParaNota(evento, controleRoteirizadorNotaFiscal);

            }
            else
            {
                // For unhandled codes nothing is written to the services and no flag is saved.
                LogInfo($"Evento NÃO processável pelo monitor fusion -> CodigoEvento:{evento.CodigoEvento} - DataEvento:{evento.DataEvento} - NumeroPedido:{evento.NumeroPedido} - Remessa:{evento.Remessa} {evento.IdRomaneio}");
            }
        }

        /// <summary>
        /// Looks the note up again in the romaneio list by NumeroOrdem; when there is no match, the
        /// null from FirstOrDefault is passed on to GravarSAM unchanged.
        /// </summary>
        private void TratarSAM(EventoRoteirizadorDto evento, List<ControleRoteirizadorNotaFiscalDadosNFDto> controleRoteirizadorNotaFiscalPorRomaneio, ControleRoteirizadorNotaFiscalDadosNFDto nota)
        {
            if (!_integrarSAM)
            {
                return;
            }
            var notafiscal = controleRoteirizadorNotaFiscalPorRomaneio.Where(x => x.NumeroOrdem == nota.NumeroOrdem).FirstOrDefault();

            try
            {
                _operacoesDeEventoService.GravarSAM(notafiscal, evento);
            }
            catch (Exception ex)
            {
                LogInfo($"\n\n Erro ao processar o SAM \n\n Verifique os OIDs no arquivo .Config\n\n\n ");
                LogError($"Erro ao obter e processar eventos da API Fusion: " + ex.Message, ex);
            }

            // Set even if GravarSAM failed, since that error is only logged; a failed save of the
            // flag is also only logged.
            evento.AdicionarOcorrenciaSAM = 1;
            try
            {

                GravarEventoRoteirizador(evento, nameof(evento.AdicionarOcorrenciaSAM));
            }
            catch (Exception ex)
            {
                LogError($"Erro ao obter e processar eventos da API Fusion: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// If the integration history call throws, the control flag is not set or saved.
        /// </summary>
        private void GerarHistoricoIntegracaoParaNota(EventoRoteirizadorDto evento, ControleRoteirizadorNotaFiscalDadosNFDto nota)
        {
            _operacoesDeEventoService.GerarHistoricoIntegracaoParaNota(nota.NumeroOrdem, evento);
            evento.AdicionarControleRoteirizadorNotaFiscal = 1;
            GravarEventoRoteirizador(evento, nameof(evento.AdicionarControleRoteirizadorNotaFiscal));
        }

        /// <summary>
        /// Throws when the repository reports an error and leaves handling to the caller; in the
        /// 20/21/14 branch the error is caught and logged.
        /// </summary>
        private void AtualizarCanhotoNotaFiscal(AtualizarCanhotoNotaFiscalDto dados)
        {
            LogInfo(string.Format("Gravando caminho [{0}] da imagem do canhoto da nota numero ordem [{1}] na API MU.", dados.LinkImagemCanhoto, dados.NumeroOrdem));

            var response = _muRepository.AtualizarCanhotoNotaFiscal(dados, GetLog());

            if (response.HasError)
            {
                throw new Exception(string.Format("Erro ao gravar caminho da imagem do canhoto da nota numero ordem {0} na API MU.: {1}", dados.NumeroOrdem, response.Error.UserMessage));
            }

            LogInfo(string.Format("Caminho [{0}] da imagem do canhoto da nota numero ordem [{1}] gravado com sucesso na API MU.", dados.LinkImagemCanhoto, dados.NumeroOrdem));
        }

        /// <summary>
        /// The flag name only appears in log and error text; the whole event is sent to the
        /// repository, so every flag set so far on this instance is sent again with each call.
        /// </summary>
        private void GravarEventoRoteirizador(EventoRoteirizadorDto evento, string flag)
        {
            LogInfo("Atualizando flag '" + flag + "' na EventoRoteirizador do evento " +
                    string.Format("[{0}-{1}] do pedido-remessa [{2}-{3}].",
                             evento.CodigoEvento, evento.DescricaoEvento, evento.NumeroPedido, evento.Remessa));

            var response = _muRepository.GravarEventoRoteirizador(evento, null);

            if (response.HasError)
            {
                throw new Exception(string.Format("Erro ao atualizar Evento Roteirizador [IdRomaneio-CodigoEvento-NumeroPedido-Remessa: {0}-", evento.IdRomaneio) +
                                           string.Format("{0}-{1}-{2}] no Flag [{3}]: {4}.", evento.CodigoEvento, evento.NumeroPedido, evento.Remessa, flag, response.Error.UserMessage));
            }

            LogInfo("Flag '" + flag + "' na EventoRoteirizador do evento " +
                    string.Format("[{0}-{1}] do pedido-remessa [{2}-{3}] atualizado com sucesso.",
                             evento.CodigoEvento, evento.DescricaoEvento, evento.NumeroPedido, evento.Remessa));
        }

        /// <summary>
        /// Accepts the motive code only when the lookup for the fixed additional-data OID returns
        /// exactly one item whose OidItem equals it. Code 12 returning one item with OidItem 12
        /// passes; zero items, two items, or one item with OidItem 7 fail.
        /// </summary>
        private int ValidarCodigoMotivoDevolucao(EventoRoteirizadorDto evento, int numeroOrdem)
        {
            LogInfo($"Validando DE/PARA para o CodigoMotivoDevolucao: {evento.CodigoMotivoDevolucao}.");

            var response = _muRepository.ObterAditivosPorDadoAdicional((int)Oids.DadoAdicionalEventoRoteirizador, evento.CodigoMotivoDevolucao);

            if (response.HasError)
            {
                throw new Exception("Erro ao verificar DE/PARA de Dado Adicional e CodigoMotivoDevolucao para " +
                                    string.Format("[DadoAdicional: {0} | OidItem: {1}] ", (int)Oids.DadoAdicionalEventoRoteirizador, evento.CodigoMotivoDevolucao) +
                                    string.Format("do ID Evento Roteirizador {0}. ", evento.IdInternoEventoRoteirizador) +
                                    string.Format("Tipo de ocorrência SAC [{0} / {1}] : ", evento.CodigoEvento, evento.DescricaoEvento) + response.Error.UserMessage);
            }

            if (response == null || response.Data == null || response.Data.Count == 0 || response.Data.Count > 1 || response.Data.First().OidItem != evento.CodigoMotivoDevolucao)
            {

                LogError($"Não foi encontrado o código motivo de devolução [{evento.CodigoMotivoDevolucao}] no ERP.", null);

                // Records on the note that the mapping was not found before throwing, so the note
                // carries the missing code even though the caller only logs the exception.
                _operacoesDeEventoService.AtualizarHistoricoNotaDadoAdicionalNaoEncontrado(numeroOrdem, evento.CodigoMotivoDevolucao);

                throw new Exception("Não foi encontrado DE/PARA de Dado Adicional e CodigoMotivoDevolucao para " +
                string.Format("[DadoAdicional: {0} | OidItem: {1}] ", (int)Oids.DadoAdicionalEventoRoteirizador, evento.CodigoMotivoDevolucao) +
                string.Format("do ID Evento Roteirizador {0}. ", evento.IdInternoEventoRoteirizador) +
                string.Format("Tipo de ocorrência SAC [{0} / {1}].", evento.CodigoEvento, evento.DescricaoEvento));
            }

            LogInfo($"CodigoMotivoDevolucao: {evento.CodigoMotivoDevolucao} validado com sucesso.");

            // By the check above, this always equals evento.CodigoMotivoDevolucao.
            return response.Data.First().OidItem;
        }
    }
}
