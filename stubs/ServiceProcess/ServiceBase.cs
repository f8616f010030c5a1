// Substituto (stand-in) do gerenciador de serviços do Windows, compilado só fora do Windows.
// O pacote System.ServiceProcess.ServiceController lança PlatformNotSupportedException no Linux;
// este ServiceBase tem apenas o que Application.Main usa: Run chama OnStart, espera SIGINT ou SIGTERM,
// chama OnStop e retorna, para que Program.Main feche o log e termine.
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;

namespace System.ServiceProcess
{
    public class ServiceBase : Component
    {
        public string ServiceName { get; set; }

        protected virtual void OnStart(string[] args) { }

        protected virtual void OnStop() { }

        public static void Run(ServiceBase service)
        {
            using var parar = new ManualResetEventSlim();
            Action<PosixSignalContext> aoSinal = contexto => { contexto.Cancel = true; parar.Set(); };
            using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, aoSinal);
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, aoSinal);

            service.OnStart(Array.Empty<string>());
            parar.Wait();
            service.OnStop();
        }
    }
}
