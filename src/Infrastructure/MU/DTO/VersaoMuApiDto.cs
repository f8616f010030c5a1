/*
 * Version reply with application and library version strings; UserMessage is typed object so any
 * JSON shape fits.
 */
namespace MonitorIntegracaoFusion.Infrastructure.MU.DTO
{
    public class VersaoMuApiDto
    {
        public string VersaoAplicacao { get; set; }
        public string VersaoDll { get; set; }
        public object UserMessage { get; set; }
    }
}
