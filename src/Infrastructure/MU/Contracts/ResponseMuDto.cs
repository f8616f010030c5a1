/*
 * Generic response envelope: HasError and Error report failure, Data holds the typed result, and
 * three strings keep the call text and the raw JSON.
 */
namespace MonitorIntegracaoFusion.Infrastructure.MU.Contracts
{
    public class ResponseMuDto<T>
    {
        public bool HasError { get; set; }
        public Error Error { get; set; }
        public T Data { get; set; }
        public string StringChamadaApi { get; set; }
        public string JsonRetornoApi { get; set; }
        public string Json { get; set; }
    }

    public class Error
    {
        public string UserMessage { get; set; }
    }
}
