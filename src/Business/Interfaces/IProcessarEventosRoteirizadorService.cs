/*
 * Contract for a job that processes routing events, exposing an OnFinalizar event.
 */
using System;

namespace MonitorIntegracaoFusion.Business.Interfaces
{
    public interface IProcessarEventosRoteirizadorService
    {
        void ProcessarEventosRoteirizador();
        event Action OnFinalizar;
    }
}
