/*
 * Configures GerenciadorThreads: each service interface is paired with a flag. Executar and
 * InscreverEventos use a service only when its flag is true, so a service may be left null when
 * its flag is false.
 */
using MonitorIntegracaoFusion.Business.Interfaces;

namespace MonitorIntegracaoFusion.ThreadManager
{
    public class GerenciadorThreadsInput
    {
        /// <summary>
        /// Differs from the others: its OnFinalizar reports a success flag and date, and it
        /// receives the last successful execution as a string, or null.
        /// </summary>
        public ITransportadorasService TransportadorasService { get; set; }
        public bool ExecutarTransportadorasService { get; set; }

        public IPedidosService PedidosService { get; set; }
        public bool ExecutarPedidosService { get; set; }

        public IBuscaCargasRoteirizadasService BuscarCargasRoteirizadasService { get; set; }
        public bool ExecutarBuscarCargasRoteirizadasService { get; set; }

        public IEnvioNotasService EnvioNotasService { get; set; }
        public bool ExecutarEnvioNotasService { get; set; }

        public IExcluirNotaCargaService ExcluirNotaCargaService { get; set; }
        public bool ExecutarExcluirNotaCargaService { get; set; }

        public IExcluirPedidoCargaService ExcluirPedidoCargaService { get; set; }
        public bool ExecutarExcluirPedidoCargaService { get; set; }

        public IObterEventosRoteirizadorService ObterEventosRoteirizadorService { get; set; }
        public bool ExecutarObterEventosRoteirizadorService { get; set; }

        public IProcessarEventosRoteirizadorService ProcessarEventosRoteirizadorService { get; set; }
        public bool ExecutarProcessarEventosRoteirizadorService { get; set; }
    }
}
