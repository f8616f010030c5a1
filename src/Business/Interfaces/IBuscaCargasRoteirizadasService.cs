/*
 * Contract for a job that fetches routed loads, exposing an OnFinalizar event.
 */
using System;

namespace MonitorIntegracaoFusion.Business.Interfaces
{
    public interface IBuscaCargasRoteirizadasService
    {
        void BuscarCargasRoteirizadas();

        event Action OnFinalizar;
    }
}
