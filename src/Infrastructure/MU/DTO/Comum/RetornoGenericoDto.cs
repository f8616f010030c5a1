/*
 * Generic reply with error descriptors and warning and error messages. DomainData is typed object,
 * so a deserializer leaves it as an untyped token for callers to convert.
 */
namespace MonitorIntegracaoFusion.Infrastructure.MU.DTO.Comum
{
    public class RetornoGenericoDto
    {
        public string Error { get; set; }
        public string ErrorType { get; set; }
        public string SubType { get; set; }
        public string ErrorLevel { get; set; }
        public string WarnMessage { get; set; }
        public string ErrorMessage { get; set; }
        public object DomainData { get; set; }
    }
}
