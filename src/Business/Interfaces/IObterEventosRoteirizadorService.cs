/*
 * Contract for a job that fetches routing events, exposing an OnFinalizar event.
 */
using System;

namespace MonitorIntegracaoFusion.Business.Interfaces
{
    public interface IObterEventosRoteirizadorService
    {
        void ObterEventosRoteirizador();
        event Action OnFinalizar;
    }
}
