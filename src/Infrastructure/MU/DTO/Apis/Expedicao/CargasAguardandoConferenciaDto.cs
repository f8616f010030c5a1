/*
 * One row of a paged list of loads with their item lines. RowsCount and RowNumber carry paging
 * data on every row, and each ItemCargaIntegracaoContract repeats NumeroCarga next to its own
 * order and item codes.
 */
using System.Collections.Generic;

namespace MonitorIntegracaoFusion.Infrastructure.MU.DTO
{
    public class CargasAguardandoConferenciaDto
    {
        public int RowsCount { get; set; }
        public long RowNumber { get; set; }
        /// <summary>
        /// An int, not a bool, so whatever number arrives is kept unchanged.
        /// </summary>
        public int VeioDaControleIntegracao { get; set; }
        public int NumeroCarga { get; set; }
        public IList<ItemCargaIntegracaoContract> Itens { get; set; }
    }

    public class ItemCargaIntegracaoContract
    {
        public int NumeroPedido { get; set; }
        public int CodigoItem { get; set; }
        public string CodigoProduto { get; set; }
        public double Preco { get; set; }
        public double Quantidade { get; set; }
        public double Peso { get; set; }
        public int NumeroCarga { get; set; }
        public string TipoEntrega { get; set; }
    }
}
