/*
 * Holds a parsed reply with its success messages, error messages and detailed errors, plus the
 * JSON that was sent, and reduces them to one Sucesso flag.
 */
using MonitorIntegracaoFusion.Infrastructure.Fusion.DTO.BuscarDados;
using Newtonsoft.Json;
using System.Collections.Generic;
namespace GalraRo.MonitorIntegracaoFusion.Domain.Fusion
{
    public class ResponseFusionDto
    {
        [JsonProperty(PropertyName = "success")]
        public IList<string> ListaSucessos { get; set; }

        [JsonProperty(PropertyName = "errors")]
        public IList<string> ListaErros { get; set; }

        [JsonProperty(PropertyName = "erro_detalhes")]
        public IList<ErroDetalhesDto> ListaErroDetalhes { get; set; }

        [JsonIgnore]
        public string JsonEnvio { get; set; }
        [JsonIgnore]
        public bool Sucesso
        {
            get
            {
                // Success needs at least one success entry, an error list that is present but
                // empty, no detail entries (null counts as none) and a non-empty JsonEnvio. A
                // reply without the "errors" key therefore counts as a failure.
                if (ListaSucessos != null && ListaSucessos.Count > 0 &&
                ListaErros != null && ListaErros.Count == 0 &&
                (ListaErroDetalhes == null || ListaErroDetalhes.Count == 0) &&
                !string.IsNullOrEmpty(JsonEnvio))
                    return true;
                else
                    return false;
            }
        }
    }
}
