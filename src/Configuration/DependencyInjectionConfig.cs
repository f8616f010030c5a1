/*
 * Registers the program's object mapping, logging, repositories and business services into a
 * dependency-injection container in one extension call on IServiceCollection. The AutoMapper and
 * Serilog instances are built eagerly during registration and added as ready singletons.
 * Repositories and most services are registered as types that are built anew on each resolution.
 * Log folder paths are read from appSettings, so the configuration file must supply both keys
 * before this runs.
 */
using AutoMapper;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Serilog.Events;
using System.Configuration;

using MonitorIntegracaoFusion.Mapper;
using MonitorIntegracaoFusion.Business;
using MonitorIntegracaoFusion.Infrastructure.MU;
using MonitorIntegracaoFusion.Infrastructure.Fusion;
using MonitorIntegracaoFusion.InfraEstrutura.Repositories.Fusion;
using MonitorIntegracaoFusion.Business.Interfaces;
using MonitorIntegracaoFusion.Business.Services;

namespace MonitorIntegracaoFusion.Configuration
{
    public static class DependencyInjectionConfig
    {
        public static IServiceCollection ResolveDependencies(this IServiceCollection services)
        {
            #region Configuração do AutoMapper 

            // The configuration is built once from MappingProfile, and the single resulting
            // IMapper is shared by every consumer through the singleton registration below.
            var mapperConfig = new MapperConfiguration(mc =>
            {
                mc.AddProfile(new MappingProfile());
            });

            IMapper mapper = mapperConfig.CreateMapper();
            services.AddSingleton(mapper);

            #endregion Fim da Configuração do Auto-Mapper

            #region Configura Serilog

            // Debug is the overall minimum, but each sink filters further: an Error event is
            // written to both files, a Warning only to the info file, and a Debug event to
            // neither.
            Serilog.ILogger logger = new Serilog.LoggerConfiguration()
                            .MinimumLevel.Debug()
                            .WriteTo.RollingFile(ConfigurationManager.AppSettings["logsInfoFolderPath"], restrictedToMinimumLevel: LogEventLevel.Information)
                            .WriteTo.RollingFile(ConfigurationManager.AppSettings["logsErrorFolderPath"], restrictedToMinimumLevel: LogEventLevel.Error)
                            .CreateLogger();

            services.AddSingleton(logger);
            // Setting the static Log.Logger makes calls through Serilog's static Log write to the
            // same sinks as the injected ILogger.
            Log.Logger = logger;

            #endregion Fim da COnfigura Serilog

            #region Repositories

            // Transient lifetime gives each resolving service its own repository instance.
            services.AddTransient<IMURepository, MURepository>();
            services.AddTransient<IFusionRepository, FusionRepository>();

            #endregion Fim dos Repositories

            #region Services

            services.AddTransient<ITransportadorasService, TransportadorasService>();
            services.AddTransient<IPedidosService, PedidosService>();
            services.AddTransient<IEnvioPedidoBaseService, EnvioPedidoBaseService>();
            services.AddTransient<IControleRoteirizacaoBaseService, ControleRoteirizacaoBaseService>();
            services.AddTransient<IExcluirPedidoCargaService, ExcluirPedidoCargaService>();
            services.AddTransient<IEnvioNotasService, EnvioNotasService>();
            services.AddTransient<IExcluirNotaCargaService, ExcluirNotaCargaService>();
            services.AddTransient<IBuscaCargasRoteirizadasService, BuscaCargasRoteirizadasService>();
            services.AddTransient<IOperacoesDeEventosService, OperacoesDeEventosService>();
            services.AddTransient<IProcessarEventosRoteirizadorService, ProcessarEventosRoteirizadorService>();
            services.AddTransient<IObterEventosRoteirizadorService, ObterEventosRoteirizadorService>();
            services.AddTransient<ITokenService, TokenService>();
            // This is the only service registered as a singleton, so one instance lives as long as
            // the container.
            services.AddSingleton<IVerificarVersaoApiService, VerificarVersaoApiService>();
            #endregion Fim dos Services

            // Returning the same collection lets callers chain further registrations.
            return services;
        }
    }
}
