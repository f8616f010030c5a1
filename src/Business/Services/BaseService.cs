/*
 * Gives derived services shared AutoMapper and repository dependencies, plus logging helpers that
 * write each message, prefixed with the monitor version imported from Application.Main, both to
 * Serilog and to the console. A subclass must call SetLogger before it calls LogInfo or LogError,
 * because the logger starts out null and the helpers dereference it.
 */
using AutoMapper;
using MonitorIntegracaoFusion.Infrastructure.Fusion;
using MonitorIntegracaoFusion.Infrastructure.MU;
using Serilog;
using System;
using static MonitorIntegracaoFusion.Application.Main;
using Serilog.Core;

namespace MonitorIntegracaoFusion.Business.Services
{
    public abstract class BaseService
    {
        protected readonly IMapper _mapper;
        protected readonly IFusionRepository _fusionRepository;
        protected readonly IMURepository _muRepository;
        /// <summary>
        /// Stays null until a subclass supplies a logger through SetLogger.
        /// </summary>
        private Serilog.Core.Logger _logger = null;
        public BaseService(IMapper mapper,
                               IFusionRepository fusionRepository,
                                   IMURepository muRepository)
        {
            _mapper = mapper;
            _fusionRepository = fusionRepository;
            _muRepository = muRepository;
        }

        protected void SetLogger(Logger logger)
        {
            _logger = logger;
        }
        protected Logger GetLog()
        {
            return _logger;
        }

        protected void LogInfo(string mensagem)
        {
            _logger.Information(_versaoMonitor + " - " + mensagem);
            Console.WriteLine(_versaoMonitor + " - " + mensagem);
        }
        /// <summary>
        /// Logs the message at both information and error level. When an exception is given, its
        /// stack trace is logged at both levels too. The console gets the message twice, once with
        /// the version prefix and once without.
        /// </summary>
        protected void LogError(string mensagem, Exception ex = null)
        {
            LogInfo(mensagem);
            _logger.Error(_versaoMonitor + " - " + mensagem);

            if (ex != null)
            {
                _logger.Error(ex.StackTrace.ToString() + " \n\n\n");
                LogInfo(ex.StackTrace.ToString() + " \n\n\n");
            }

            Console.WriteLine(mensagem);
        }
    }
}
