/*
 * Contract for sending one order to Fusion and returning an EnvioFusionDto. exclusaoPedido
 * defaults to false, and DefinirLog supplies the Serilog Logger.
 */
using GalraRo.MonitorIntegracaoFusion.Domain.Fusion;
using MonitorIntegracaoFusion.Enums;
using Serilog.Core;

namespace MonitorIntegracaoFusion.Business.Interfaces
{
    public interface IEnvioPedidoBaseService
    {
        EnvioFusionDto EnviarPedidoFusion(PedidoFusionDto pedidoFusion, bool primeiroEnvio, TipoIntegracao tipoIntegracao, bool exclusaoPedido = false);
        void DefinirLog(Logger log);
    }
}
