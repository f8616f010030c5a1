/*
 * Fetches carriers from the MU repository starting from the last successful run and splits them
 * into pages. Each page is mapped to VeiculoDto and sent to Fusion, and every success or error
 * reference in Fusion's reply is written back to MU under the ControleRoteirizadorTransportadora
 * endpoint. Each run first builds a fresh daily file logger and hands it to the base class, which
 * all logging here depends on. The OnFinalizar event reports a success flag and a timestamp once
 * the run ends.
 */
using AutoMapper;
using GalraRo.MonitorIntegracaoFusion.Domain.Fusion;
using GalraRo.MonitorIntegracaoFusion.Domain.MU;
using MonitorIntegracaoFusion.Business.Interfaces;
using MonitorIntegracaoFusion.Business.Services;
using MonitorIntegracaoFusion.Enums;
using MonitorIntegracaoFusion.Helpers;
using MonitorIntegracaoFusion.Infrastructure.Fusion;
using MonitorIntegracaoFusion.Infrastructure.MU;
using MonitorIntegracaoFusion.Infrastructure.MU.DTO;
using Serilog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text.RegularExpressions;
using static MonitorIntegracaoFusion.Application.Main;

namespace MonitorIntegracaoFusion.Business
{
    public class TransportadorasService : BaseService, ITransportadorasService
    {
        private const string EndPoint = "ControleRoteirizadorTransportadora";
        /// <summary>
        /// Replaced on every run by ConfigurarLog, which disposes the previous instance first.
        /// </summary>
        private Serilog.Core.Logger _log;
        /// <summary>
        /// Invoked directly at both ends of EnviarTransportadorasFusion, so a handler must be
        /// subscribed before that method is called.
        /// </summary>
        public event Action<bool, DateTime> OnFinalizar;

        public TransportadorasService(IMapper mapper,
                                        IFusionRepository fusionRepository,
                                            IMURepository muRepository) : base(mapper, fusionRepository, muRepository)
        {
        }
        /// <summary>
        /// Writes to logsPath/&lt;integration type&gt;/&lt;day_month_year&gt;.txt. Rolling is
        /// Infinite, so only the date in the file name starts a new file per day. shared: true lets
        /// other processes append to the same file. SetLogger makes the base LogInfo and LogError
        /// target this logger.
        /// </summary>
        private void ConfigurarLog()
        {
            var dataAtual = DateTime.Now.ToString("dd/MM/yyyy").Replace("/", "_");
            _log?.Dispose();
            _log = new LoggerConfiguration()
                            .WriteTo.File(ConfigurationManager.AppSettings["logsPath"] + $"/{TipoIntegracao.EnviarTransportadoras}/{dataAtual}.txt", shared: true, rollingInterval: RollingInterval.Infinite, retainedFileCountLimit: 31, fileSizeLimitBytes: 1073741824, outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
                            .CreateLogger();
            this.SetLogger(_log);
        }
        public void EnviarTransportadorasFusion(string ultimaExecucaoComSucesso)
        {
            try
            {
                // Must run first, because ObterDataHoraAtualBD and every LogInfo call use the base
                // logger.
                ConfigurarLog();
                List<TransportadoraDto> listaTransportadoras, retornoPaginado;
                // A missing setting converts to 0, and then any non-empty list makes the
                // page-count division throw, which the outer catch reports as a failure.
                var pageSize = Convert.ToInt32(ConfigurationManager.AppSettings["pageSize"]);
                var contadorPaginacao = 1;
                var numerosPaginas = 1;
                int quantidadePagina = pageSize;
                bool finalLista = false;
                bool erroAoProcessarLista = false;
                // Read before the fetch. On the normal path, this database time, not the local
                // clock, is what OnFinalizar receives.
                var dataHoraAtual = ObterDataHoraAtualBD();
                LogInfo("");
                LogInfo($"Iniciando integração transportadoras API MU/Fusion|Data da última execução: " + ultimaExecucaoComSucesso + ".");
                LogInfo("");

                LogInfo($"Buscando Transportadoras na API MU [Página:{contadorPaginacao}]");
                // The whole list comes back in one call. The paging below only splits the sends to
                // Fusion.
                var transportadoras = _muRepository.ObterTransportadoras(ultimaExecucaoComSucesso, (int)Oids.IntegradorFusion);
                // An error response jumps to the outer catch, which reports failure with the local
                // DateTime.Now.
                if (transportadoras.HasError)
                    throw new Exception(transportadoras.Error.UserMessage);
                if (!transportadoras.HasError && transportadoras.Data.Count == 0)
                    LogInfo("Não existem transportadoras a serem integradas.");
                else
                {
                    listaTransportadoras = transportadoras.Data;
                    // Ceiling division, for example 25 carriers with pageSize 10 gives 2 + 1 = 3
                    // pages. Lists no longer than pageSize keep the initial value of 1.
                    if (listaTransportadoras.Count > pageSize)
                        numerosPaginas = (listaTransportadoras.Count / pageSize) + ((listaTransportadoras.Count % pageSize) != 0 ? 1 : 0);

                    int contador = 0;
                    do
                    {
                        // Detects the last page. With 25 items and pageSize 10, contador 0 and 10
                        // fail the test because 15 is greater than both. At contador 20 it holds,
                        // so quantidadePagina becomes 5 and GetRange takes items 20 to 24. With 8
                        // items, the first pass is already final and takes all 8.
                        if (listaTransportadoras.Count - pageSize <= contador || listaTransportadoras.Count <= pageSize)
                        {
                            finalLista = true;
                            quantidadePagina = listaTransportadoras.Count - contador;
                        }
                        retornoPaginado = listaTransportadoras.GetRange(contador, quantidadePagina);
                        // Always true here, since an empty result took the other branch.
                        if (listaTransportadoras.Count > 0)
                        {
                            LogInfo($"Transportadoras recebidas da API MU");

                            #region Converter Transportadoras DTO Para Veiculo DTO
                            // A failure in one page is logged and flagged, and the loop still
                            // moves on to later pages. OnFinalizar then receives false even though
                            // the other pages were sent.
                            try
                            {
                                var listaVeiculos = _mapper.Map<List<VeiculoDto>>(retornoPaginado);

                                #region Enviar Transportadoras para API Fusion
                                LogInfo($"Enviando transportadoras para API Fusion. [Pagina {contadorPaginacao} de {numerosPaginas}] - Contador: {contador + quantidadePagina}");
                                var retornoFusion = _fusionRepository.EnviarVeiculosParaFusion(listaVeiculos);
                                #endregion

                                #region Tratar lista de retorno (Sucesso e Erro)
                                // Receives only this page's vehicles, so indexes in Fusion error
                                // messages are resolved against the page, not the full list.
                                TratarRetornoFusion(listaVeiculos, retornoFusion);
                                #endregion
                            }
                            catch (Exception ex)
                            {
                                LogInfo("Ocorreu erro ao processar lista: " + ex.ToString());
                                erroAoProcessarLista = true;
                            }
                            #endregion

                            // Advances by the real page size, which is smaller on the final page.
                            contador = contador + retornoPaginado.Count;
                            contadorPaginacao = contadorPaginacao + 1;

                            if (finalLista)
                                break;
                        }

                    } while (contador < (listaTransportadoras.Count));
                }
                //Finalizar Monitor para Gravar Data Hora Execução
                OnFinalizar(!erroAoProcessarLista, dataHoraAtual);
                LogInfo($"Concluída integração transportadoras API MU/Fusion.");
                LogInfo("");
            }
            catch (Exception erro)
            {
                // Logs, records a wrapped exception in Elmah, and reports failure using the local
                // clock instead of the database time.
                LogInfo("Erro ao integrar transportadoras API MU => Fusion.: " + erro.ToString());
                ElmahErrorWriter.GravarElmahError(new Exception("Erro ao integrar transportadoras API MU => Fusion.", new Exception(erro.Message)) { Source = "MonitorIntegracaoFusion.EnviarTransportadoras" }, erro);

                OnFinalizar(false, DateTime.Now);
            }
        }

        /// <summary>
        /// The success list and the error list are handled independently. Either one may be null or
        /// empty and is then skipped.
        /// </summary>
        private void TratarRetornoFusion(List<VeiculoDto> listaVeiculos, ResponseFusionDto retornoFusion)
        {
            LogInfo($"Trantando lista de retorno das transportadoras enviadas para API Fusion: " + $"[{retornoFusion.ListaSucessos?.Count ?? 0} enviadas com sucesso] e [{retornoFusion.ListaErros?.Count ?? 0} enviadas com erro].");

            #region Lista de sucesso
            if (retornoFusion.ListaSucessos != null
                    && retornoFusion.ListaSucessos.Count > 0)
            {
                LogInfo($"Iniciando o tratamento da lista de retorno COM SUCESSO das transportadoras enviadas para API Fusion.");
                TratarListaSucesso(listaVeiculos, retornoFusion.ListaSucessos);
                LogInfo($"Concluído o tratamento da lista de retorno COM SUCESSO das transportadoras enviadas para API Fusion.");
            }

            #endregion

            #region Lista de erros
            if (retornoFusion.ListaErros != null
                    && retornoFusion.ListaErros.Count > 0)
            {
                LogInfo($"Iniciando o tratamento da lista de retorno COM ERRO das transportadoras enviadas para API Fusion.");
                TratarListaErros(listaVeiculos, retornoFusion.ListaErros);
                LogInfo($"Concluído o tratamento da lista de retorno COM ERRO das transportadoras enviadas para API Fusion.");
            }
            #endregion

            LogInfo($"Concluído o tratamento da lista de retorno das transportadoras enviadas para API Fusion.");
        }

        /// <summary>
        /// Each message must carry an index that ObterIndiceDoObjetoNaMensagemDeErro can parse and
        /// that is within the page's vehicle list. Otherwise the lookup throws outside the inner
        /// try, which abandons the remaining messages and marks the page as failed in the caller.
        /// </summary>
        private void TratarListaErros(List<VeiculoDto> listaVeiculos, IList<string> listaErros)
        {
            foreach (var item in listaErros)
            {
                var contador = ObterIndiceDoObjetoNaMensagemDeErro(item);

                var dto = new ControleIntegracaoTransportadoraDto()
                {
                    CodigoTransportadora = listaVeiculos[contador].Codigo,
                    OidStatus = Convert.ToInt32(SituacaoIntegracaoSistema.ProcessadoComErro),
                    Observacao = item
                };
                try
                {
                    LogInfo("Gravando controle roteirização de ERRO de integracação da transportara código [" + dto.CodigoTransportadora + "]");
                    var resultado = _muRepository.GravarDadosIntegracao(dto, EndPoint);

                    // A failed write is logged and sent to Elmah, but it stops neither the loop
                    // nor changes the flag passed to OnFinalizar.
                    if (resultado.HasError)
                    {
                        LogError("Erro ao gravar controle roteirização de ERRO de integracação da transportara código [" + dto.CodigoTransportadora + "]: " + resultado.Error.UserMessage);
                        ElmahErrorWriter.GravarElmahError("Erro ao enviar dados do controle de integração transportadoras para API MU. Código transportadora " + dto.CodigoTransportadora + ".", resultado.Error.UserMessage);
                    }
                }
                catch (Exception erro)
                {
                    LogError("Erro ao gravar controle roteirização de ERRO de integracação da transportara código [" + dto.CodigoTransportadora + "]: " + erro.Message, erro);
                    ElmahErrorWriter.GravarElmahError(new Exception("Erro ao gravar controle roteirização de ERRO de integracação da transportara código [" + dto.CodigoTransportadora + "]", new Exception(erro.Message)) { Source = "MonitorIntegracaoFusion.EnviarTransportadoras" }, erro);
                }
            }
        }

        /// <summary>
        /// Uses the first run of digits immediately followed by '&lt;'. For example, "... 3&lt;..."
        /// matches "3&lt;", splits to "3" and returns 3. With no match, the empty string makes
        /// Convert.ToInt32 throw a FormatException.
        /// </summary>
        private static int ObterIndiceDoObjetoNaMensagemDeErro(string item)
        {
            return Convert.ToInt32(Regex.Match(item, @"\d+<").ToString().Split("<")[0]);
        }

        /// <summary>
        /// Fusion returns success entries as text, which are compared with each vehicle's
        /// CodigoNumerico rendered as a string. When no vehicle matches, the entry itself is
        /// left-padded with zeros to three characters, so "7" becomes "007" while longer entries
        /// stay unchanged.
        /// </summary>
        private void TratarListaSucesso(List<VeiculoDto> listaVeiculos, IList<string> listaSucessos)
        {
            foreach (var item in listaSucessos)
            {
                // Linear search per entry. Duplicate numeric codes resolve to the first vehicle
                // found.
                var veiculo = listaVeiculos.Where(i => i.CodigoNumerico.ToString() == item).FirstOrDefault();
                var dto = new ControleIntegracaoTransportadoraDto()
                {
                    CodigoTransportadora = veiculo == null ? item.PadLeft(3, '0') : veiculo.Codigo,
                    OidStatus = Convert.ToInt32(SituacaoIntegracaoSistema.Enviado),
                    Observacao = "Enviado com sucesso"
                };
                try
                {
                    LogInfo("Gravando controle roteirização de SUCESSO de integracação da transportara código [" + dto.CodigoTransportadora + "]");
                    var resultado = _muRepository.GravarDadosIntegracao(dto, EndPoint);

                    // A failed write is logged and sent to Elmah without interrupting the
                    // remaining entries.
                    if (resultado.HasError)
                    {
                        LogError("Erro ao gravar controle roteirização de SUCESSO de integracação da transportara código [" + dto.CodigoTransportadora + "]: " + resultado.Error.UserMessage);
                        ElmahErrorWriter.GravarElmahError("Erro ao enviar dados do controle de integração transportadoras para API MU. Código transportadora " + dto.CodigoTransportadora + ".", resultado.Error.UserMessage);
                    }
                }
                catch (Exception erro)
                {
                    LogError("Erro ao gravar controle roteirização de SUCESSO de integracação da transportara código [" + dto.CodigoTransportadora + "]: " + erro.Message, erro);
                    ElmahErrorWriter.GravarElmahError(new Exception("Erro ao gravar controle roteirização de SUCESSO de integracação da transportara código [" + dto.CodigoTransportadora + "]", new Exception(erro.Message)) { Source = "MonitorIntegracaoFusion.EnviarTransportadoras" }, erro);
                }
            }
        }

        /// <summary>
        /// Throws on an error response, and the caller's outer catch turns that into a failed run.
        /// </summary>
        private DateTime ObterDataHoraAtualBD()
        {
            LogInfo($"Obtendo Data/Hora atual Banco de Dados.");
            var dataHoraBD = _muRepository.ObterDataHoraBancoDeDados();
            if (dataHoraBD.HasError)
                throw new Exception(dataHoraBD.Error.UserMessage);
            LogInfo($"Data/Hora atual Banco de Dados obtida com sucesso.");
            return dataHoraBD.Data;
        }
    }
}
