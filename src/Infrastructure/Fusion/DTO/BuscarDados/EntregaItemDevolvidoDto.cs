/*
 * Holds one delivery record read from JSON with t15_-prefixed keys. Every field, including
 * coordinates and timestamps, is kept as a string, so nothing is parsed during deserialization and
 * callers convert values themselves.
 */
using Newtonsoft.Json;

namespace MonitorIntegracaoFusion.Infrastructure.Fusion.DTO.BuscarDados
{
    public class EntregaItemDevolvidoDto
    {
        [JsonProperty(PropertyName = "t15_id")]
        public string Id { get; set; }

        [JsonProperty(PropertyName = "t15_descricao")]
        public string DescricaoEntrega { get; set; }

        [JsonProperty(PropertyName = "t15_tipo")]
        public string Tipo { get; set; }

        [JsonProperty(PropertyName = "t15_latitude")]
        public string Latitude { get; set; }

        [JsonProperty(PropertyName = "t15_longitude")]
        public string Longitude { get; set; }

        [JsonProperty(PropertyName = "t15_dataHora")]
        public string DataHora { get; set; }

        [JsonProperty(PropertyName = "t15_data_registro")]
        public string DataRegistro { get; set; }

        /// <summary>
        /// A separate key from Id (t15_id), so the two may hold different values.
        /// </summary>
        [JsonProperty(PropertyName = "t15_entrega_id")]
        public string IdEntrega { get; set; }
    }
}
