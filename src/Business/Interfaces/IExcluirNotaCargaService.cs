/*
 * Contract for a job that removes invoices from loads, exposing an OnFinalizar event.
 */
using System;

namespace MonitorIntegracaoFusion.Business.Interfaces
{
    public interface IExcluirNotaCargaService
    {
        void ExcluirNotasCarga();

        event Action OnFinalizar;
    }
}
