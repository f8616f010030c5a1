/*
 * Contract for a job that removes orders from loads, exposing an OnFinalizar event.
 */
using System;

namespace MonitorIntegracaoFusion.Business.Interfaces
{
    public interface IExcluirPedidoCargaService
    {
        void ExcluirPedidosCarga();
        event Action OnFinalizar;
    }
}
