/*
 * Id and Codigo keep their own names in JSON, while Descricao maps to the key "Nome".
 */
using Newtonsoft.Json;
namespace GalraRo.MonitorIntegracaoFusion.Domain.MU
{
    public class TransportadoraDto
    {
        public int Id { get; set; }
        public string Codigo { get; set; }
        [JsonProperty(PropertyName = "Nome")]
        public string Descricao { get; set; }
    }
}
