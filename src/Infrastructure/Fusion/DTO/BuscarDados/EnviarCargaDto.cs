/*
 * Plain data holder of an integer code and two strings, all settable.
 */
namespace MonitorIntegracaoFusion.Infrastructure.Fusion.DTO.BuscarDados
{
    public class EnviarCargaDto
    {
        public int CodigoIntegracao { get; set; }
        public string CargaErp { get; set; }
        public string RetornoCarga { get; set; }
    }
}
