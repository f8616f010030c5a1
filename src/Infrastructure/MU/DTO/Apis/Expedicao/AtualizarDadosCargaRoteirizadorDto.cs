/*
 * Carries only a list of OrcamentoCargaDto entries, with no load number of its own.
 */
using System.Collections.Generic;

namespace MonitorIntegracaoFusion.Infrastructure.MU.DTO
{
    public class AtualizarDadosCargaRoteirizadorDto
    {

        public List<OrcamentoCargaDto> Orcamentos { get; set; }
    }
}
