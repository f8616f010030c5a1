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
            var testando = false;
            var modoTeste = false;
            bool rodarTodasThreads = false;
            bool rodandoY = false;
            bool rodarObterEventosRoteirizador = false;
            bool rodarProcessarEventosRoteirizador = false;
            bool rodandoExcluirNota = false;
            bool rodandoExcluirPedido = false;
            bool rodandoExcluirCarga = false;
            bool rodandoExcluirNotaSemCarga = false;
            bool rodandoExcluirPedidoSemCarga = false;

            var services = new ServiceCollection();
            ConfigureServices(services);
            var serviceProvider = services.BuildServiceProvider();

            ElmahErrorWriter.SetInterfaces(serviceProvider.GetRequiredService<IMapper>(), serviceProvider.GetRequiredService<IMURepository>(), serviceProvider.GetRequiredService<ILogger>());

            try
            {
                foreach (var arg in args)
                {
                    switch (arg)
                    {
                        case "TRA":
                            rodandoY = true;
                            continue;
                        case "PED":
                            rodandoExcluirPedido = true;
                            continue;
                        case "EXC":
                            rodandoExcluirNota = true;
                            continue;
                        case "EVN":
                            rodandoExcluirPedidoSemCarga = true;
                            continue;
                        case "EXN":
                            rodandoExcluirNotaSemCarga = true;
                            continue;
                        case "CRG":
                            rodandoExcluirCarga = true;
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
                var main = new Application.Main(rodandoY, rodandoExcluirPedido, rodandoExcluirNota, rodandoExcluirPedidoSemCarga, rodandoExcluirNotaSemCarga, rodandoExcluirCarga, rodarObterEventosRoteirizador
                                                                , rodarProcessarEventosRoteirizador, modoTeste, tokenService, transportadorasService, pedidosService, excluirPedidoCargaService
                                                                , enviarNotasService, excluirNotaCargaService, buscaCargasRoteirizadasService, obterEventosRoteirizadorService
                                                                , processarEventosRoteirizadorService, logger, versaoApiService);

                if (testando)
                {
                    Log.Information("Pressione uma tecla para iniciar.");
                    Console.ReadKey(true);
                    main.StartUp();
                    Console.ReadKey(true);
                    Log.Information("Serviço parado com sucesso.");
                    Console.ReadKey(true);
                }
                else
                {
                    rodarTodasThreads = true;
                    main.SetRodarTodasThreads();
                    ServiceBase.Run(main);

                    rodarTodasThreads = false;
                }

                Log.CloseAndFlush();
                return 0;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Serviço parado com erro." + ex.Message);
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

        public static void ConfigureServices(IServiceCollection services)
        {
            DependencyInjectionConfig.ResolveDependencies(services);
        }
    }
}
