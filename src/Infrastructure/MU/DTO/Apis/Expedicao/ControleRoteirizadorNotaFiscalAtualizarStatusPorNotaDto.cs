/*
 * Request to set the status of the control entry for one NumeroOrdem, with an observation and the
 * JSON that was sent.
 */
namespace MonitorIntegracaoFusion.Infrastructure.MU.DTO
{
    public class ControleRoteirizadorNotaFiscalAtualizarStatusPorNotaDto
    {
        public int NumeroOrdem { get; set; }
        public int OidStatus { get; set; }
        public string Observacao { get; set; }
        public string JsonEnviadoRoteirizador { get; set; }
    }
}
