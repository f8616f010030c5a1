/*
 * Status and observation for one carrier code, without the OidStatus check that
 * ControleIntegracaoBaseDto applies.
 */
namespace MonitorIntegracaoFusion.Infrastructure.MU.DTO
{
    public class ControleRoteirizadorTransportadoraDto
    {
        public string CodigoTransportadora { get; set; }
        public int OidStatus { get; set; }
        public string Observacao { get; set; }
    }
}
