/*
 * Newtonsoft's JsonProperty attributes bind the JSON names t17_codigo_produto_erp and
 * t17_quantidade_devolvida to a string and a decimal property.
 */
using Newtonsoft.Json;

namespace MonitorIntegracaoFusion.Infrastructure.Fusion.DTO.BuscarDados
{
    public class ItemDevolvidoDto
    {
        [JsonProperty(PropertyName = "t17_codigo_produto_erp")]
        public string CodigoProdutoErp { get; set; }

        [JsonProperty(PropertyName = "t17_quantidade_devolvida")]
        public decimal QuantidadeDevolvida { get; set; }
    }
}
