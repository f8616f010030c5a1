/*
 * Contract for a job that sends orders, exposing an OnFinalizar event.
 */
using System;

namespace MonitorIntegracaoFusion.Business.Interfaces
{
    public interface IPedidosService
    {
        void EnviarPedidos();

        event Action OnFinalizar;
    }
}
