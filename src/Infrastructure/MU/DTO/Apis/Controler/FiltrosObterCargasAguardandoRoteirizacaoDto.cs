/*
 * Paged filter keyed by OidIntegracao, with optional date bounds; either bound may be null, and
 * page size and number default to 0.
 */
using System;

namespace MonitorIntegracaoFusion.Infrastructure.MU.DTO
{
    public class FiltrosObterCargasAguardandoRoteirizacaoDto
    {
        public int OidIntegracao { get; set; }

        public DateTime? DataInicial { get; set; }
        public DateTime? DataFinal { get; set; }

        public int TamanhoPagina { get; set; }
        public int NumeroPagina { get; set; }
    }
}
