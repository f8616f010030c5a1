/*
 * Contract for a version check given a logger, an accepted version and the monitor's version.
 */
using Serilog;

namespace MonitorIntegracaoFusion.Business.Interfaces
{
    public interface IVerificarVersaoApiService
    {
        void Executar(ILogger logger, string versaoAceita, string versaoMonitor);
    }
}
