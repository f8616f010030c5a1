/*
 * Entry point that builds the dependency-injection container and hands the mapper, repository and
 * logger to ElmahErrorWriter. It reads command-line codes into flags, resolves the services and
 * passes flags and services to Application.Main. With testando false, it enables all threads and
 * hands Main to ServiceBase.Run, which blocks until the Windows service stops. It returns 0 after
 * a normal stop and -1 after a caught error, except that errors raised in service mode are logged
 * and rethrown.
 */
using AutoMapper;
using MonitorIntegracaoFusion.Helpers;
using Microsoft.Extensions.DependencyInjection;
using MonitorIntegracaoFusion.Application;
using MonitorIntegracaoFusion.Business.Interfaces;
using MonitorIntegracaoFusion.Configuration;
using MonitorIntegracaoFusion.Infrastructure.MU;
using Serilog;
using System;
using System.ServiceProcess;

namespace MonitorIntegracaoFusion
{
    static class Program
    {
        static int Main(string[] args)
        {
            // This is hard-coded false, so the service branch runs; the console branch below is
            // reached only by changing this value.
            var testando = false;
            var modoTeste = false;
            // This is set just before ServiceBase.Run and cleared after it, so the catch block can
            // tell whether the failure happened in service mode.
            bool rodarTodasThreads = false;
            bool rodarEnviarTransportadoras = false;
            bool rodarObterEventosRoteirizador = false;
            bool rodarProcessarEventosRoteirizador = false;
            bool rodarExcluirPedidos = false;
            bool rodarEnviarPedidos = false;
            bool rodarBuscarCargas = false;
            bool rodarExcluirNotas = false;
            bool rodarEnviarNotas = false;

            var services = new ServiceCollection();
            ConfigureServices(services);
            var serviceProvider = services.BuildServiceProvider();

            // This runs before the try block, so a failure building the container or resolving
            // these three services escapes Main without the error log below.
            ElmahErrorWriter.SetInterfaces(serviceProvider.GetRequiredService<IMapper>(), serviceProvider.GetRequiredService<IMURepository>(), serviceProvider.GetRequiredService<ILogger>());

            try
            {
                // Codes must match exactly and are case-sensitive. Unknown codes are ignored and
                // repeats are harmless, so PED CRG PED enables only rodarEnviarPedidos and
                // rodarBuscarCargas. No code sets rodarTodasThreads.
                foreach (var arg in args)
                {
                    switch (arg)
                    {
                        case "TRA":
                            rodarEnviarTransportadoras = true;
                            // Here continue moves on to the next argument, which has the same
                            // effect as break.
                            continue;
                        case "PED":
                            rodarEnviarPedidos = true;
                            continue;
                        case "EXC":
                            rodarExcluirPedidos = true;
                            continue;
                        case "EVN":
                            rodarEnviarNotas = true;
                            continue;
                        case "EXN":
                            rodarExcluirNotas = true;
                            continue;
                        case "CRG":
                            rodarBuscarCargas = true;
                            continue;
                        case "OEV":
                            rodarObterEventosRoteirizador = true;
                            continue;
                        case "PEV":
                            rodarProcessarEventosRoteirizador = true;
                            continue;
                        case "X":
                            modoTeste = true;
                            continue;
                    }
                }

                // Services are resolved inside the try, so a missing registration is logged and
                // Main returns -1.
                var tokenService = serviceProvider.GetRequiredService<ITokenService>();
                var transportadorasService = serviceProvider.GetRequiredService<ITransportadorasService>();
                var pedidosService = serviceProvider.GetRequiredService<IPedidosService>();
                var excluirPedidoCargaService = serviceProvider.GetRequiredService<IExcluirPedidoCargaService>();
                var enviarNotasService = serviceProvider.GetRequiredService<IEnvioNotasService>();
                var excluirNotaCargaService = serviceProvider.GetRequiredService<IExcluirNotaCargaService>();
                var buscaCargasRoteirizadasService = serviceProvider.GetRequiredService<IBuscaCargasRoteirizadasService>();
                var obterEventosRoteirizadorService = serviceProvider.GetRequiredService<IObterEventosRoteirizadorService>();
                var processarEventosRoteirizadorService = serviceProvider.GetRequiredService<IProcessarEventosRoteirizadorService>();
                var logger = serviceProvider.GetRequiredService<Serilog.ILogger>();
                var versaoApiService = serviceProvider.GetRequiredService<IVerificarVersaoApiService>();
                // Flags and services are passed by position, so this argument order must match the
                // Application.Main constructor.
                var main = new Application.Main(rodarEnviarTransportadoras, rodarEnviarPedidos, rodarExcluirPedidos, rodarEnviarNotas, rodarExcluirNotas, rodarBuscarCargas, rodarObterEventosRoteirizador
                                                                , rodarProcessarEventosRoteirizador, modoTeste, tokenService, transportadorasService, pedidosService, excluirPedidoCargaService
                                                                , enviarNotasService, excluirNotaCargaService, buscaCargasRoteirizadasService, obterEventosRoteirizadorService
                                                                , processarEventosRoteirizadorService, logger, versaoApiService);

                if (testando)
                {
                    Log.Information("Pressione uma tecla para iniciar.");
                    Console.ReadKey(true);
                    // In console mode StartUp is called directly instead of through the service
                    // host.
                    main.StartUp();
                    Console.ReadKey(true);
                    Log.Information("Serviço parado com sucesso.");
                    Console.ReadKey(true);
                }
                else
                {
                    // This is set before the calls below, so an exception from
                    // SetRodarTodasThreads or from the service host is rethrown after logging.
                    rodarTodasThreads = true;
                    main.SetRodarTodasThreads();
                    ServiceBase.Run(main);

                    rodarTodasThreads = false;
                }

                // Flushes buffered log events before the process exits.
                Log.CloseAndFlush();
                return 0;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Serviço parado com erro." + ex.Message);
                // In service mode the error goes back to the caller after logging, so the -1
                // return and the flush below do not run.
                if (rodarTodasThreads)
                    throw;

                if (testando)
                {
                    Log.Information("Pressione uma tecla para encerrar.");
                    Console.ReadKey(true);
                }
                Log.CloseAndFlush();
                return -1;
            }
        }

        /// <summary>
        /// All registrations come from DependencyInjectionConfig, which must cover IMapper,
        /// IMURepository and every interface resolved in Main.
        /// </summary>
        public static void ConfigureServices(IServiceCollection services)
        {
            DependencyInjectionConfig.ResolveDependencies(services);
        }
    }
}
