/*
 * Paged filter for control records. NumeroOrdem and IDRomaneioRoteirizador may be left null;
 * OidStatus and both paging ints default to 0 when unset.
 */
namespace MonitorIntegracaoFusion.Infrastructure.MU.DTO
{
    public class FiltrosControleRoteirizadorPorNotaDto
    {
        public int? NumeroOrdem { get; set; }
        public int? IDRomaneioRoteirizador { get; set; }
        public int OidStatus { get; set; }

        public int TamanhoPagina { get; set; }
        public int NumeroPagina { get; set; }
    }
}
