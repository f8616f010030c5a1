/*
 * Maps one entry of the "erro_detalhes" list read by ResponseFusionDto, pairing an order
 * identifier with its error description.
 */
using Newtonsoft.Json;
namespace GalraRo.MonitorIntegracaoFusion.Domain.Fusion
{
    public class ErroDetalhesDto
    {
        [JsonProperty(PropertyName = "pedido")]
        public string NumeroPedido { get; set; }

        [JsonProperty(PropertyName = "descricao")]
        public string DescricaoErro { get; set; }
    }
}
