/*
 * Plain data holder pairing an error flag with its message text.
 */
namespace MonitorIntegracaoFusion.Infrastructure.Fusion.DTO.BuscarDados
{
    public class BasicReturnFusionDto
    {
        public bool HasError { get; set; }
        public string ErrorMessage { get; set; }
    }
}
