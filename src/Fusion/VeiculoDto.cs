/*
 * Describes one vehicle, with JsonProperty mapping each property to its JSON key. The constructor
 * gives most text fields an empty string and most counters zero, so they serialize with those
 * values. Codigo and Descricao stay null until set.
 */
using Newtonsoft.Json;
namespace GalraRo.MonitorIntegracaoFusion.Domain.Fusion
{
    public class VeiculoDto
    {
        /// <summary>
        /// This is get-only: the constructor assigns the fixed campo_alt value, and with no setter
        /// that value is what gets serialized for every instance.
        /// </summary>
        [JsonProperty(PropertyName = "campo_alt")]
        public string CodigoInternoFusion { get; }

        /// <summary>
        /// The constructor does not set this, so it is 0 unless assigned, as are VelocidadeMaxima,
        /// StatusInicial and PesoMaximoEntregas.
        /// </summary>
        [JsonProperty(PropertyName = "seq_id")]
        public int CodigoNumerico { get; set; }

        [JsonProperty(PropertyName = "codigo_erp")]
        public string Codigo { get; set; }

        [JsonProperty(PropertyName = "placa")]
        public string Placa { get; set; }

        [JsonProperty(PropertyName = "descricao")]
        public string Descricao { get; set; }

        [JsonProperty(PropertyName = "kmAtual")]
        public int KmAtual { get; set; }

        [JsonProperty(PropertyName = "modelo")]
        public string Modelo { get; set; }

        [JsonProperty(PropertyName = "anoModelo")]
        public int AnoModelo { get; set; }

        [JsonProperty(PropertyName = "anoFabricacao")]
        public int AnoFabricacao { get; set; }

        [JsonProperty(PropertyName = "qtdMaxEntregas")]
        public int QuantidadeMaximaEntregas { get; set; }

        [JsonProperty(PropertyName = "velocidade_maxima")]
        public int VelocidadeMaxima { get; set; }

        [JsonProperty(PropertyName = "tipo_combustivel")]
        public string TipoCombustivel { get; set; }

        [JsonProperty(PropertyName = "status_incial")]
        public int StatusInicial { get; set; }

        [JsonProperty(PropertyName = "peso_max_entregas")]
        public int PesoMaximoEntregas { get; set; }

        [JsonProperty(PropertyName = "volume_max_entregas")]
        public int VolumeMaximoEntregas { get; set; }

        [JsonProperty(PropertyName = "qtd_pallets_veiculo")]
        public int QuantidadePalletsVeiculo { get; set; }

        /// <summary>
        /// Assigning 0 here matches the int default. The empty strings are what keep Modelo, Placa
        /// and TipoCombustivel from being sent as null.
        /// </summary>
        public VeiculoDto()
        {
            CodigoInternoFusion = "NEW_762";
            KmAtual = 0;
            Modelo = string.Empty;
            AnoModelo = 0;
            AnoFabricacao = 0;
            QuantidadeMaximaEntregas = 0;
            VolumeMaximoEntregas = 0;
            QuantidadePalletsVeiculo = 0;
            Placa = string.Empty;
            TipoCombustivel = string.Empty;
        }
    }
}
