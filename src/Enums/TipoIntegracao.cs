/*
 * Job kinds with fixed numbers. Their names, through ToString, are the Nome keys that
 * XmlMonitorIntegracaoFusionWriter looks up, so renaming a member changes which XML element
 * matches it.
 */
namespace MonitorIntegracaoFusion.Enums
{
    public enum TipoIntegracao
    {
        EnviarTransportadoras = 0,
        EnviarPedidos = 1,
        ExcluirPedidoCarga = 2,
        EnviarNotasFiscais = 3,
        ExcluirNotaCarga = 4,
        BuscarCargasRoteirizadas = 5,
        ProcessarEventosRoteirizador = 6,
        ObterEventosRoteirizador = 7
    }
}
