/*
 * Pairs a NumeroOrcamento with a NumeroRemessa for shipment generation.
 */
namespace MonitorIntegracaoFusion.Infrastructure.MU.DTO
{
    public class GerarRemessaDto
    {
        public int NumeroOrcamento { get; set; }
        public int NumeroRemessa { get; set; }
    }
}
