/*
 * Control entry carrying NumeroOrdem and IDItemNotaFiscal, with status, observation and the sent
 * JSON. Romaneio and event fields are nullable, so they stay null when not set.
 */
namespace MonitorIntegracaoFusion.Infrastructure.MU.DTO
{
    public class ControleRoteirizadorNotaFiscalDto
    {
        public int NumeroOrdem { get; set; }
        public int IDItemNotaFiscal { get; set; }
        public int OidStatus { get; set; }
        public string Observacao { get; set; }
        public string JsonEnviadoRoteirizador { get; set; }
        public int? IDRomaneioRoteirizador { get; set; }
        public int? CodigoEventoRoteirizador { get; set; }
        public string DescricaoEventoRoteirizador { get; set; }
    }
}
