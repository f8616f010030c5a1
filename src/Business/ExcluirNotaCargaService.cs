/*
 * Pulls notes in status SefazAutorizado from the MU API page by page and rebuilds each note's
 * order from the JSON once sent to the router. Each order is marked as unable to form a load,
 * given load number zero, resent to Fusion, and the outcome is recorded in MU tracking.
 * ExcluirNotasCarga drives the run: it sets up one daily log file and shares that logger with the
 * send and tracking services, then loops over the pages and hands each page to ProcessarNotas. An
 * error flag built up across notes and pages decides only the final summary. Errors are logged and
 * written to Elmah rather than thrown, and OnFinalizar is raised after the summary line.
 */
using GalraRo.MonitorIntegracaoFusion.Domain.Fusion;
using GalraRo.MonitorIntegracaoFusion.Domain.Roteirizador;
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
using System;
using System.Collections.Generic;
using System.Configuration;
using AutoMapper;
using Serilog.Core;

namespace MonitorIntegracaoFusion.Business
{
    public class ExcluirNotaCargaService : BaseService, IExcluirNotaCargaService
    {
        /// <summary>
        /// Kept as a field so the previous run's logger can be disposed before a new one is
        /// created.
        /// </summary>
        private Logger _log;
        private readonly IEnvioPedidoBaseService _envioPedido;
        private readonly IControleRoteirizacaoBaseService _controleRoteirizacao;

        /// <summary>
        /// Raised after the summary line is logged, whether the run succeeded or failed.
        /// </summary>
        public event Action OnFinalizar;

        public ExcluirNotaCargaService(IMapper mapper, IFusionRepository fusionRepository, IMURepository muRepository, IEnvioPedidoBaseService envioPedido,
                                                        IControleRoteirizacaoBaseService controleRoteirizacao)
                                                                                                : base(mapper, fusionRepository, muRepository)
        {
            _envioPedido = envioPedido;
            _controleRoteirizacao = controleRoteirizacao;
        }

        private void ConfigurarLog()
        {
            // The name is built from the day, month and year, giving one log file per day inside a
            // folder named after the integration type.
            var data = DateTime.Now.ToString("dd/MM/yyyy").Replace("/", "_");
            var logPath = ConfigurationManager.AppSettings["logsPath"] + $"/{TipoIntegracao.ExcluirNotaCarga}/{data}.txt";
            // Disposing the previous logger releases its file before a later run opens a new one.
            // shared: true lets several loggers write to the same file.
            _log?.Dispose();
            _log = new LoggerConfiguration()
               .WriteTo.File(logPath, shared: true)
               .CreateLogger();
            SetLogger(_log);
            // Both collaborators get the same logger so their messages land in this integration's
            // file; this must run before any logging or sending.
            _envioPedido.DefinirLog(_log);
            _controleRoteirizacao.DefinirLog(_log);
        }

        public void ExcluirNotasCarga()
        {
            ConfigurarLog();

            int pagina = 1;
            int totalPaginas = 0;
            var integracaoComErro = false;

            LogInfo("");
            LogInfo("Iniciando envio de notas que serão excluídas da formação de carga na API Fusion.");
            LogInfo("");

            try
            {
                ResponseMuDto<PageMessageDto<ControleRoteirizadorNotaFiscalDadosNFDto>> notasPaginada = null;

                // Selects notes in status SefazAutorizado, starting from the first page; pagina
                // only counts loop passes for the log messages.
                var filtroControleRoteirizador = new FiltrosControleRoteirizadorPorNotaDto()
                {
                    NumeroPagina = 1,
                    OidStatus = ControleRoteirizadorStatus.SefazAutorizado
                };

                while (true)
                {
                    LogInfo($"Obtendo notas que devem ser excluídas da formação de carga [Página:{pagina}]");

                    notasPaginada = _muRepository.ObterControleRoteirizadorPorNota(filtroControleRoteirizador);

                    // An MU error aborts the whole loop; the catch below records it in Elmah and
                    // marks the run as failed.
                    if (notasPaginada.HasError)
                        throw new Exception(notasPaginada.Error.UserMessage);

                    // An empty page ends the loop; the "no notes" message appears only when the
                    // very first page is empty.
                    if (!notasPaginada.HasError && !notasPaginada.Data.HasEntities)
                    {
                        if (pagina == 1)
                            LogInfo("Não existem notas a serem integradas.");

                        break;
                    }

                    // The page count comes from the first page and is kept; later pages only move
                    // the counter.
                    if (totalPaginas == 0)
                        totalPaginas = notasPaginada.Data.PageCount;

                    LogInfo($"Notas obtidas com sucesso. Processando [Página {pagina} de {totalPaginas}].");

                    // The non-short-circuit OR keeps the flag set across pages: page results
                    // false, true, false leave it true.
                    integracaoComErro = ProcessarNotas(notasPaginada) | integracaoComErro;

                    // IsLastPage is the normal exit; otherwise the loop runs until a page comes
                    // back empty.
                    if (notasPaginada.Data.IsLastPage)
                        break;

                    pagina++;

                }
            }
            catch (Exception ex)
            {
                integracaoComErro = true;
                ElmahErrorWriter.GravarElmahError(new Exception("Erro ao integrar notas que serão excluídas da formação de carga da API Fusion.", new Exception(ex.Message))
                {
                    Source = $"MonitorIntegracaoFusion.{TipoIntegracao.ExcluirNotaCarga}"
                }, ex);
            }

            var descricao = !integracaoComErro ? "SUCESSO!" : $"ERRO! Verifique a tabela ControleRoteirizadorNotaFiscal e/ou ELMAH_Error";

            LogInfo($"Integração de notas que serão excluídas da formação de carga da API Fusion concluída com {descricao}");
            
            OnFinalizar.Invoke();

        }
        
        /// <summary>
        /// Sends each note on the page on its own, so a failure on one note is logged and recorded
        /// in Elmah and the loop moves on. Returns true if any note failed to send, failed to be
        /// recorded, or threw.
        /// </summary>
        private bool ProcessarNotas(ResponseMuDto<PageMessageDto<ControleRoteirizadorNotaFiscalDadosNFDto>> notas)
        {
            var integracaoComErro = false;

            foreach (var item in notas.Data.Entities)
            {
                try
                {
                    LogInfo($"Processando Nota - NumeroOrdem={item.NumeroOrdem} - NumeroNota={item.NumeroNota} - Serie={item.SerieNota} - IDRomaneioRoteirizador={item.IDRomaneioRoteirizador}.");
                    var pedidoFusion = MontarPedidoFusion(item);

                    var retornoEnvio = _envioPedido.EnviarPedidoFusion(pedidoFusion, false, TipoIntegracao.ExcluirNotaCarga);
                    var erroEnvio = retornoEnvio.ErrosNoEnvio;

                    LogInfo($"Processando Nota - NumeroOrdem={item.NumeroOrdem} - ErrosNoEnvio={retornoEnvio.ErrosNoEnvio} - ");

                    LogInfo($"Processando Nota - Gravando ControleRoteirizadorRetornoEnvioNotas - NumeroOrdem={item.NumeroOrdem} - MensagemRetorno ={retornoEnvio.MensagemRetorno}" +
                                        $" - Situacao={retornoEnvio.Situacao} - ExcluirNotaCarga={TipoIntegracao.ExcluirNotaCarga} - NumeroNota={item.NumeroNota?.ToString()}");
                        
                    // Its boolean result is treated as an error flag. It is called even when the
                    // send failed, so the error message and situation are stored against the
                    // note's NumeroOrdem.
                    var erroAcompanhamento = _controleRoteirizacao.GravarControleRoteirizadorRetornoEnvioNotas(item.NumeroOrdem, retornoEnvio.JsonEnvio, retornoEnvio.MensagemRetorno, 
                                 retornoEnvio.Situacao, null, 0, TipoIntegracao.ExcluirNotaCarga, item.NumeroNota?.ToString());

                    // Once set, the flag is not cleared by later successful notes.
                    if (!integracaoComErro)
                        integracaoComErro = erroEnvio || erroAcompanhamento;
                }
                catch (Exception ex)
                {
                    var mensagemErro = $"Erro ao integrar pedido [{item.NumeroPedido}] da nota [NumOrd: {item.NumeroOrdem} | NumNota: {item.NumeroNota}] API MU => Fusion: {ex.Message}";
                    LogError(mensagemErro, ex);

                    integracaoComErro = true;

                    ElmahErrorWriter.GravarElmahError(new Exception(mensagemErro, new Exception(ex.Message))
                    {
                        Source = $"MonitorIntegracaoFusion.{TipoIntegracao.ExcluirNotaCarga}"
                    }, ex);
                }
            }

            return integracaoComErro;
        }       

        /// <summary>
        /// The stored JSON is a list of orders; only its first element is rebuilt and sent.
        /// NullValueHandling.Ignore leaves properties at their defaults where the JSON has null. An
        /// empty list makes the index throw, and ProcessarNotas catches that for this note only.
        /// </summary>
        private PedidoFusionDto MontarPedidoFusion(ControleRoteirizadorNotaFiscalDadosNFDto item)
        {
            LogInfo($"Montando pedido [{item.NumeroPedido}] da nota [NumOrd: {item.NumeroOrdem} | NumNota: {item.NumeroNota}] para envio API Fusion.");
            var pedidoFusion = JsonConvert.DeserializeObject<List<PedidoFusionDto>>(item.JsonEnviadoRoteirizador, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            LogInfo($"Montagem do pedido [{item.NumeroPedido}] da nota [NumOrd: {item.NumeroOrdem} | NumNota: {item.NumeroNota}] para envio API Fusion concluída com sucesso.");

            LogInfo($"Completando dados do pedido [{item.NumeroPedido}] da nota [NumOrd: {item.NumeroOrdem} | NumNota: {item.NumeroNota}] para envio API Fusion.");
            CompletarDadosPedido(pedidoFusion[0]);
            LogInfo($"Complemento de dados do pedido [{pedidoFusion[0].NumeroPedido}] da nota [NumOrd: {item.NumeroOrdem} | NumNota: {item.NumeroNota}] concluído com sucesso.");

            return pedidoFusion[0];
        }

        /// <summary>
        /// PedidoRemessa holds the order and shipment joined by a hyphen: "12345-2" gives
        /// NumeroPedido 12345 and Remessa 2. A value with no hyphen or with non-numeric parts
        /// throws, which fails only this note.
        /// </summary>
        private void CompletarDadosPedido(PedidoFusionDto pedidoFusion)
        {
            pedidoFusion.PodeFormarCarga = "N";

            var pedidoRemessa = pedidoFusion.PedidoRemessa.Split("-");

            pedidoFusion.NumeroPedido = Convert.ToInt32(pedidoRemessa[0]);
            pedidoFusion.Remessa = Convert.ToInt32(pedidoRemessa[1]);
        }
    }
}
