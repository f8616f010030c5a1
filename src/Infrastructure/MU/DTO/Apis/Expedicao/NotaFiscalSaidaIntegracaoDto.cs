/*
 * Outgoing invoice with number, series, model, order, shipment, ordem, load and NFe status, plus
 * item lines of product code, item ids and decimal quantity.
 */
using System.Collections.Generic;

namespace MonitorIntegracaoFusion.Infrastructure.MU.DTO
{
    public class ItemNotaFiscalIntegracaoDto
    {
        public string CodigoProduto { get; set; }
        public int IdItem { get; set; }
        public int ItemPedido { get; set; }
        public decimal Quantidade { get; set; }
    }

    public class NotaFiscalSaidaIntegracaoDto
    {
        /// <summary>
        /// Number, series and model are strings, so leading zeros survive.
        /// </summary>
        public string NumeroNotaFiscal { get; set; }
        public string SerieNotaFiscal { get; set; }
        public string ModeloNotaFiscal { get; set; }
        public int NumeroPedido { get; set; }
        public int Remessa { get; set; }
        public int NumeroOrdem { get; set; }
        public int NumeroCarga { get; set; }
        public string SituacaoNFe { get; set; }
        public IList<ItemNotaFiscalIntegracaoDto> Itens { get; set; }
    }
}
