/*
 * Pulls events from the Fusion API, starting at the last event id known to the MU API, maps each
 * one to an EventoRoteirizadorDto and writes it back to MU. ObterEventosRoteirizador sets up the
 * day's log, shared with the send and tracking services, and reads the starting id through
 * ObterIdUltimoEvento. It then fetches the events and passes each one to GravarEvento inside its
 * own try, so one bad event does not stop the rest. GravarEvento derives the load number from the
 * comma-separated ERP load field; if mapping fails, it still writes a record flagged as an error
 * for that event id. Failures set a flag used only for the summary and are written to Elmah, and
 * OnFinalizar is raised after the summary.
 */
using GalraRo.MonitorIntegracaoFusion.Domain.Roteirizador;
using MonitorIntegracaoFusion.Business.Interfaces;
using MonitorIntegracaoFusion.Business.Services;
using MonitorIntegracaoFusion.Enums;
using MonitorIntegracaoFusion.Helpers;
using MonitorIntegracaoFusion.Infrastructure.Fusion;
using MonitorIntegracaoFusion.Infrastructure.MU;
using MonitorIntegracaoFusion.Infrastructure.MU.Contracts;
using MonitorIntegracaoFusion.Infrastructure.MU.DTO;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Configuration;
using AutoMapper;
using Serilog.Core;
using System.Linq;

namespace MonitorIntegracaoFusion.Business
{
    public class ObterEventosRoteirizadorService : BaseService, IObterEventosRoteirizadorService
    {
        private Logger _log;
        private readonly IEnvioPedidoBaseService _envioPedido;
        private readonly IControleRoteirizacaoBaseService _controleRoteirizacao;

        public event Action OnFinalizar;

        public ObterEventosRoteirizadorService(IMapper mapper, IFusionRepository fusionRepository, IMURepository muRepository, IEnvioPedidoBaseService envioPedido,
                                                                         IControleRoteirizacaoBaseService controleRoteirizacao)
                                                                                                : base(mapper, fusionRepository, muRepository)
        {
            _envioPedido = envioPedido;
            _controleRoteirizacao = controleRoteirizacao;
        }

        private void ConfigurarLog()
        {
            var data = DateTime.Now.ToString("dd/MM/yyyy").Replace("/", "_");
            var logPath = ConfigurationManager.AppSettings["logsPath"] + $"/{TipoIntegracao.ObterEventosRoteirizador}/{data}.txt";
            // Disposing the previous run's logger releases its file before a new one is created.
            // The same logger is then given to both collaborators, so their output goes to this
            // integration's daily file.
            _log?.Dispose();
            _log = new LoggerConfiguration()
               .WriteTo.File(logPath, shared: true)
               .CreateLogger();
            SetLogger(_log);
            _envioPedido.DefinirLog(_log);
            _controleRoteirizacao.DefinirLog(_log);
        }

        public void ObterEventosRoteirizador()
        {
            ConfigurarLog();

            var integracaoComErro = false;

            LogInfo("");
            LogInfo("Iniciando obtenção e gravação de eventos da API Fusion.");
            LogInfo("");

            try
            {                
                LogInfo("Obtendo Id do ultimo evento na API MU.");
                // Throws on an MU error; the outer catch then marks the run as failed without
                // fetching any events.
                var idUltimoEvento = ObterIdUltimoEvento();
                LogInfo($"Id do ultimo evento obtido na API MU [{idUltimoEvento.Data}]");

                LogInfo($"Obtendo eventos na API Fusion (idInicial: {idUltimoEvento.Data}).");
                // The id read from MU is passed as the starting id for the Fusion query.
                var eventos = _fusionRepository.ObterEventos(idUltimoEvento.Data);

                if (eventos.Count == 0)
                {
                    LogInfo("Não existem eventos a serem processados na API Fusion.");
                }
                else
                {
                    LogInfo("Eventos da API Fusion obtidos com sucesso.");

                    LogInfo($"Processando eventos da API Fusion. [{eventos.Count} a serem processados].");
                    // Errors inside the loop are caught per event, so processing continues with
                    // the next event and only the flag records the failure.
                    foreach (var evento in eventos)
                    {
                        LogInfo("Processando evendo IdEvento [" + evento.IdEvento + "]");
                        try
                        {
                            // Both branches record the event. A zero IdRomaneio only changes the
                            // log text; the event is still written so it leaves the queue.
                            if (evento.IdRomaneio > 0)
                            {
                                LogInfo($"Processando evento {evento.CodigoEvento}-{evento.DescricaoEvento} do pedido-remessa [{evento.PedidoRemessa}].");
                                GravarEvento(evento);
                                LogInfo($"Evento {evento.CodigoEvento}-{evento.DescricaoEvento} do pedido-remessa [{evento.PedidoRemessa}] gravado com sucesso.");
                            }
                            else
                            {
                                LogInfo($"Evento {evento.CodigoEvento}-{evento.DescricaoEvento} do pedido-remessa [{evento.PedidoRemessa}] possui IdRomaneio (t15_romaneio_id) = 0. Será gravado para saída da fila.");
                                GravarEvento(evento);
                                LogInfo($"Evento {evento.CodigoEvento}-{evento.DescricaoEvento} do pedido-remessa [{evento.PedidoRemessa}] gravado com sucesso.");
                            }
                        }
                        catch (Exception ex)
                        {
                            integracaoComErro = true;
                            LogError("Erro [1] ao obter e gravar eventos da API Fusion: " + ex.Message, ex);
                            ElmahErrorWriter.GravarElmahError(new Exception($"Erro ao obter e gravar eventos da API Fusion.", new Exception(ex.Message))
                            {
                                Source = $"MonitorIntegracaoFusion.{TipoIntegracao.ObterEventosRoteirizador}"
                            }, ex);                            
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                integracaoComErro = true;
                LogError("Erro ao obter e gravar eventos da API Fusion: " + ex.Message, ex);
                ElmahErrorWriter.GravarElmahError(new Exception("Erro ao obter e gravar eventos da API Fusion.", new Exception(ex.Message))
                {
                    Source = $"MonitorIntegracaoFusion.{TipoIntegracao.ObterEventosRoteirizador}"
                }, ex);
            }

            var descricao = !integracaoComErro ? "SUCESSO!" : $"ERRO! Verifique a tabela ControleRoteirizadorPedido e/ou ElmahError";

            LogInfo($"Obtenção e gravação de cargas roteirizadas na API Fusion concluído com {descricao}");

            OnFinalizar.Invoke();
        }

        /// <summary>
        /// Maps the event, derives its load number and writes it to MU with the current logger. An
        /// MU error is thrown, and the general catch rethrows it with the event's code, description
        /// and order-shipment in the message.
        /// </summary>
        private void GravarEvento(MonitorIntegracaoFusion.Infrastructure.Fusion.DTO.BuscarDados.EventoFusionDto evento)
        {
            try
            {
                LogInfo("Json evento Fusion: " + JsonConvert.SerializeObject(evento));
                LogInfo("Mapeando evento para gravação.");
                var eventoRoteirizador = _mapper.Map<EventoRoteirizadorDto>(evento);
                LogInfo("Mapeando evento para gravação concluído com sucesso.");

                // Load number rules: "123" gives 123; "123,456" names more than one load and gives
                // 0. An empty field, or one containing "ERRO" in any letter case, also gives 0,
                // and the event is stored without being processed.
                if (!string.IsNullOrWhiteSpace(evento.NumeroCargaErp) && !evento.NumeroCargaErp.ToUpper().Contains("ERRO"))
                {
                    LogInfo("Verificando evento com mais de uma carga vinculada.");
                    LogInfo("Numero carga JSON: [" + evento.NumeroCargaErp + "]");
                    var arrayNumeroCarga = evento.NumeroCargaErp.Split(",");

                    LogInfo($"Numero de cargas: [{arrayNumeroCarga.Length}]");

                    // A single non-numeric value makes Convert.ToInt32 throw, and the general
                    // catch below reports it.
                    eventoRoteirizador.NumeroCarga = arrayNumeroCarga.Length > 1 ? 0 : Convert.ToInt32(arrayNumeroCarga[0]);
                    LogInfo($"NumeroCarga Ajustado: [{eventoRoteirizador.NumeroCarga}]");
                }
                else
                {
                    LogInfo("Evento com com erro na numeração de carga. Será registrado mas não processado.");
                    eventoRoteirizador.NumeroCarga = 0;
                }

                // Erro is false on this path; only the mapping-failure path below writes true.
                eventoRoteirizador.Erro = false;
                LogInfo($"Gravando evento {evento.CodigoEvento}-{evento.DescricaoEvento} do pedido-remessa[{evento.PedidoRemessa}] API MU.");
                var resposta = _muRepository.GravarEventoRoteirizador(eventoRoteirizador, GetLog());
                LogInfo("Evento gravado com " + (resposta.HasError ? "ERRO.: " + resposta.Error.UserMessage : "SUCESSO."));
                if (resposta.HasError)
                    throw new Exception(resposta.Error.UserMessage);
            }
            catch (AutoMapper.AutoMapperMappingException ex)
            {
                LogError("Erro ao montar objeto para gravação do evento. Verificar o Json enviado pelo Fusion: {}", ex);
                var errored = new EventoRoteirizadorDto
                {
                    IdInternoEventoRoteirizador = Convert.ToInt32(evento.IdEvento),
                    Erro = true
                };
                var resp = _muRepository.GravarEventoRoteirizador(errored);
                if (resp.HasError)
                    throw new Exception(resp.Error.UserMessage);
            }
            catch (Exception ex)
            {
                var message = $"Erro ao gravar evento {evento.CodigoEvento}-{evento.DescricaoEvento} do pedido-remessa[{evento.PedidoRemessa}] da API Fusion: {ex.Message}";
                LogError(message, ex);
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Reads from MU the last event id already stored; an MU error becomes an exception
        /// carrying the MU message. A stored id of 0 is replaced by 1 before it is used as the
        /// Fusion starting id, so an empty history starts at 1.
        /// </summary>
        private MonitorIntegracaoFusion.Infrastructure.MU.Contracts.ResponseMuDto<int> ObterIdUltimoEvento()
        {
            var nUltimoId = _muRepository.ObterIdUltimoEventoRoteirizador(); // Serviço da MU que obtém o ultimo id processado no roteirizador

            if (nUltimoId.HasError)
                throw new Exception("Erro ao obter Id do ultimo evento na API MU: " + nUltimoId.Error.UserMessage);
            if (nUltimoId.Data == 0)
                nUltimoId.Data = 1;

            return nUltimoId;
        }
    }
}
