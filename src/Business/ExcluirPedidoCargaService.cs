/*
 * Fetches from the MU API the orders that are candidates for removal from load formation and
 * rebuilds each one from the JSON sent to the router. Each order is marked as unable to form a
 * load, sent to Fusion as an exclusion, and the outcome is stored in MU order tracking.
 * ExcluirPedidosCarga opens the day's log and shares it with the send and tracking services, makes
 * one unpaged request, and passes the list to ProcessarPedidos. Errors are logged and written to
 * Elmah instead of thrown; a single flag decides the summary line, and OnFinalizar is raised after
 * it.
 */
using GalraRo.MonitorIntegracaoFusion.Domain.Fusion;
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
using TipoIntegracao = MonitorIntegracaoFusion.Enums.TipoIntegracao;

namespace MonitorIntegracaoFusion.Business
{
    public class ExcluirPedidoCargaService : BaseService, IExcluirPedidoCargaService
    {
        private Logger _log;
        private readonly IEnvioPedidoBaseService _envioPedido;
        private readonly IControleRoteirizacaoBaseService _controleRoteirizacao;

        public event Action OnFinalizar;

        public ExcluirPedidoCargaService(IMapper mapper, IFusionRepository fusionRepository, IMURepository muRepository, IEnvioPedidoBaseService envioPedido,
                                                         IControleRoteirizacaoBaseService controleRoteirizacao)
                                                                                                 : base(mapper, fusionRepository, muRepository)
        {
            _envioPedido = envioPedido;
            _controleRoteirizacao = controleRoteirizacao;
        }

        private void ConfigurarLog()
        {
            var data = DateTime.Now.ToString("dd/MM/yyyy").Replace("/", "_");
            var logPath = ConfigurationManager.AppSettings["logsPath"] + $"/{TipoIntegracao.ExcluirPedidoCarga}/{data}.txt";
            // Disposing the previous run's logger releases its file. The new logger is then shared
            // with both collaborators, so all messages of this integration land in one daily file.
            _log?.Dispose();
            _log = new LoggerConfiguration()
               .WriteTo.File(logPath, shared: true)
               .CreateLogger();
            SetLogger(_log);
            _envioPedido.DefinirLog(_log);
            _controleRoteirizacao.DefinirLog(_log);
        }

        public void ExcluirPedidosCarga()
        {
            ConfigurarLog();

            // Set by the catch below or by ProcessarPedidos; it only changes the summary text.
            var integracaoComErro = false;

            LogInfo("");
            LogInfo("Iniciando envio de pedidos que serão excluídos da formação de carga na API Fusion.");
            LogInfo("");

            try
            {
                ResponseMuDto<IList<ControleRoteirizadorPedidoDto>> pedidosParaExclusao = null;

                LogInfo("Obtendo pedidos que devem ser excluídos da formação de carga.");
                pedidosParaExclusao = _muRepository.ObterPedidosCandidatosAExclusao();

                // An MU error stops the run before any order is processed, and the catch below
                // records it in Elmah.
                if (pedidosParaExclusao.HasError)
                    throw new Exception(pedidosParaExclusao.Error.UserMessage);

                if (!pedidosParaExclusao.HasError && pedidosParaExclusao.Data.Count == 0)
                {
                    LogInfo("Não existem pedidos a serem integrados.");
                }
                else
                {
                    LogInfo("Pedidos obtidos com sucesso.");
                    // All candidates come back in one list, so one call processes the whole run.
                    integracaoComErro = ProcessarPedidos(pedidosParaExclusao);
                }
            }
            catch (Exception ex)
            {
                integracaoComErro = true;
                ElmahErrorWriter.GravarElmahError(new Exception("Erro ao integrar pedidos que serão excluídos da formação de carga da API Fusion.", new Exception(ex.Message))
                {
                    Source = $"MonitorIntegracaoFusion.{TipoIntegracao.ExcluirPedidoCarga}"
                }, ex);
            }

            var descricao = !integracaoComErro ? "SUCESSO!" : $"ERRO! Verifique a tabela ControleRoteirizadorPedido e/ou ELMAH_Error";

            LogInfo($"Integracação de pedidos que serão excluídos da formação de carga da API Fusion concluída com {descricao}");

            OnFinalizar.Invoke();
        }

        /// <summary>
        /// Each order has its own try, so a failing order is logged and sent to Elmah while the
        /// others still go out. Returns true if any order failed.
        /// </summary>
        private bool ProcessarPedidos(ResponseMuDto<IList<ControleRoteirizadorPedidoDto>> pedidos)
        {
            var integracaoComErro = false;

            foreach (var item in pedidos.Data)
            {
                try
                {                
                    var pedidoFusion = MontarPedidoFusion(item);
                    // The last argument marks this as an exclusion, so a successful send is
                    // reported as ExcluidoComSucesso.
                    var retornoEnvio = _envioPedido.EnviarPedidoFusion(pedidoFusion, false, TipoIntegracao.ExcluirPedidoCarga, true);
                    var erroEnvio = retornoEnvio.ErrosNoEnvio;

                    // Tracking is keyed on NumeroPedido and Remessa as parsed from PedidoRemessa
                    // in CompletarDadosPedido, not on the values in the MU record. It runs even
                    // when the send failed, so the error message is stored.
                    var erroAcompanhamento = _controleRoteirizacao.GravarAtualizarControleRoteirizadorPedido(pedidoFusion.NumeroPedido, pedidoFusion.Remessa, retornoEnvio.JsonEnvio, 
                                                 retornoEnvio.MensagemRetorno, retornoEnvio.Situacao, null, TipoIntegracao.ExcluirPedidoCarga);

                    // The flag stays true once any order has failed.
                    if (!integracaoComErro)
                        integracaoComErro = erroEnvio || erroAcompanhamento;
                }
                catch (Exception ex)
                {
                    LogError($"Erro ao integrar pedido [{item.NumeroPedido}] API MU => Fusion: {ex.Message}", ex);
                    integracaoComErro = true;
                    ElmahErrorWriter.GravarElmahError(new Exception($"Erro ao integrar pedido [{item.NumeroPedido}] API MU => Fusion.", new Exception(ex.Message))
                    {
                        Source = $"MonitorIntegracaoFusion.{TipoIntegracao.ExcluirPedidoCarga}"
                    }, ex);
                }
            }

            return integracaoComErro;
        }        

        /// <summary>
        /// Only the first order in the stored JSON list is used, and null JSON values are ignored
        /// so defaults stay in place. An empty list throws here and fails only this order.
        /// </summary>
        private PedidoFusionDto MontarPedidoFusion(ControleRoteirizadorPedidoDto item)
        {
            LogInfo($"Montando pedido [{item.NumeroPedido}] para envio API Fusion.");
            var pedidoFusion = JsonConvert.DeserializeObject<List<PedidoFusionDto>>(item.JsonEnviadoRoteirizador, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            LogInfo($"Montagem do pedido [{item.NumeroPedido}] para envio API Fusion concluída com sucesso.");

            LogInfo($"Completando dados do pedido [{item.NumeroPedido}] para envio API Fusion.");
            CompletarDadosPedido(pedidoFusion[0]);
            LogInfo($"Complemento de dados do pedido [{pedidoFusion[0].NumeroPedido}] concluído com sucesso.");

            return pedidoFusion[0];
        }

        /// <summary>
        /// PedidoRemessa "12345-2" yields NumeroPedido 12345 and Remessa 2. A value with no hyphen
        /// or with non-numeric parts throws, which ProcessarPedidos catches for this order.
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
