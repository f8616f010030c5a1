/*
 * Turns routing events into updates on the MU API, with Fusion consulted only for returned items.
 * It pages through a romaneio's note records, picks one note by order and remessa, writes
 * integration and shipment history, confirms delivery, records SAM occurrences and saves the
 * delivery-stub photo to a directory. Nearly every public method follows the same pattern: log,
 * build a DTO, make one call through _muRepository, and on HasError throw an Exception carrying
 * the API's UserMessage, then log success. The configuration values are read once into static
 * fields when the type is first used, so changing them requires a restart.
 */
using System;
using AutoMapper;
using MonitorIntegracaoFusion.Infrastructure.Fusion;
using Serilog;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using MonitorIntegracaoFusion.Business.Interfaces;
using MonitorIntegracaoFusion.Enums;
using MonitorIntegracaoFusion.Infrastructure.MU;
using MonitorIntegracaoFusion.Infrastructure.MU.DTO;
using MonitorIntegracaoFusion.Infrastructure.MU.Contracts;
using MonitorIntegracaoFusion.Infrastructure.Fusion.DTO.BuscarDados;
using System.IO;
using System.Net;

namespace MonitorIntegracaoFusion.Business.Services
{
    /// <summary>
    /// Stateless apart from the repositories and logger handed to the base class, so each public
    /// method can be called on its own; none of them keeps results between calls.
    /// </summary>
    public sealed class OperacoesDeEventosService : BaseService, IOperacoesDeEventosService
    {
        private static readonly string _nomeUsuarioMU = ConfigurationManager.AppSettings["loginApiMU"];
        /// <summary>
        /// SAM integration is on when the setting is missing or equals "true" after lowercasing and
        /// trimming trailing spaces. For example, "True " gives true, "false" gives false, and "
        /// true" with a leading space gives false, because only the end is trimmed.
        /// </summary>
        private static readonly bool _integrarSAM = ConfigurationManager.AppSettings["integrarSAM"] == null || ConfigurationManager.AppSettings["integrarSAM"]?.ToLower()?.TrimEnd() == "true";
        /// <summary>
        /// Kept as raw strings; they are converted to int only inside GravarSAM, so a bad value is
        /// reported there rather than at startup.
        /// </summary>
        private static readonly string _oidUsuarioCriadoPorSAM = ConfigurationManager.AppSettings["oidUsuarioCriadoPorSAM"];
        private static readonly string _oidGeracaoOcorrenciaSAM = ConfigurationManager.AppSettings["oidGeracaoOcorrenciaSAM"];
        private static readonly string _oidTipoOcorrenciaSAM = ConfigurationManager.AppSettings["oidTipoOcorrenciaSAM"];

        public OperacoesDeEventosService(IMapper mapper, IFusionRepository fusionRepository, IMURepository muRepository) : base(mapper, fusionRepository, muRepository) { }

        /// <summary>
        /// Collects every note record of a romaneio by asking the MU API for page after page with
        /// the same filter object. Page 1 must succeed and contain entities, otherwise the method
        /// throws. Later pages are appended until the API marks a page as the last one. For
        /// example, 25 notes with tamanhoPagina 10 take three calls (pages 1, 2, 3) and return 25
        /// entries.
        /// </summary>
        public List<ControleRoteirizadorNotaFiscalDadosNFDto> ObterControleRoteirizadorTodasNotasRomaneio(int idRomaneioRoteirizador, int tamanhoPagina = 10)
        {
            var output = new List<ControleRoteirizadorNotaFiscalDadosNFDto>();
            var numeroPagina = 1;

            var filtros = new FiltrosControleRoteirizadorPorNotaDto
            {
                IDRomaneioRoteirizador = idRomaneioRoteirizador,
                TamanhoPagina = tamanhoPagina,
                NumeroPagina = numeroPagina
            };

            var responseMu = _muRepository.ObterControleRoteirizadorPorNota(filtros);
            if (responseMu.HasError)            
                throw new Exception($"Erro ao obter notas do romaneio {idRomaneioRoteirizador}: {responseMu.Error.UserMessage}.");

            if (responseMu.Data == null || !responseMu.Data.HasEntities)
                throw new Exception($"Não foram encontradas notas para o romaneio {idRomaneioRoteirizador}.");

            output.AddRange(responseMu.Data.Entities.ToList());

            // The loop ends only on the API's IsLastPage flag, not on an empty page. It reuses
            // filtros and advances NumeroPagina in place, so each call sees the next page number.
            while (!responseMu.Data.IsLastPage)
            {
                filtros.NumeroPagina += 1;
                responseMu = _muRepository.ObterControleRoteirizadorPorNota(filtros);
                if (responseMu.HasError)
                    throw new Exception($"Erro ao obter notas do romaneio {idRomaneioRoteirizador}: {responseMu.Error.UserMessage}.");

                output.AddRange(responseMu.Data.Entities.ToList());
            }

            return output;
        }

        /// <summary>
        /// Picks, from an already loaded list, the note whose order number and remessa both match.
        /// If several match, the first in list order wins. If none match, it throws instead of
        /// returning null, so callers never get a missing note.
        /// </summary>
        public ControleRoteirizadorNotaFiscalDadosNFDto ObterNumeroOrdemNotaFiscalEvento(List<ControleRoteirizadorNotaFiscalDadosNFDto> listaNotas, int numeroPedido, int numeroRemessa)
        {
            var notas = listaNotas.Where(x => x.NumeroPedido == numeroPedido && x.RemessaPedido == numeroRemessa);

            if (notas == null || notas.Count() == 0)
                throw new Exception($"Não foi encontrado nota para o pedido {numeroPedido}, remessa {numeroRemessa}.");

            return notas.First();

        }

        /// <summary>
        /// Updates the event on every note of the romaneio in one call: the DTO carries
        /// IDRomaneioRoteirizador and no NumeroOrdem, unlike GerarHistoricoIntegracaoParaNota.
        /// </summary>
        public void AtualizarHistoricoIntegracaoTodasNotas(EventoRoteirizadorDto evento)
        {
            LogInfo($"Atualizando histórico integração para as notas do romaneio {evento.IdRomaneio}.");

            var controleRoteirizadorNotaFiscalAtualizarEventoDto = new ControleRoteirizadorNotaFiscalAtualizarEventoDto
            {
                IDRomaneioRoteirizador = evento.IdRomaneio,
                CodigoEventoRoteirizador = evento.CodigoEvento,
                DescricaoEventoRoteirizador = evento.DescricaoEvento + (evento.CodigoEvento == 20 || evento.CodigoEvento == 21 ? "-" + evento.LinkFotoCanhotoNF : string.Empty)
            };
            var responseMu = _muRepository.AtualizarEventoControleRoteirizadorNotaFiscal(controleRoteirizadorNotaFiscalAtualizarEventoDto);
            if (responseMu.HasError)
                throw new Exception($"Erro ao atualizar evento para as notas do romaneio {evento.IdRomaneio}: " + responseMu.Error.UserMessage + ".");

            LogInfo($"Histórico integração para as notas do romaneio {evento.IdRomaneio} atualizado com sucesso.");
        }

        /// <summary>
        /// Marks a single note as ProcessadoComErro, with an observation naming the return-reason
        /// code that was not found in the ERP, so the failure is recorded on the note itself.
        /// </summary>
        public void AtualizarHistoricoNotaDadoAdicionalNaoEncontrado(int numeroOrdem, int oidNaoEncontrado)
        {
            LogInfo("Gravando historico na ControleRoteirizadorNotaFiscal para a nota" +
                $" [NumeroOrdem: {numeroOrdem}] do OidItem [{oidNaoEncontrado}] do Dado Adicional não encontrado.");

            var controleRoteirizadorNotaFiscalAtualizarRegistroDto = new ControleRoteirizadorNotaFiscalAtualizarStatusPorNotaDto
            {
                NumeroOrdem = numeroOrdem,
                OidStatus = (int)SituacaoIntegracaoSistema.ProcessadoComErro,
                Observacao = $"Não foi encontrado o código motivo de devolução [{oidNaoEncontrado}] no ERP."
            };            

            var responseMu = _muRepository.AtualizarStatusPorNotaControleRoteirizadorNotaFiscal(controleRoteirizadorNotaFiscalAtualizarRegistroDto);
            if (responseMu.HasError)
                throw new Exception("Erro ao atualizar status na ControleRoteirizadorNotaFiscal para a nota" +
                    $" [NumeroOrdem: {numeroOrdem}] do OidItem [{oidNaoEncontrado}] do Dado Adicional não encontrado: " +
                    responseMu.Error.UserMessage + ".");

            LogInfo("Historico na ControleRoteirizadorNotaFiscal para a nota" +
                $" [NumeroOrdem: {numeroOrdem}] do OidItem [{oidNaoEncontrado}] do Dado Adicional não encontrado gravado com sucesso.");
        }


        /// <summary>
        /// The per-note version of the romaneio-wide history update. It also sends the internal
        /// event id, so the history points to the exact event.
        /// </summary>
        public void GerarHistoricoIntegracaoParaNota(int numeroOrdem, EventoRoteirizadorDto evento)
        {
            LogInfo($"Atualizando histórico integração para a nota (NumeroOrdem): {numeroOrdem}.");

            var controleRoteirizadorNotaFiscalAtualizarEventoDto = new ControleRoteirizadorNotaFiscalAtualizarEventoDto
            {
                NumeroOrdem = numeroOrdem,
                CodigoEventoRoteirizador = evento.CodigoEvento,
                IdEventoRoteirizador = evento.IdInternoEventoRoteirizador,
                DescricaoEventoRoteirizador = evento.DescricaoEvento + (evento.CodigoEvento == 20 || evento.CodigoEvento == 21 ? "-" + evento.LinkFotoCanhotoNF : string.Empty)
            };
            var responseMu = _muRepository.AtualizarEventoControleRoteirizadorNotaFiscal(controleRoteirizadorNotaFiscalAtualizarEventoDto);
            if (responseMu.HasError)
                throw new Exception($"Erro ao gerar histórico do evento para a nota (NumeroOrdem): {numeroOrdem}: " + responseMu.Error.UserMessage + ".");

            LogInfo($"Histórico integração para a nota (NumeroOrdem): {numeroOrdem} atualziado com sucesso.");
        }

        /// <summary>
        /// Adds a delivery-history entry stamped with the configured MU login name and the event's
        /// own date, not the current time. The text is "code - description".
        /// </summary>
        public void GerarHistoricoExpedicaoParaNota(int numeroOrdem, EventoRoteirizadorDto evento)
        {
            LogInfo($"Adicionando histórico expedição para nota {numeroOrdem} - {evento.CodigoEvento} - {evento.DescricaoEvento}.");

            var historicoControleEntregaDto = new HistoricoControleEntregaDto
            {
                NumeroOrdem = numeroOrdem,
                NomeUsuario = _nomeUsuarioMU,
                DataHistorico = evento.DataEvento,
                Historico = $"{evento.CodigoEvento} - {evento.DescricaoEvento}"
            };
            var responseMu = _muRepository.GravarHistoricoControleEntrega(historicoControleEntregaDto);
            if (responseMu.HasError)
                throw new Exception($"Erro ao gerar histórico expedição para a nota (NumeroOrdem): {numeroOrdem}: " + responseMu.Error.UserMessage + ".");

            LogInfo($"Histórico expedição adicionado para nota {numeroOrdem}.");
        }

        /// <summary>
        /// Confirms delivery with the event date as the delivery date. One specific API error
        /// message is treated differently: the event is taken off the queue instead of being
        /// retried, and the method still throws afterward, so the caller always sees the failure.
        /// </summary>
        public void ConfirmarEntregaExpedicao(int numeroOrdem, string codigoTransportadora, EventoRoteirizadorDto evento)
        {
            LogInfo($"Confirmando entrega expedição da nota (NumeroOrdem): {numeroOrdem} - {evento.CodigoEvento} - {evento.DescricaoEvento}.");

            var confirmarEntregaExpedicaoDto = new ConfirmarEntregaExpedicaoDto
            {
                NumeroOrdem = numeroOrdem,
                CodigoTransportadora = codigoTransportadora,
                DataEntrega = evento.DataEvento,
                Texto = $"{evento.CodigoEvento} - {evento.DescricaoEvento}"
            };
            var responseMu = _muRepository.ConfirmarEntregaExpedicao(confirmarEntregaExpedicaoDto);
            if (responseMu.HasError)
            {
                // Matches on a substring of the API's user message, so this branch works only
                // while the API keeps that exact wording.
                if (responseMu.Error.UserMessage.Contains("Expedição não está no tipo esperado"))
                {
                    var msg = $"Não foi encontrado registro na expedicao para numord informado [{numeroOrdem}] ou Expedição não está no tipo esperado. O evento 'ConfirmarEntregaExpedicao' para nota (NumeroOrdem): {numeroOrdem} será removido da fila de processamento.";
                    // Both flags are set on the evento object before
                    // RemoverEventoFilaDeProcessamento runs, because that method sends this same
                    // object to GravarEventoRoteirizador.
                    evento.ConfirmarEntregaExpedicao = 1; // Remover evento da fila.
                    evento.AdicionarControleRoteirizadorNotaFiscal = 1; // Remover dependência AdicionarControleRoteirizadorNotaFiscal da fila.
                    RemoverEventoFilaDeProcessamento(numeroOrdem, evento, msg);
                    throw new Exception($"Erro ao confirma entrega expedição para a nota (NumeroOrdem): {numeroOrdem}: {msg}.");
                }
                throw new Exception($"Erro ao confirma entrega expedição para a nota (NumeroOrdem): {numeroOrdem}: {responseMu.Error.UserMessage}.");
            }

            LogInfo($"Entrega expedição da nota (NumeroOrdem): {numeroOrdem} - {evento.CodigoEvento} - {evento.DescricaoEvento}. confirmada com sucesso.");
        }

        /// <summary>
        /// Runs two MU calls in a fixed order: it first records the reason on the note's event
        /// history, then saves the event with its updated flags. If the first call fails, the event
        /// is not saved, so it stays queued.
        /// </summary>
        private void RemoverEventoFilaDeProcessamento(int numeroOrdem, EventoRoteirizadorDto evento, string msg)
        {
            LogInfo($"RemoverEventoFilaDeProcessamento");
            LogInfo($"Atualizando histórico integração para a nota (NumeroOrdem): {numeroOrdem}.");

            var controleRoteirizadorNotaFiscalAtualizarEventoDto = new ControleRoteirizadorNotaFiscalAtualizarEventoDto
            {
                NumeroOrdem = numeroOrdem,
                CodigoEventoRoteirizador = evento.CodigoEvento,
                IdEventoRoteirizador = evento.IdInternoEventoRoteirizador,
                DescricaoEventoRoteirizador = evento.DescricaoEvento + ": " + msg
            };
            var responseMu = _muRepository.AtualizarEventoControleRoteirizadorNotaFiscal(controleRoteirizadorNotaFiscalAtualizarEventoDto);
            if (responseMu.HasError)
                throw new Exception($"Erro ao gerar histórico do evento para a nota (NumeroOrdem): {numeroOrdem}: " + responseMu.Error.UserMessage + ".");

            LogInfo($"Histórico integração para a nota (NumeroOrdem): {numeroOrdem} atualizado com sucesso.");

            LogInfo($"Removendo evento [{evento.CodigoEvento}-{evento.DescricaoEvento}] do pedido-remessa [{evento.NumeroPedido}-{evento.Remessa}] da fila de processamento.");

            // Sends the whole evento, including the flags set by the caller, along with the
            // current logger obtained from the base class.
            var responseRemoverFila = _muRepository.GravarEventoRoteirizador(evento, GetLog());
            if (responseRemoverFila.HasError)
                throw new Exception($"Erro ao remover evento [{evento.CodigoEvento}-{evento.DescricaoEvento}] do pedido-remessa [{evento.NumeroPedido}-{evento.Remessa}] da fila de processamento: {responseRemoverFila.Error.UserMessage}.");

            LogInfo($"Evento [{evento.CodigoEvento}-{evento.DescricaoEvento}] do pedido-remessa [{evento.NumeroPedido}-{evento.Remessa}] removido da fila de processamento com sucesso.");
        }

        /// <summary>
        /// Creates a SAM occurrence for a note from the event and the note's data. When integration
        /// is off, it returns before any validation, so even a null note is accepted in that case.
        /// </summary>
        public void GravarSAM(ControleRoteirizadorNotaFiscalDadosNFDto controleRoteirizadorNota, EventoRoteirizadorDto evento)
        {
            if (!_integrarSAM)
                return;

            if (controleRoteirizadorNota == null)
                throw new Exception("Erro ao gerar ocorrência SAM: Nota não informada (objeto nulo).");

            LogInfo($"Gravando ocorrência SAM para a nota: {controleRoteirizadorNota.NumeroNota}.");

            // Convert.ToInt32 turns a missing (null) setting into 0 and throws on non-numeric
            // text. That exception is wrapped so the message shows all three raw values.
            int oidUsuarioResponsavelSAM, oidGeracaoOcorrenciaSAM, oidTipoOcorrenciaSAM;
            try
            {
                oidUsuarioResponsavelSAM = Convert.ToInt32(_oidUsuarioCriadoPorSAM);
                oidGeracaoOcorrenciaSAM = Convert.ToInt32(_oidGeracaoOcorrenciaSAM);
                oidTipoOcorrenciaSAM = Convert.ToInt32(_oidTipoOcorrenciaSAM);
            }
            catch (Exception ex)
            {
                throw new Exception($"Erro ao processar parâmetros oidUsuarioCriadoPorSAM [{_oidUsuarioCriadoPorSAM}] e/ou " +
                    $"oidGeracaoOcorrenciaSAM [{_oidGeracaoOcorrenciaSAM}] e/ou oidTipoOcorrenciaSAM [{_oidTipoOcorrenciaSAM}]: {ex.Message}");
            }

            var samDto = new SamDto
            {
                Descricao = $"{evento.CodigoEvento}-{evento.DescricaoEvento}",
                OidUsuarioResponsavel = oidUsuarioResponsavelSAM,
                OidCliente = evento.OidCliente,
                Observacao = evento.ObservacaoMotorista,
                OidMotivo = evento.CodigoMotivoDevolucao,
                OidUsuarioCriadoPor = oidUsuarioResponsavelSAM,
                CodigoFilial = controleRoteirizadorNota.CodigoFilial,
                NumeroNota = controleRoteirizadorNota.NumeroNota.Trim(),
                SerieNota = controleRoteirizadorNota.SerieNota.Trim(),
                DataOcorrencia = evento.DataEvento,
                NumeroCarga = evento.NumeroCarga,
                NomeMotorista = controleRoteirizadorNota.NomeMotorista.Trim(),
                OidTipoOcorrencia = oidTipoOcorrenciaSAM,
                OidGeracaoOcorrencia = oidGeracaoOcorrenciaSAM,
                ProdutosSam = new List<ProdutoSamDto>()
            };

            // For any code other than 10, every item on the note is listed without a quantity.
            // Only code 10 asks Fusion for the returned items and their quantities.
            if (evento.CodigoEvento != 10) //entrega totalmente devolvida
            {
                foreach (var item in controleRoteirizadorNota.Itens)
                {
                    var itemSam = new ProdutoSamDto
                    {
                        CodigoProduto = item.CodigoProduto,
                        ItemPedido = item.ItemPedido,
                    };
                    samDto.ProdutosSam.Add(itemSam);
                }
            }
            else
            {
                //Obter itens devolvidos fusion
                samDto.ProdutosSam = ObterItensDevolvidosFusion(evento.IdInternoEventoRoteirizador, controleRoteirizadorNota);
            }

            // The DTO is sent only after the product list is complete, so a failure while looking
            // up returned items means nothing is written to SAM.
            var responseMu = _muRepository.GravarSAM(samDto);
            if (responseMu.HasError)
                throw new Exception("Erro ao gerar ocorrência SAM para a nota: " + controleRoteirizadorNota.NumeroNota + ": " + responseMu.Error.UserMessage + ".");

            LogInfo("Ocorrência SAM para a nota: " + controleRoteirizadorNota.NumeroNota + " gravada com sucesso.");
        }

        /// <summary>
        /// Builds the SAM product list from the returned items that Fusion recorded for the event.
        /// It uses only the first entry of the list Fusion returns, and throws when that entry or
        /// its items are missing or empty.
        /// </summary>
        private List<ProdutoSamDto> ObterItensDevolvidosFusion(int idInternoEventoRoteirizador, 
            ControleRoteirizadorNotaFiscalDadosNFDto controleRoteirizadorNota)
        {
            LogInfo($"Obtendo itens devolvidos do evento id [{idInternoEventoRoteirizador}].");

            var eventosItensDevolvidos = _fusionRepository.ObterEventosItensDevolvidos(idInternoEventoRoteirizador);
            if (eventosItensDevolvidos == null || eventosItensDevolvidos.Count == 0 
                || eventosItensDevolvidos.First() == null 
                || eventosItensDevolvidos.First().ItensDevolvidos == null 
                || eventosItensDevolvidos.First().ItensDevolvidos.Count == 0)
                throw new Exception($"Não foram encontrados itens devolvidos para o evento id [{idInternoEventoRoteirizador}].");

            LogInfo($"Itens devolvidos do evento id [{idInternoEventoRoteirizador}] obtidos com sucesso.");

            var itensDevolvidosSam = new List<ProdutoSamDto>();
            foreach (var item in eventosItensDevolvidos.First().ItensDevolvidos)
            {
                // Each returned item is matched to a note item by ERP product code, and the first
                // match's ItemPedido is used. For example, a product appearing as items 3 and 5
                // gives 3. When nothing matches, FirstOrDefault yields 0, which the next check
                // treats as not found.
                var itemPedido = controleRoteirizadorNota.Itens
                    .Where(x => x.CodigoProduto == item.CodigoProdutoErp)
                    .Select(x => x.ItemPedido).FirstOrDefault();
                if (itemPedido == 0)
                    throw new Exception("Não foi encontrado itemPedido para o código produto [" + item.CodigoProdutoErp + "].");

                // Unlike the items built in GravarSAM, these entries carry the returned quantity.
                var itemDevolvidoSam = new ProdutoSamDto
                {
                    CodigoProduto = item.CodigoProdutoErp,
                    ItemPedido = itemPedido,
                    Quantidade = item.QuantidadeDevolvida
                };
                itensDevolvidosSam.Add(itemDevolvidoSam);
            }
            return itensDevolvidosSam;
        }

        /// <summary>
        /// Saves the stub photo to a local file named after the note and returns the saved path as
        /// the new stub link. The target directory comes from the MU parameter for the branch, or
        /// from the app config as a fallback, and must already exist.
        /// </summary>
        public AtualizarCanhotoNotaFiscalDto GravarImagemCanhoto(ControleRoteirizadorNotaFiscalDadosNFDto nota, EventoRoteirizadorDto evento)
        {
            LogInfo($"Atualizando imagem do canhoto nota fiscal para nota {nota.NumeroNota} | numero ordem {nota.NumeroOrdem}.");

            string caminho = ObterCaminhoGravacaoImagem(nota.OidFilial)?.Trim();
            try
            {
                LogInfo("Validando existência do caminho de gravação: [" + caminho + "].");
                if (!Directory.Exists(caminho))
                {
                    var msgCaminhoInexistente = "Caminho de gravação: [" + caminho + "] inexistente ou inválido.";
                    LogError(msgCaminhoInexistente);
                    throw new Exception(msgCaminhoInexistente);
                }
            }
            catch (Exception ex)
            {
                var msgErr = "Erro ao validar aminho de gravação: [" + caminho + "]: [" + ex.Message + "]";
                LogError(msgErr);
                throw new Exception(msgErr);
            }


            // Reached only when Directory.Exists returned true, so caminho is non-empty here and
            // indexing its last character is valid. A trailing backslash is added when absent.
            if (!caminho[caminho.Length - 1].Equals('\\'))
                caminho = caminho + "\\";

            // For example, filial "01 ", note "123 " and series "1" give "01-123-1.jpg". A later
            // photo for the same note reuses the name, and WriteAllBytes overwrites the existing
            // file.
            var nomeArquivo = nota.CodigoFilial.Trim() + "-" + nota.NumeroNota.Trim() + "-" + nota.SerieNota.Trim() + ".jpg";
            var caminhoFinal = caminho + nomeArquivo;

            LogInfo("Caminho final de gravação com nome do arquivo: [" + caminhoFinal + "].");

            try
            {
                var linkFoto = evento.LinkFotoCanhotoNF?.TrimEnd();
                // Only absolute http or https links are accepted. Relative links, file paths and
                // other schemes are rejected before any download starts.
                if (!Uri.TryCreate(linkFoto, UriKind.Absolute, out Uri uriFoto)
                    || (uriFoto.Scheme != Uri.UriSchemeHttp && uriFoto.Scheme != Uri.UriSchemeHttps))
                    throw new Exception("Link da foto do canhoto inválido: [" + linkFoto + "].");

                using (WebClient webClient = new WebClient())
                {
                    // The whole image is downloaded into memory first, so no file is created when
                    // the download fails.
                    byte[] bytes = webClient.DownloadData(uriFoto);
                    File.WriteAllBytes(caminhoFinal, bytes);
                }
            }
            catch (Exception ex)
            {
                LogError($"Erro ao gravar a imagem - {ex}");
                LogError("evento.LinkFotoCanhotoNF - [" + evento.LinkFotoCanhotoNF + "]");
                LogError("caminhoFinal - [" + caminhoFinal + "]");
                // A bare throw rethrows the original exception with its stack intact, after the
                // link and target path have been logged.
                throw;
            }
            
            LogInfo($"Imagem do canhoto nota fiscal para nota {nota.NumeroNota?.Trim()} | numero ordem {nota.NumeroOrdem} gravada com sucesso.: {caminhoFinal}");

            return new AtualizarCanhotoNotaFiscalDto
            {
                NumeroOrdem = nota.NumeroOrdem,
                LinkImagemCanhoto = caminhoFinal
            };
        }

        /// <summary>
        /// Returns the branch's storage directory from the MU parameter. On an API error, or when
        /// the value is null or empty, it falls back to the caminhoImagemCanhoto app setting. The
        /// fallback value is not checked here; GravarImagemCanhoto checks that the directory
        /// exists.
        /// </summary>
        private string ObterCaminhoGravacaoImagem(int oidFilial)
        {
            LogInfo($"Obtendo parâmetro de Diretório de Gravação do arquivo na API MU para filial Oid: {oidFilial}");
            var responseMu = _muRepository.ObterParametro(ParametroDiretorio, oidFilial, GetLog());
            if (responseMu.HasError || String.IsNullOrEmpty(responseMu.Data))
            {
                // Error? is needed because this branch also runs without an API error when the
                // data is only empty, and in that case Error may be null.
                LogInfo("Erro ao obter parâmentro na API MU: " + responseMu.Error?.UserMessage);
                var diretorio = System.Configuration.ConfigurationManager.AppSettings["caminhoImagemCanhoto"];
                LogInfo("Será utilizado o parâmetro do arquivo de configuração do Monitor Fusion: " + diretorio);
                return diretorio;
            }
            else
            {
                return responseMu.Data;
            }
        }

        private const string ParametroDiretorio = "DIRETORIO_ARMAZENA_IMAGEM_CANHOTO_NF";

        /// <summary>
        /// Passes the given logger to the base class's SetLogger.
        /// </summary>
        public void DefinirLog(Serilog.Core.Logger log)
        {
            SetLogger(log);
        }
    }
}
