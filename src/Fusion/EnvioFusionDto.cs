/*
 * Holds the outcome of one send: the JSON sent and received, a return message, an integration
 * status and an error flag.
 */
using MonitorIntegracaoFusion.Enums;
namespace GalraRo.MonitorIntegracaoFusion.Domain.Fusion
{
    public class EnvioFusionDto
    {
        public string JsonEnvio { get; set; }
        public string JsonRetorno { get; set; }
        public string MensagemRetorno { get; set; }
        public SituacaoIntegracaoSistema Situacao { get; set; }
        public bool ErrosNoEnvio { get; set; }
    }
}
