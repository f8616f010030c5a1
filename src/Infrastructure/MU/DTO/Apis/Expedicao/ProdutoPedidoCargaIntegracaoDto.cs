/*
 * One product line of an order: ids, description and unit, then decimal volume, quantity, price,
 * weight, discounts, freight, additions and other expenses. It ends with an optional forecast
 * delivery date and a subtotal. Every amount uses decimal, which avoids binary rounding.
 */
using System;

namespace MonitorIntegracaoFusion.Infrastructure.MU.DTO
{
    public class ProdutoPedidoCargaIntegracaoDto
    {
        public int IdItem { get; set; }
        public string CodigoProduto { get; set; }
        public string DescricaoProduto { get; set; }
        public string Unidade { get; set; }
        public decimal Volume { get; set; }
        public decimal Quantidade { get; set; }
        public decimal PrecoUnitario { get; set; }
        public decimal PesoBruto { get; set; }
        public string Ncm { get; set; }
        public decimal DescontoUnitario { get; set; }
        public decimal DescontoGeralTotal { get; set; }
        public decimal FreteTotal { get; set; }
        public decimal AcrescimoTotal { get; set; }
        public decimal OutrasDespesasInclusasTotal { get; set; }
        /// <summary>
        /// Nullable, so a line without a forecast stays null rather than DateTime.MinValue.
        /// </summary>
        public DateTime? DataPrevisaoEntrega { get; set; }
        /// <summary>
        /// Stored as given; nothing here computes it from the other amounts.
        /// </summary>
        public decimal SubTotal { get; set; }
    }
}
