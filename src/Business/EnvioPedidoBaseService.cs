/*
 * Sends one order to the Fusion API through the Fusion repository and turns the response into an
 * EnvioFusionDto holding the sent JSON, a situation code, a return message and an error flag.
 * Messages go to whatever logger was last passed to DefinirLog, so callers set it before sending;
 * the services in this document do this when they set up their daily log. Failures are not thrown:
 * they are reported in the returned object and written to the error log.
 */
using GalraRo.MonitorIntegracaoFusion.Domain.Fusion;
using MonitorIntegracaoFusion.Business.Interfaces;
using MonitorIntegracaoFusion.Business.Services;
using MonitorIntegracaoFusion.Enums;
using MonitorIntegracaoFusion.Infrastructure.Fusion;
using MonitorIntegracaoFusion.Infrastructure.MU;
using System.Collections.Generic;
using AutoMapper;
using Serilog.Core;

namespace MonitorIntegracaoFusion.Business
{
    public class EnvioPedidoBaseService : BaseService, IEnvioPedidoBaseService
    {
        public EnvioPedidoBaseService(IMapper mapper, IFusionRepository fusionRepository, IMURepository muRepository)
                                                                                        : base(mapper, fusionRepository, muRepository) { }
        /// <summary>
        /// Hands the caller's logger to the base class so this service writes to the same file as
        /// the caller.
        /// </summary>
        public void DefinirLog(Logger log)
        {
            SetLogger(log);
        }

        public EnvioFusionDto EnviarPedidoFusion(PedidoFusionDto pedidoFusion, bool primeiroEnvio, TipoIntegracao tipoIntegracao, bool exclusaoPedido = false)
        {
            var retorno = new EnvioFusionDto
            {
                ErrosNoEnvio = false,
            };

            // Clearing the load number changes the caller's object, so both the logged value and
            // the value the caller sees afterwards are zero.
            if (tipoIntegracao == TipoIntegracao.ExcluirNotaCarga)
            {
                pedidoFusion.NumeroCarga = 0;
            }

            // The repository takes a list, so the single order is wrapped in a one-element list.
            var listaPedidoFusion = new List<PedidoFusionDto>
            {
                pedidoFusion
            };

            LogInfo($"[{tipoIntegracao}] Enviando Pedido [{pedidoFusion.NumeroPedido}] | Remessa nº [{pedidoFusion.Remessa} " +
                        $"| Carga: {pedidoFusion.NumeroCarga}] para API Fusion [{(exclusaoPedido ? "Exclusão" : "Envio")}].");

            var responseFusion = _fusionRepository.EnviarPedido(listaPedidoFusion);

            retorno.JsonEnvio = responseFusion.JsonEnvio;
            if(responseFusion.Sucesso)
            {
                // The success state depends only on the flag: ExcluirPedidoCargaService passes
                // true and gets ExcluidoComSucesso, while ExcluirNotaCargaService leaves it false
                // and gets ProcessadoComSucesso.
                retorno.Situacao = exclusaoPedido ? SituacaoIntegracaoSistema.ExcluidoComSucesso : SituacaoIntegracaoSistema.ProcessadoComSucesso;
                retorno.MensagemRetorno = $"[{tipoIntegracao}] Pedido [{pedidoFusion.NumeroPedido}] | Remessa nº [{pedidoFusion.Remessa} " +
                                            $"| Carga: {pedidoFusion.NumeroCarga}] enviado para API Fusion com sucesso [{(exclusaoPedido ? "Exclusão" : "Envio")}].";
                LogInfo(retorno.MensagemRetorno);
            }
            else
            {               
                // The message is rebuilt from the error details, each followed by a semicolon. For
                // details "A" and "B" it ends as "A;B;". With no details it stays empty, but
                // ErrosNoEnvio is still true.
                retorno.MensagemRetorno = "";
                retorno.ErrosNoEnvio = true;

                LogError($"[{tipoIntegracao}] Erro ao enviar Pedido [{pedidoFusion.NumeroPedido}] | Remessa nº [{pedidoFusion.Remessa} " +
                                        $"| Carga: {pedidoFusion.NumeroCarga}] para API Fusion [{(exclusaoPedido ? "Exclusão" : "Envio")}].");
                LogError("Erros:");
                for (int i = 0; i < responseFusion.ListaErroDetalhes.Count; i++)
                {
                    var errorsDescription = responseFusion.ListaErroDetalhes[i].DescricaoErro;

                    LogError($"[{(i + 1)}] - {errorsDescription};");
                    retorno.MensagemRetorno += errorsDescription + ";";
                }

                retorno.Situacao = SituacaoIntegracaoSistema.ProcessadoComErro;
            }

            return retorno;
        }      
    }
}
