/*
 * Pairs one NumeroPedido with a list of item ids held in IdItem.
 */
using System.Collections.Generic;

namespace MonitorIntegracaoFusion.Infrastructure.MU.DTO
{
    public class EnviarItensConferenciaPedidoDto
    {
        public int NumeroPedido { get; set; }
        public List<int> IdItem { get; set; }
    }
}
