/*
 * Invoice data for a routing control entry: number, series, branch, order and shipment, status,
 * routing ids, carrier and driver. Item lines each link a product code to an item id and its
 * position in the order.
 */
using System.Collections.Generic;

namespace MonitorIntegracaoFusion.Infrastructure.MU.DTO
{
    /// <summary>
    /// Item line of the invoice; ItemPedido holds the line position separately from IdItem.
    /// </summary>
    public class ControleRoteirizadorNotaFiscalDadosItensNF
    {
        public string CodigoProduto { get; set; }
        public int IdItem { get; set; }
        public int ItemPedido { get; set; }
    }

    public class ControleRoteirizadorNotaFiscalDadosNFDto
    {
        public int NumeroOrdem { get; set; }
        public string NumeroNota { get; set; }
        /// <summary>
        /// NumeroNota and SerieNota are strings while NumeroOrdem is an int, so leading zeros in
        /// note numbers survive.
        /// </summary>
        public string SerieNota { get; set; }
        public string CodigoFilial { get; set; }
        public int OidFilial { get; set; }
        public int NumeroPedido { get; set; }
        public int RemessaPedido { get; set; }
        public int OidStatus { get; set; }
        /// <summary>
        /// The JSON stays as a raw string, not a parsed object.
        /// </summary>
        public string JsonEnviadoRoteirizador { get; set; }
        public int IDRomaneioRoteirizador { get; set; }
        public int CodigoEventoRoteirizador { get; set; }
        public string CodigoTransportadora { get; set; }
        public string NomeMotorista { get; set; }
        public IList<ControleRoteirizadorNotaFiscalDadosItensNF> Itens { get; set; }
    }
}
