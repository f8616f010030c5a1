/*
 * Logs errors through the Serilog logger and sends them as ElmahErrorDto records to the MU
 * repository. SetInterfaces must run before either GravarElmahError overload, because both use the
 * static mapper, repository and logger it stores. Any exception thrown while building, logging or
 * sending a record is caught and written to the logger, not rethrown.
 */
using System;
using AutoMapper;
using MonitorIntegracaoFusion.Infrastructure.MU;
using MonitorIntegracaoFusion.Infrastructure.MU.DTO;
using Serilog;

namespace MonitorIntegracaoFusion.Helpers
{
    public static class ElmahErrorWriter
    {
        private static IMapper _mapper;
        private static IMURepository _muRepository;
        private static ILogger _logger;

        public static void SetInterfaces(IMapper mapper, IMURepository muRepository, ILogger logger)
        {
            _mapper = mapper;
            _muRepository = muRepository;
            _logger = logger;
        }

        /// <summary>
        /// The record comes from the configured mapping of exception; erroOriginal, when given,
        /// only appends its message and stack trace to Detalhamento.
        /// </summary>
        public static void GravarElmahError(Exception exception, Exception erroOriginal = null)
        {
            try
            {
                var elmahErrorDto = _mapper.Map<ElmahErrorDto>(exception);

                // A missing inner exception or stack trace leaves that part of the logged line
                // empty.
                _logger.Error(exception.Message + " : " + exception.InnerException?.Message + " \n\n\n " + exception.StackTrace?.ToString());

                if (erroOriginal != null) elmahErrorDto.Detalhamento += " \n\n\n " + erroOriginal.Message + " \n " + erroOriginal.StackTrace?.ToString();

                var response = _muRepository.GravarDadosElmahError(elmahErrorDto);

                // A failed send is thrown on purpose so the catch below logs it, with
                // response.Data in the text.
                if (response.HasError)
                {
                    throw new Exception($"Não foi possível enviar dados Elmah Error para a API MU, referente à exceção [{exception.Message} : {exception.InnerException?.Message}]. Erro: {response.Data}.");
                }                
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);                
            }            
        }

        /// <summary>
        /// Follows the same flow as the exception overload, but builds the record directly from the
        /// two strings, with no mapping.
        /// </summary>
        public static void GravarElmahError(string mensagem, string detalhamento)
        {
            try
            {
                _logger.Error(mensagem + " : " + detalhamento);
                
                var dto = new ElmahErrorDto
                {
                    Mensagem = mensagem,
                    Detalhamento = detalhamento
                };

                var response = _muRepository.GravarDadosElmahError(dto);

                if (response.HasError)
                {
                    throw new Exception($"Não foi possível enviar dados Elmah Error para a API MU, referente à exceção [{mensagem} : {detalhamento}]. Erro: {response.Data}.");
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);                
            }            
        }
    }
}
