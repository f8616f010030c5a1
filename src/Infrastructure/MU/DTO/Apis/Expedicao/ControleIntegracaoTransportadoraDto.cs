/*
 * Adds a carrier code to the base record and inherits its OidStatus validation.
 */
namespace MonitorIntegracaoFusion.Infrastructure.MU.DTO
{
    public class ControleIntegracaoTransportadoraDto : ControleIntegracaoBaseDto
    {
        public virtual string CodigoTransportadora { get; set; }
    }
}
