/*
 * Describes one order line inside the "itens" list of PedidoFusionDto. Product, unit, billing and
 * pickup branch codes, price, quantity, subtotal, ncm and weight are mapped to JSON keys.
 * Discounts, freight, surcharges, other expenses, per-unit weight and IdItem are JsonIgnore, so
 * they stay in memory.
 */
using GalraRo.MonitorIntegracaoFusion.Domain.MU;
using Newtonsoft.Json;
namespace GalraRo.MonitorIntegracaoFusion.Domain.Fusion
{
    public class ItemPedidoFusionDto
    {
        [JsonProperty(PropertyName = "cod_produto_erp")]
        public string CodigoProduto { get; set; }

        [JsonProperty(PropertyName = "descricao")]
        public string DescricaoProduto { get; set; }

        [JsonProperty(PropertyName = "unidade")]
        public string Unidade { get; set; }

        [JsonProperty(PropertyName = "cod_filial_fat_erp")]
        public string CodigoFilialEmissaoNF { get; set; }

        [JsonProperty(PropertyName = "cod_filial_log_erp")]
        public string CodigoFilialRetirada { get; set; }

        [JsonProperty(PropertyName = "preco")]
        public decimal PrecoUnitario { get; set; }

        [JsonProperty(PropertyName = "qtd")]
        public decimal Quantidade { get; set; }

        [JsonProperty(PropertyName = "subtotal")]
        public decimal SubTotal { get; set; }

        [JsonProperty(PropertyName = "ncm")]
        public string Ncm { get; set; }

        [JsonIgnore]
        public decimal DescontoUnitario { get; set; }
        [JsonIgnore]
        public decimal DescontoGeralTotal { get; set; }
        [JsonIgnore]
        public decimal FreteTotal { get; set; }
        [JsonIgnore]
        public decimal AcrescimoTotal { get; set; }
        [JsonIgnore]
        public decimal OutrasDespesasInclusasTotal { get; set; }

        /// <summary>
        /// The "peso" key carries PesoTotal, and the per-unit Peso below is never written, so an
        /// item with only Peso set is sent with peso 0.
        /// </summary>
        [JsonProperty(PropertyName = "peso")]
        public decimal PesoTotal { get; set; }
        [JsonIgnore]
        public decimal Peso { get; set; }
        
        /// <summary>
        /// This has no attribute, so Json.NET writes it under the key "Volume".
        /// </summary>
        public decimal Volume { get; set; }

        [JsonIgnore]
        public int IdItem { get; set; }
    }
}
