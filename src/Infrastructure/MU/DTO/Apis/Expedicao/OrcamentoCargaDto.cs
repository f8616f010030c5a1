using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MonitorIntegracaoFusion.Infrastructure.MU.DTO
{
    public class ItemOrcamentoCargaDto
    {
        public int IdItem { get; set; }
    }

    public class OrcamentoCargaDto
    {
        public int Orcamento { get; set; }
        /// <summary>
        /// This is the System.Text.Json attribute, so only that serializer drops Remessa;
        /// Newtonsoft would still write it.
        /// </summary>
        [JsonIgnore]
        public int Remessa { get; set; } // Como estou adicionando os orçamentos na listagem de envio para o Fusion manualmente, tive que adicionar a propriedade Nro Remessa
        public int? OrdemEntrega { get; set; }
        public string DestinoRoteirizador { get; set; }
        public List<ItemOrcamentoCargaDto> Itens { get; set; }
    }
}
