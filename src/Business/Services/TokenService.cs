/*
 * Obtains an MU API token through the repository, either on request or only when the stored token
 * is missing or over a day old. The on-request path rebuilds a daily file logger before each call
 * and passes it to the repository, while the validity check passes no logger. Exceptions in both
 * paths are recorded to ELMAH and not rethrown.
 */
using MonitorIntegracaoFusion.Business.Interfaces;
using MonitorIntegracaoFusion.Helpers;
using MonitorIntegracaoFusion.Infrastructure.MU;
using Serilog;
using Serilog.Core;
using System;
using System.Configuration;

namespace MonitorIntegracaoFusion.Business.Services
{
    public class TokenService : ITokenService
    {
        /// <summary>
        /// Null until the first ObterTokenApiMU call; LogInfo and LogError write through it.
        /// </summary>
        private Logger _logger;
        private readonly IMURepository _muRepository;

        public TokenService(IMURepository muRepository)
        {
            _muRepository = muRepository;
        }

        private void ConfigurarLog()
        {
            // Names the file after today's date as dd_MM_yyyy, so each day gets its own file under
            // the Seguranca folder; disposing the old logger first releases its file before the
            // new one opens.
            var data = DateTime.Now.ToString("dd/MM/yyyy").Replace("/", "_");
            _logger?.Dispose();
            _logger = new LoggerConfiguration()
                .WriteTo.File(ConfigurationManager.AppSettings["logsPath"] + "/Seguranca/" + data + ".txt", shared: true)
                .CreateLogger();
        }

        public void ObterTokenApiMU()
        {
            try
            {
                ConfigurarLog();
                _muRepository.ObterTokenApiMU(_logger);
            }
            catch (Exception ex)
            {
                LogError("Erro ao obter Token: " + ex.Message + " " + (ex.InnerException != null ? " : " + ex.InnerException.Message : string.Empty), ex);
                ElmahErrorWriter.GravarElmahError(ex);
            }
        }

        public void VerificarValidadeTokenApiMU()
        {
            try
            {
                DateTime? dataUltimaExecucao = _muRepository.GetToken()?.UltimaExecucao;

                // Refreshes when there is no token record or date, or when the last run is more
                // than one day old: a run 25 hours ago triggers a new token, one 23 hours ago does
                // not.
                if (dataUltimaExecucao == null || dataUltimaExecucao.Value.AddDays(1) < DateTime.Now)
                {
                    _muRepository.ObterTokenApiMU(null);
                }
            }
            catch (Exception ex)
            {
                ElmahErrorWriter.GravarElmahError(ex);
            }
        }

        protected Logger GetLog()
        {
            return _logger;
        }
        protected void LogInfo(string mensagem)
        {
            _logger.Information(mensagem);
            Console.WriteLine(mensagem);
        }
        protected void LogError(string mensagem, Exception ex = null)
        {
            _logger.Error(mensagem);

            if (ex != null)
            {
                _logger.Error(ex.StackTrace.ToString() + " \n\n\n");
            }

            Console.WriteLine(mensagem);
        }

    }
}
