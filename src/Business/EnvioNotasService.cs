/*
 * Sends invoices that were routed and authorised by SEFAZ to the Fusion API and records the
 * outcome for each invoice item. EnviarNotas recreates the daily log, hands it to the
 * order-sending and routing-control services, and pages through the MU repository until it gets an
 * empty or last page. For each invoice, ProcessarNotas loads the order's routing-control row,
 * rebuilds the order from the JSON stored there, fills in invoice data and recomputes totals from
 * invoiced quantities, sends it through IEnvioPedidoBaseService and writes one control record per
 * invoice item. Errors are caught per invoice so one failure does not stop the rest; they
 * accumulate in a flag that selects the final log message before OnFinalizar is raised.
 */
using AutoMapper;
using GalraRo.MonitorIntegracaoFusion.Domain.Fusion;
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
using Serilog.Core;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Runtime.InteropServices;

namespace MonitorIntegracaoFusion.Business
{
    public class EnvioNotasService : BaseService, IEnvioNotasService
    {
        /// <summary>
        /// Replaced on every run by ConfigurarLog; the previous instance is disposed first.
        /// </summary>
        private Logger _log;
        private readonly IEnvioPedidoBaseService _envioPedido;
        private readonly IControleRoteirizacaoBaseService _controleRoteirizacao;

        /// <summary>
        /// Raised at the end of every EnviarNotas run, whether it succeeded or not.
        /// </summary>
        public event Action OnFinalizar;

        public EnvioNotasService(IMapper mapper, IFusionRepository fusionRepository, IMURepository muRepository, IEnvioPedidoBaseService envioPedido, IControleRoteirizacaoBaseService controleRoteirizacao) : base(mapper, fusionRepository, muRepository)
        {
            _envioPedido = envioPedido;
            _controleRoteirizacao = controleRoteirizacao;
        }

        private void ConfigurarLog()
        {
            // Slashes are replaced by underscores so the date can be used as a file name.
            var dataAtual = DateTime.Now.ToString("dd/MM/yyyy").Replace("/", "_");

            // Disposing the previous logger releases its file before a new one is opened for the
            // current date.
            _log?.Dispose();
            // The file goes under logsPath/EnviarNotasFiscais/, is capped at 1 GiB, opened shared,
            // and at most 31 files are retained.
            _log = new LoggerConfiguration()
                .WriteTo.File(ConfigurationManager.AppSettings["logsPath"] + $"/{TipoIntegracao.EnviarNotasFiscais}/{dataAtual}.txt", fileSizeLimitBytes: 1073741824, shared: true, retainedFileCountLimit: 31)
                .CreateLogger();

            // All three services must log through this same instance so one run's messages end up
            // in one file.
            SetLogger(_log);
            _envioPedido.DefinirLog(_log);
            _controleRoteirizacao.DefinirLog(_log);
        }

        public void EnviarNotas()
        {
            ConfigurarLog();

            // Pages are 1-based; quantidadePaginas stays 0 until the first non-empty page reports
            // its page count.
            var numeroPagina = 1;
            var quantidadePaginas = 0;
            var erro = false;

            LogInfo("");
            LogInfo($"Iniciando envio de notas roteirizadas e atualizadas pela SEFAZ para  API Fusion.");
            LogInfo("");

            try
            {
                ResponseMuDto<PageMessageDto<NotaFiscalSaidaIntegracaoDto>> retornoNotas = null;
                // The loop ends on an empty page or on IsLastPage; a repository error throws out
                // of the loop and ends the whole run.
                while (true)
                {
                    LogInfo($"Obtendo notas roteirizadas e atualizadas pela SEFAZ [Página:{numeroPagina}]");

                    retornoNotas = _muRepository.ObterNotasFiscaisRoteirizadasAutorizadasPelaSefaz(numeroPagina, _fusionRepository.ObterOidPlataforma());

                    if (retornoNotas.HasError)
                        throw new Exception(retornoNotas.Error.UserMessage);

                    if (!retornoNotas.HasError && !retornoNotas.Data.HasEntities)
                    {
                        // The "nothing to integrate" message is only written when the very first
                        // page is empty.
                        if (numeroPagina.Equals(1))
                            LogInfo($"Não existem notas a serem integradas.");
                        break;
                    }

                    // The page count is captured once, from the first page, and only used in log
                    // messages.
                    if (quantidadePaginas == 0)
                        quantidadePaginas = retornoNotas.Data.PageCount;

                    LogInfo($"Notas fiscais roteirizadas e autorizadas pela SEFAZ obtidas com sucesso. Processando [Página {numeroPagina} de {quantidadePaginas}].");

                    // ProcessarNotas is placed before || so it still runs when an earlier page
                    // already set erro.
                    erro = ProcessarNotas(retornoNotas) || erro;

                    if (retornoNotas.Data.IsLastPage)
                        break;

                    numeroPagina++;
                }
            }
            catch (Exception ex)
            {
                // Only errors raised outside per-invoice handling reach here, such as a failed
                // page fetch; they go to ELMAH but not to the file log.
                erro = true;
                ElmahErrorWriter.GravarElmahError(new Exception("Erro ao enviar notas fiscais roteirizadas e autorizadas pela SEFAZ para API Fusion.", new Exception(ex.Message)) { Source = $"MonitorIntegracaoFusion.{TipoIntegracao.EnviarNotasFiscais}" }, ex);
            }

            var retornoLog = !erro ? "SUCESSO!" : "ERRO! Verifique a tabela ControleRoteirizadorNotaFiscal e/ou ELMAH_Error";

            LogInfo($"Envio de notas fiscais roteirizadas e autorizadas pela SEFAZ para API Fusion concluído com {retornoLog}");

            // Raised after the summary line, so listeners see a completed log.
            OnFinalizar.Invoke();
        }

        /// <summary>
        /// Returns true when any invoice on the page failed, whether in lookup, sending or writing
        /// control records.
        /// </summary>
        private bool ProcessarNotas(ResponseMuDto<PageMessageDto<NotaFiscalSaidaIntegracaoDto>> notas)
        {
            var erro = false;
            ResponseMuDto<PageMessageDto<ControleRoteirizadorPedidoDto>> controleRoteirizacaoPedidoResultado = null;
            ControleRoteirizadorPedidoDto controlePedido = null;

            foreach (var nota in notas.Data.Entities)
            {
                try
                {
                    LogInfo($"Obtendo pedido referente à nota NumOrd: {nota.NumeroOrdem} | NumNota: {nota.NumeroNotaFiscal}");

                    // Looks up the order's routing-control row by order number and remessa, asking
                    // for page 1 only; only its first entity is used below.
                    controleRoteirizacaoPedidoResultado = _muRepository.ObterPorPedido(1, null, nota.NumeroPedido, nota.Remessa);

                    if (controleRoteirizacaoPedidoResultado.HasError)
                        throw new Exception(controleRoteirizacaoPedidoResultado.Error.UserMessage);

                    // ExternalException marks a control row without a romaneio id, so the
                    // dedicated catch below can record the failure against every item of the
                    // invoice.
                    if (controleRoteirizacaoPedidoResultado.Data.HasEntities && controleRoteirizacaoPedidoResultado.Data.Entities.First().IdRomaneioRoteirizador == 0)
                        throw new ExternalException($"IdRomaneioRoteirizador não está preenchido para o pedido ({nota.NumeroPedido}), remessa ({nota.Remessa}).");

                    // A missing control row raises a plain exception, which is only logged and
                    // sent to ELMAH, with no control record written.
                    if (!controleRoteirizacaoPedidoResultado.HasError && !controleRoteirizacaoPedidoResultado.Data.HasEntities)
                        throw new Exception($"Não foi encontrado controle roteirização pedido para o pedido {nota.NumeroPedido}, remessa: {nota.Remessa}.");

                    controlePedido = controleRoteirizacaoPedidoResultado.Data.Entities.First();

                    LogInfo($"Pedido referente à nota NumOrd: {nota.NumeroOrdem} | NumNota: {nota.NumeroNotaFiscal} obtido com sucesso.");

                    var pedidoFusion = MontarPedidoFusion(controlePedido, nota);

                    var retornoEnvioFusion = _envioPedido.EnviarPedidoFusion(pedidoFusion, false, TipoIntegracao.EnviarNotasFiscais, false);

                    var errosNoEnvio = retornoEnvioFusion.ErrosNoEnvio;

                    // Control records are written even when the send reported errors, carrying the
                    // send's Situacao and return message.
                    var erroGravarControleRoteirizadorItemNota = GravarControleRoteirizacaoItens(nota, controlePedido.IdRomaneioRoteirizador, retornoEnvioFusion);

                    // Once one invoice has failed, later successes on the page do not clear the
                    // flag.
                    if (!erro)
                        erro = errosNoEnvio || erroGravarControleRoteirizadorItemNota;
                }
                catch (ExternalException ex)
                {
                    // The "2-" and "1-" prefixes tell the two catch blocks apart in the log.
                    LogError($"Erro ao enviar nota [2-NumOrd: {nota.NumeroOrdem} | NumNota: {nota.NumeroNotaFiscal}] API MU => Fusion: {ex.Message}", ex);
                    erro = true;

                    // Writes one ProcessadoComErro record per invoice item with empty JSON and
                    // romaneio 0, using the insert path for EnviarNotasFiscais.
                    foreach (var item in nota.Itens)
                        erro = _controleRoteirizacao.GravarControleRoteirizadorRetornoEnvioNotas(nota.NumeroOrdem, string.Empty, ex.Message, SituacaoIntegracaoSistema.ProcessadoComErro, item, 0, TipoIntegracao.EnviarNotasFiscais, nota.NumeroNotaFiscal) || erro;

                    // The ExternalException goes to ELMAH as is, without the wrapping used by the
                    // generic catch.
                    ElmahErrorWriter.GravarElmahError(ex);
                }
                catch (Exception ex)
                {
                    LogError($"Erro ao enviar nota [1-NumOrd: {nota.NumeroOrdem} | NumNota: {nota.NumeroNotaFiscal}] API MU => Fusion: {ex.Message}", ex);
                    erro = true;
                    ElmahErrorWriter.GravarElmahError(new Exception($"Erro ao enviar nota [NumOrd: {nota.NumeroOrdem} | NumNota: {nota.NumeroNotaFiscal}] API MU => Fusion.", new Exception(ex.Message)) { Source = $"MonitorIntegracaoFusion.{TipoIntegracao.EnviarNotasFiscais}" }, ex);
                }
            }

            return erro;
        }

        /// <summary>
        /// JsonEnviadoRoteirizador holds the JSON array originally sent for the order; only its
        /// first element is completed, adjusted and returned.
        /// </summary>
        private PedidoFusionDto MontarPedidoFusion(ControleRoteirizadorPedidoDto pedido, NotaFiscalSaidaIntegracaoDto nota)
        {
            LogInfo($"Montando pedido [{pedido.NumeroPedido}] para envio API Fusion.");

            var pedidoFusion = JsonConvert.DeserializeObject<List<PedidoFusionDto>>(pedido.JsonEnviadoRoteirizador, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

            LogInfo($"Montagem do pedido [{pedido.NumeroPedido}] para envio API Fusion concluída com sucesso.");

            LogInfo($"Completando dados do pedido [{pedido.NumeroPedido}] com dados da nota [NumOrd: {nota.NumeroOrdem} | NumNota: {nota.NumeroNotaFiscal}] para envio API Fusion.");

            // Invoice data is filled in before the quantities are adjusted; both steps change the
            // same deserialized object.
            CompletarDadosPedido(pedidoFusion[0], nota);

            LogInfo($"Complemento de dados do pedido [{pedidoFusion[0].NumeroPedido}] com dados da nota NumOrd: {nota.NumeroOrdem} | NumNota: {nota.NumeroNotaFiscal}] concluído com sucesso.");

            LogInfo($"Ajustando quantidades do pedido [{pedido.NumeroPedido}] com dados da nota [NumOrd: {nota.NumeroOrdem} | NumNota: {nota.NumeroNotaFiscal}] para envio API Fusion.");

            AjusteQuantidadesPedidosProdutosNF(pedidoFusion[0], nota);

            LogInfo($"Ajustando quantidades do pedido [{pedido.NumeroPedido}] com dados da nota [NumOrd: {nota.NumeroOrdem} | NumNota: {nota.NumeroNotaFiscal}] concluído com sucesso.");

            return pedidoFusion[0];
        }

        /// <summary>
        /// Rebuilds cubage, value and weight from invoiced quantities rather than ordered ones.
        /// Example: invoice quantity 3 against an order item with Volume 0.5, PrecoUnitario 10 and
        /// PesoTotal 20 for Quantidade 4 gives cubage 1.5, value 30 and weight 3 × 5 = 15.
        /// </summary>
        private void AjusteQuantidadesPedidosProdutosNF(PedidoFusionDto pedidoFusion, NotaFiscalSaidaIntegracaoDto nota)
        {
            decimal cubagem = 0;
            decimal valor = 0;
            decimal peso = 0;

            foreach (var itemNota in nota.Itens)
            {
                foreach (var itemPedido in pedidoFusion.ItensPedido)
                {
                    // Items are matched by product code, so a product repeated on either side is
                    // counted once per matching pair.
                    if (itemNota.CodigoProduto == itemPedido.CodigoProduto)
                    {
                        // An order item with Volume 0 adds the invoiced quantity itself to the
                        // cubage.
                        if (itemPedido.Volume == 0)
                            cubagem += itemNota.Quantidade;
                        else
                            cubagem += itemNota.Quantidade * itemPedido.Volume;

                        valor += itemNota.Quantidade * itemPedido.PrecoUnitario;
                        peso += itemNota.Quantidade * (itemPedido.PesoTotal / itemPedido.Quantidade);
                    }
                }
            }

            // With no matching products the cubage would be 0, so it is sent as 1 instead.
            pedidoFusion.Cubagem = cubagem == 0 ? 1 : cubagem;
            pedidoFusion.Valor = valor;
            pedidoFusion.Peso = peso;

            // Item-level values are only recomputed for order items whose product appears on the
            // invoice; the rest keep their original SubTotal and Peso.
            var itens = pedidoFusion.ItensPedido?.Where(ip => nota.Itens.Any(i => i.CodigoProduto == ip.CodigoProduto)).ToList();

            if (itens == null) return;

            foreach (var item in itens)
            {
                // Within those items the invoice line is matched by IdItem, not by product code,
                // so a product match with a different IdItem leaves the item unchanged.
                var itemNota = nota.Itens?.Where(i => i.IdItem == item.IdItem).FirstOrDefault();

                if (itemNota != null)
                {
                    item.SubTotal = (itemNota?.Quantidade ?? 0) * item.PrecoUnitario;
                    item.Peso = (itemNota?.Quantidade ?? 0) * (item.PesoTotal / item.Quantidade);
                }
            }
        }

        /// <summary>
        /// PedidoRemessa is split on '-' into order number and remessa, e.g. "1234-2" gives
        /// NumeroPedido 1234 and Remessa 2.
        /// </summary>
        private void CompletarDadosPedido(PedidoFusionDto pedidoFusion, NotaFiscalSaidaIntegracaoDto nota)
        {
            var pedidoRemessa = pedidoFusion.PedidoRemessa.Split('-');

            pedidoFusion.NumeroPedido = Convert.ToInt32(pedidoRemessa[0]);
            pedidoFusion.Remessa = Convert.ToInt32(pedidoRemessa[1]);
            pedidoFusion.NumeroNotaFiscal = nota.NumeroNotaFiscal;
            pedidoFusion.SerieNotaFiscal = nota.SerieNotaFiscal;
            pedidoFusion.ModeloNotaFiscal = nota.ModeloNotaFiscal;
            pedidoFusion.NumeroCarga = nota.NumeroCarga;
            // PodeFormarCarga is always sent as "N" for invoice-based sends.
            pedidoFusion.PodeFormarCarga = "N";
        }

        /// <summary>
        /// Writes one control record per invoice item, all sharing the same sent JSON, return
        /// message and situation; returns true if any write failed.
        /// </summary>
        private bool GravarControleRoteirizacaoItens(NotaFiscalSaidaIntegracaoDto nota, int idRomaneio, EnvioFusionDto retornoEnvioFusion)
        {
            var erro = false;

            foreach (var item in nota.Itens)
                erro = _controleRoteirizacao.GravarControleRoteirizadorRetornoEnvioNotas(nota.NumeroOrdem, retornoEnvioFusion.JsonEnvio, retornoEnvioFusion.MensagemRetorno, retornoEnvioFusion.Situacao, item, idRomaneio, TipoIntegracao.EnviarNotasFiscais, nota.NumeroNotaFiscal) || erro;

            return erro;
        }
    }
}
