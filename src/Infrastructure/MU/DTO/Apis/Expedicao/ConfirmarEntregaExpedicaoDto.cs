/*
 * Request body confirming a delivery, with its date, carrier code and a free text.
 */
using Newtonsoft.Json;
using System;

namespace MonitorIntegracaoFusion.Infrastructure.MU.DTO
{
    public class ConfirmarEntregaExpedicaoDto
    {
        /// <summary>
        /// The attribute is a Newtonsoft one; System.Text.Json ignores it and would use the name
        /// NumeroOrdem.
        /// </summary>
        [JsonProperty("NumOrdNotaSaida")] // essa propriedade do JSON é NumOrdNotaSaida
        public int NumeroOrdem { get; set; } 
        public DateTime DataEntrega { get; set; }
        public string CodigoTransportadora { get; set; }
        public string Texto { get; set; }
    }
}
