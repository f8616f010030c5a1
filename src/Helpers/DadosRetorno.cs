/*
 * Holds a JSON string together with its return message.
 */
using Newtonsoft.Json;

namespace MonitorIntegracaoFusion.Helpers
{
    public class DadosRetorno
    {
        public string Json { get; set; }
        public string MensagemRetorno { get; set; }
    }
}
