/*
 * Request to record a routing event against an invoice control entry. Romaneio id, NumeroOrdem and
 * event id may be null, while CodigoEventoRoteirizador is always sent, as 0 if unset.
 */
namespace MonitorIntegracaoFusion.Infrastructure.MU.DTO
{
    public class ControleRoteirizadorNotaFiscalAtualizarEventoDto
    {
        public int? IDRomaneioRoteirizador { get; set; }
        public int? NumeroOrdem { get; set; }
        public int CodigoEventoRoteirizador { get; set; }
        public int? IdEventoRoteirizador { get; set; }
        public string DescricaoEventoRoteirizador { get; set; }
    }
}
