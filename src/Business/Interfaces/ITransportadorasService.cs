/*
 * Contract for sending carriers, given the last successful run as a string, with an OnFinalizar
 * event carrying a bool and a DateTime.
 */
using System;

namespace MonitorIntegracaoFusion.Business.Interfaces
{
    public interface ITransportadorasService
    {
        void EnviarTransportadorasFusion(string ultimaExecucaoComSucesso);

        event Action<bool, DateTime> OnFinalizar;
    }
}
