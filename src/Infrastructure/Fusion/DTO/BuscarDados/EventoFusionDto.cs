/*
 * Maps one event JSON record onto typed properties and derives integers from its string fields.
 * CodigoEvento parses the t15_tipo text, and NumeroPedido and NumeroRemessa split PedidoRemessa on
 * a hyphen. Only the JsonProperty members are filled on read; the derived values are recomputed on
 * every access. IdRomaneio, DataRegistroEvento and CodigoMotivoDevolucao are non-nullable, so a
 * JSON null for any of them makes Newtonsoft throw.
 */
using Newtonsoft.Json;
using System;
using System.Numerics;

namespace MonitorIntegracaoFusion.Infrastructure.Fusion.DTO.BuscarDados
{
    public class EventoFusionDto
    {
        [JsonProperty(PropertyName = "t15_romaneio_id")]
        public int IdRomaneio { get; set; }

        [JsonProperty(PropertyName = "t15_id")]
        public string IdEvento { get; set; }

        [JsonProperty(PropertyName = "t15_tipo")]
        public string CodigoEventoFusion { get; set; }

        /// <summary>
        /// It is read-only and not ignored, so Newtonsoft writes it out when serializing but skips
        /// it on read. Unparseable text such as "E1" yields 0 rather than an exception.
        /// </summary>
        public int CodigoEvento { get => TratarCodigoEvento(CodigoEventoFusion); }

        [JsonProperty(PropertyName = "t15_descricao")]
        public string DescricaoEvento { get; set; }

        [JsonProperty(PropertyName = "t32_seq_pedido_erp")]
        public string PedidoRemessa { get; set; }

        [JsonProperty(PropertyName = "t15_data_registro")]
        public DateTime DataRegistroEvento { get; set; }

        [JsonProperty(PropertyName = "t15_link_foto")]
        public string LinkCanhoto { get; set; }

        [JsonProperty(PropertyName = "codigo_erp_motivo_devol_reent")]
        public int CodigoMotivoDevolucao { get; set; }

        [JsonProperty(PropertyName = "t10_carga_formada_erp")]
        public string NumeroCargaErp { get; set; }

        [JsonProperty(PropertyName = "t44_codigo_erp")]
        public string OidCliente { get; set; }

        [JsonProperty(PropertyName = "t15_obsMotorista")]
        public string ObservacaoMotorista { get; set; }

        [JsonIgnore]
        public int NumeroPedido
        {
            get
            {
                // Null or "" gives 0 before any split is tried.
                if (string.IsNullOrEmpty(PedidoRemessa))
                    return 0;

                // "4512-2" gives 4512, and "4512" alone gives 4512 as well. Non-numeric text
                // before the hyphen throws FormatException.
                return Convert.ToInt32(PedidoRemessa.Split("-")[0]);
            }
        }

        [JsonIgnore]
        public int NumeroRemessa
        {
            get
            {
                // The remessa part is read only when the split yields exactly two parts: "4512-2"
                // gives 2, "4512" gives 0.
                if (string.IsNullOrEmpty(PedidoRemessa) || PedidoRemessa.Split("-").Length != 2)
                    return 0;

                return Convert.ToInt32(PedidoRemessa.Split("-")[1]);
            }
        }

        /// <summary>
        /// Catches every exception type, so null input, format errors and overflow such as
        /// "99999999999" all end as 0.
        /// </summary>
        private int TratarCodigoEvento(string value)
        {
            try
            {
                return Convert.ToInt32(value);
            }
            catch (Exception)
            {
                return 0;
            }
        }
    }
}
