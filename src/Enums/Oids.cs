/*
 * Named fixed numbers; casting a member to int yields exactly the listed value.
 */
namespace MonitorIntegracaoFusion.Enums
{
    public enum Oids
    {
        IntegradorFusion = 39733,
        DadoAdicionalEventoRoteirizador = 39769
    }
}
