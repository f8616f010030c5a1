/*
 * Contract for a job that sends invoices, exposing an OnFinalizar event.
 */
using System;

namespace MonitorIntegracaoFusion.Business.Interfaces
{
    public interface IEnvioNotasService
    {
        void EnviarNotas();
        event Action OnFinalizar;
    }
}
