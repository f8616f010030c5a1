/*
 * Checks at start-up that the MU API reports a version at least as high as a configured minimum,
 * after logging the monitor version. The repository response is rejected if it carries an error or
 * no version string. Otherwise both versions are normalised to fixed-width digit strings and
 * compared ordinally. Any failure, including a version below the minimum, is logged and rethrown
 * inside a start-up error, so the caller's initialisation stops.
 */
using MonitorIntegracaoFusion.Business.Interfaces;
using MonitorIntegracaoFusion.Infrastructure.MU;
using Serilog;
using System;

namespace MonitorIntegracaoFusion.Business.Services
{
    public class VerificarVersaoApiService : IVerificarVersaoApiService
    {
        private readonly IMURepository _muRepository;

        public VerificarVersaoApiService(IMURepository muRepository)
        {
            _muRepository = muRepository;
        }

        public void Executar(ILogger logger, string versaoAceita, string versaoMonitor)
        {
            logger.Information("");
            logger.Information("");
            logger.Information("Versão Monitor: " + versaoMonitor);
            logger.Information("");
            logger.Information("");
            logger.Information("Iniciando verificação de versão API MU.");
            try
            {
                var response = _muRepository.ObterVersaoApi(logger);
                if (response.HasError)
                {
                    throw new Exception("Validação de Versão API: " + response.Error.UserMessage);
                }

                if (response.Data.VersaoAplicacao == null)
                {
                    throw new Exception("Não foi possível obter versão da API GalraRo");
                }

                var versaoAplicacaoRetorno = response.Data.VersaoAplicacao;

                var partesVersaoRetorno = versaoAplicacaoRetorno.Split(".");
                var partesVersaoAceita = versaoAceita.Split(".");
                // Each dotted part is left-padded to 3, 5 and 5 digits so that string order
                // follows numeric order: 5.64.3 becomes 0050006400003, and 5.100.0 becomes
                // 0050010000000, which sorts after it. Both version strings need at least three
                // parts.
                string versaoFormatadaAplicacaoRetorno = $"{partesVersaoRetorno[0].PadLeft(3, '0')}{partesVersaoRetorno[1].PadLeft(5, '0')}{partesVersaoRetorno[2].PadLeft(5, '0')}";
                string versaoAceitaFormatada = $"{partesVersaoAceita[0].PadLeft(3, '0')}{partesVersaoAceita[1].PadLeft(5, '0')}{partesVersaoAceita[2].PadLeft(5, '0')}";

                // Only a negative result fails; an equal or newer API version passes.
                int result = string.Compare(versaoFormatadaAplicacaoRetorno, versaoAceitaFormatada);
                if (result < 0)
                {
                    //lançar erro que é menor
                    throw new Exception($"A versão atual da API MU ({versaoAplicacaoRetorno}) é inferior a versão mínima aceita pelo monitor ({versaoAceita}).");
                }
                logger.Information($"Validação versão API executada com sucesso! Versão API: {versaoAplicacaoRetorno}.");
            }
            catch (Exception ex)
            {
                logger.Error("Erro Ao verificar versão da API MU: " + ex.Message);
                throw new Exception("Não foi possível inicializar o Monitor Integração Fusion: " + ex.Message);
            }
        }

    }
}
