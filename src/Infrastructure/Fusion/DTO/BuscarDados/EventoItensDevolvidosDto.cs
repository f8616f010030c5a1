/*
 * Pairs one delivery record under the JSON key ENTREGA with the list of items under
 * ITENS_DEVOLVIDOS, both mapped by Newtonsoft.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace MonitorIntegracaoFusion.Infrastructure.Fusion.DTO.BuscarDados
{
    public class EventoItensDevolvidosDto
    {
        [JsonProperty(PropertyName = "ENTREGA")]
        public EntregaItemDevolvidoDto Entrega { get; set; }

        [JsonProperty(PropertyName = "ITENS_DEVOLVIDOS")]
        public IList<ItemDevolvidoDto> ItensDevolvidos { get; set; }
    }
}
