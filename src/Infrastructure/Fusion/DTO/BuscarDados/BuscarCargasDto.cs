/*
 * Deserialization targets for a loads query. BuscarCargasDto wraps a list of CargaDto, and each
 * CargaDto holds JSON-mapped load fields plus its EntregaDto entries. Newtonsoft.Json matches the
 * keys named in each JsonProperty onto the properties. EntregaDto then splits its combined
 * PedidoRemessa text into two integers each time they are read.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace MonitorIntegracaoFusion.Infrastructure.Fusion.DTO.BuscarDados
{
    public class BuscarCargasDto
    {
        public List<CargaDto> Cargas { get; set; }
        /// <summary>
        /// A plain string with no JsonProperty, so Newtonsoft fills it only from a key spelled
        /// exactly RetornoApi, matched case-insensitively.
        /// </summary>
        public string RetornoApi { get; set; }
    }

    public class CargaDto
    {
        [JsonProperty(PropertyName = "CODIGO_INT")]
        public string CodigoIntegracao { get; set; }

        [JsonProperty(PropertyName = "t06_codigo_erp")]
        public string CodigoVeiculo { get; set; }

        [JsonProperty(PropertyName = "t10_cargas_erp")]
        public string CargaErp { get; set; }

        [JsonProperty(PropertyName = "t10_carga_formada_erp")]
        public string CargaFormadaErp { get; set; }

        [JsonProperty(PropertyName = "placa")]
        public string PlacaVeiculo { get; set; }

        [JsonProperty(PropertyName = "TIPO_INT")]
        public string TipoCarga { get; set; }

        [JsonProperty(PropertyName = "t05_nome")]
        public string Motorista { get; set; }

        [JsonProperty(PropertyName = "t10_id")]
        public string NumeroCarga { get; set; }

        [JsonProperty(PropertyName = "ENTREGAS")]
        public IList<EntregaDto> PedidosCarga { get; set; }

        [JsonProperty(PropertyName = "t10_destino")]
        public string DestinoRoteirizador { get; set; }
    }

    public class EntregaDto
    {
        [JsonProperty(PropertyName = "t12_ordemEntrega")]
        public int? OrdemEntrega { get; set; }

        [JsonProperty(PropertyName = "t32_pedido_original")]
        public string PedidoRemessa { get; set; }

        [JsonIgnore]
        public int NumeroPedido
        {
            get
            {
                // Only null and "" give 0 here; whitespace-only text goes on to the parse below.
                if (string.IsNullOrEmpty(PedidoRemessa))
                    return 0;

                // Takes the text before the first hyphen, so "123-4" gives 123 and "123" with no
                // hyphen also gives 123. Convert.ToInt32 throws FormatException on non-numeric
                // text such as "A1-2".
                return System.Convert.ToInt32(PedidoRemessa.Split("-")[0] );
            }
        }

        [JsonIgnore]
        public int NumeroRemessa
        {
            get
            {
                // Needs exactly one hyphen: "123-4" gives 4, while "123" and "1-2-3" both give 0.
                if (string.IsNullOrEmpty(PedidoRemessa) || PedidoRemessa.Split("-").Length != 2)
                    return 0;

                return System.Convert.ToInt32(PedidoRemessa.Split("-")[1]);
            }
        }
    }
}
