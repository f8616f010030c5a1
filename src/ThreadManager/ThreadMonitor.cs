/*
 * One started service thread; its Guid decides restarts, and its Stopwatch measures run time for
 * VerificarThreadTravada.
 */
using MonitorIntegracaoFusion.Enums;
using System;
using System.Diagnostics;
using System.Threading;

namespace MonitorIntegracaoFusion.ThreadManager
{
    public class ThreadMonitor
    {
        public TipoIntegracao TipoIntegracao { get; set; }
        public Thread Thread { get; set; }
        public Guid Guid { get; set; }
        public Stopwatch Stopwatch { get; set; }
    }
}
