/*
 * Reads pages of loads awaiting routing from the MU repository and turns each order in them into
 * an order for the Fusion API. Each order first gets a shipment number (remessa). It is then
 * mapped, its items are merged per product and its totals and transport restriction are filled in.
 * It is sent through the order-sending service, and one routing-control row is recorded per
 * product item. A fresh daily logger is built at the start of every run and handed to the base
 * class and both collaborators, so it must exist before anything else logs. Per-order failures are
 * logged and written to ELMAH while the loop continues, and OnFinalizar is raised once the run's
 * outcome is logged.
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

namespace MonitorIntegracaoFusion.Business
{
    public class PedidosService : BaseService, IPedidosService
    {	
        /// <summary>
        /// Invoked at the end of every EnviarPedidos run, after the success or error summary is
        /// logged, whether or not an exception was caught.
        /// </summary>
        public event Action OnFinalizar;
		/// <summary>
		/// Replaced on each run by ConfigurarLog. The previous instance is disposed first, so only
		/// one logger at a time holds the file.
		/// </summary>
		private Logger _log;
        private readonly IEnvioPedidoBaseService _envioPedido;
        private readonly IControleRoteirizacaoBaseService _controleRoteirizacao;

        public PedidosService(IMapper mapper,
            IFusionRepository fusionRepository,
            IMURepository muRepository,
            IEnvioPedidoBaseService envioPedido,
            IControleRoteirizacaoBaseService controleRoteirizacao) : base(mapper, fusionRepository, muRepository)
        {
            _envioPedido = envioPedido;
            _controleRoteirizacao = controleRoteirizacao;
        }

        private void ConfigurarLog()
        {
            // The slashes produced by the date format are replaced with underscores so they are
            // not read as directory separators in the file path, giving one log file per day.
            var logName = DateTime.Now.ToString("dd/MM/yyyy").Replace("/", "_");

            // Disposing flushes and closes the previous run's file sink before a new one is
            // opened, possibly on a different day's file.
            _log?.Dispose();
            // The file goes under the logsPath setting in a folder named after the integration
            // type, capped at 1073741824 bytes (1 GiB) with up to 31 retained files. shared: true
            // lets other processes write to the same file.
            _log = new LoggerConfiguration()
           .WriteTo.File($"{ConfigurationManager.AppSettings["logsPath"]}/{TipoIntegracao.EnviarPedidos}/{logName}.txt", outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}", fileSizeLimitBytes: 1073741824, retainedFileCountLimit: 31, shared: true)
           .CreateLogger();

            // The base-class helpers and both collaborators share this one logger, so all output
            // of a run lands in the same file. This must happen before the first LogInfo.
            SetLogger(_log);
            _envioPedido.DefinirLog(_log);
            _controleRoteirizacao.DefinirLog(_log);
        }

        public void EnviarPedidos()
        {
            ConfigurarLog();

            // Paging starts at 1. paginacaoTotal is taken from the first non-empty page only and
            // is used just for the progress message.
            int pagina = 1, paginacaoTotal = 0;
            bool AlgumErroDuranteIntegracao = false;
            try
            {
                ResponseMuDto<PageMessageDto<CargasAguardandoRoteirizacaoDto>> cargas = null;
				// The loop ends on an empty page, on a page flagged IsLastPage, or when an
				// exception jumps to the catch below.
				while (true)
				{
                    LogInfo($"Buscando Cargas Aguardando Roteirização [Página:{pagina}]");

                    // The platform identifier is fetched again from the Fusion repository on every
                    // page request.
                    cargas = _muRepository.ObterCargasAguardandoRoteirizacao(pagina, _fusionRepository.ObterOidPlataforma(), GetLog());

                    // An error response is turned into an exception so the catch below ends
                    // paging. Orders on earlier pages have already been sent and recorded.
                    if (cargas.HasError) { throw new Exception(cargas.Error.UserMessage); }
                    // An empty first page means there was nothing to do. An empty later page just
                    // ends the loop without a message.
                    if (!cargas.HasError && !cargas.Data.HasEntities)
                    {
                        if (pagina == 1) { LogInfo("Não existem pedidos a serem integrados."); }
                        break;
                    }

                    if (paginacaoTotal == 0) { paginacaoTotal = cargas.Data.PageCount; }

                    LogInfo("Cargas obtidas com sucesso. Dados obtidos:");
                    LogInfo(JsonConvert.SerializeObject(cargas) ?? "");

                    LogInfo($"Processando [Página {pagina} de {paginacaoTotal}].");
                    // The compound OR keeps the flag true once any page reports a failed order.
                    AlgumErroDuranteIntegracao |= ProcessarPedidos(cargas);

                    if (cargas.Data.IsLastPage) { break; }
                    pagina++;
                }
            }
            catch (Exception e)
            {
                // Only failures outside the per-order handling reach here, such as the page
                // request or logging. The ELMAH entry wraps just the message text, and the
                // original exception is passed alongside it.
                AlgumErroDuranteIntegracao = true;

                string nameMachine = Environment.GetEnvironmentVariable("COMPUTERNAME");
                Exception exceptionWriteElmah = new Exception($"Erro ao integrar pedidos API MU => Fusion. (Estação: {nameMachine}).", new Exception(e.Message)) { Source = "MonitorIntegracaoFusion.EnviarPedidos" };
                ElmahErrorWriter.GravarElmahError(exceptionWriteElmah, e);
            }

            // A single failed order on any page is enough to report the whole run as an error.
            var valorLog = !AlgumErroDuranteIntegracao ? "SUCESSO!" : "ERRO! Verifique a tabela ControleRoteirizadorPedido e/ou ELMAH_Error";
            LogInfo($"Integração de cargas (pedidos) API MU => API Fusion concluída com {valorLog}");
            OnFinalizar();
        }

        /// <summary>
        /// Returns true if any order on this page failed. Each order has its own try/catch, so an
        /// exception in one order does not stop the rest.
        /// </summary>
        private bool ProcessarPedidos(ResponseMuDto<PageMessageDto<CargasAguardandoRoteirizacaoDto>> cargas)
        {
            bool erroAoInserir = false;
            foreach (CargasAguardandoRoteirizacaoDto item in cargas.Data.Entities)
            {
                try
                {
                    //Gerar Remessa
                    LogInfo($"Gerando remessa para o pedido [{item.NumeroPedido}] cargaERP [{item.CargaERP}].");
                    ResponseMuDto<GerarRemessaDto> remessa = _muRepository.GerarNumeroRemessa(_mapper.Map<OrcamentoCargaDto>(item));
                    // When shipment-number generation fails, an error control row is written for
                    // every product item. The order then moves on without contacting Fusion.
                    if (remessa.HasError)
                    {
                        LogError($"Erro ao gerar remessa para o pedido [{item.NumeroPedido}] cargaERP [{item.CargaERP}] " +
                            $"API MU => Fusion: {remessa.Error.UserMessage}");
                        erroAoInserir = true;
                        foreach (var itemPedido in item.ListaProdutos)
                        {
                            GravarControleRoteirizacaoErroGeracaoRemessa(item, remessa, itemPedido);
                        }
                        continue;
                    }

                    // The response is accepted only if it refers to this same order and carries a
                    // positive shipment number. Otherwise the order is marked failed at the else
                    // branch below, and no control rows are written for it.
                    if (remessa.Data.NumeroOrcamento == item.NumeroPedido && remessa.Data.NumeroRemessa > 0)
                    {
                        LogInfo($"Remessa nº [{remessa.Data.NumeroRemessa}] gerada com sucesso para o pedido [{remessa.Data.NumeroOrcamento}] cargaERP [{item.CargaERP}].");

                        // Stored on the load item before it is mapped, because
                        // GravarControleRoteirizacaoItens reads carga.Remessa for every control
                        // row.
                        item.Remessa = remessa.Data.NumeroRemessa;

                        PedidoFusionDto pedidoFusion = MontarPedidoFusion(item);

                        EnvioFusionDto retornoEnvioFusion = _envioPedido.EnviarPedidoFusion(pedidoFusion, true, TipoIntegracao.EnviarPedidos);

                        bool erroEnvioFusion = retornoEnvioFusion.ErrosNoEnvio;
                        // Control rows are written whether or not the send failed; each row
                        // records the sent JSON, the returned message and the situation.
                        bool erroNaGravacao = GravarControleRoteirizacaoItens(item, retornoEnvioFusion);

                        // Once set, the failure flag is never cleared by a later successful order.
                        if (!erroAoInserir)
                        {
                            erroAoInserir = erroEnvioFusion || erroNaGravacao;
                        }

                    }
                    else
                    {
                        LogError($"Erro ao gerar remessa para o pedido [{item.NumeroPedido}] cargaERP [{item.CargaERP}]. " +
                            $"Retorno: [NumeroPedido: {remessa.Data.NumeroOrcamento} | NumeroRemessa: {remessa.Data.NumeroRemessa}].");
                        erroAoInserir = true;
                    }
                }
                catch (Exception e)
                {
                    // Logs, writes an ELMAH entry and continues with the next order. Control rows
                    // written before the exception stay as they are.
                    LogError($"Erro ao integrar pedido [{item.NumeroPedido}] cargaERP [{item.CargaERP}] API MU => Fusion: {e.Message}", e);

                    erroAoInserir = true;

                    string nameMachine = Environment.GetEnvironmentVariable("COMPUTERNAME");
                    Exception exceptionWriteElmah = new Exception($"Erro ao integrar pedido [{item.NumeroPedido}] cargaERP [{item.CargaERP}] API MU => Fusion. (Estação: {nameMachine}).", new Exception(e.Message)) { Source = "MonitorIntegracaoFusion.EnviarPedidos" };
                    ElmahErrorWriter.GravarElmahError(exceptionWriteElmah, e);
                }
            }

            return erroAoInserir;
        }

        /// <summary>
        /// Writes one control row per product item, all with the same send result. The write call
        /// sits on the left of the OR so that it runs for every item; with the operands reversed,
        /// short-circuiting would skip the writes after the first failure.
        /// </summary>
        private bool GravarControleRoteirizacaoItens(CargasAguardandoRoteirizacaoDto carga, EnvioFusionDto retornoEnvioFusion)
        {
            bool erroAoInserir = false;
            foreach (var itemPedido in carga.ListaProdutos)
            {
                erroAoInserir = _controleRoteirizacao.GravarAtualizarControleRoteirizadorPedido(carga.NumeroPedido,
                    carga.Remessa, retornoEnvioFusion.JsonEnvio, retornoEnvioFusion.MensagemRetorno, retornoEnvioFusion.Situacao, itemPedido.IdItem, TipoIntegracao.EnviarPedidos) || erroAoInserir;
            }

            return erroAoInserir;
        }

        /// <summary>
        /// Grouping must run before CompletarDadosPedido, because the order totals are summed from
        /// the merged quantities and subtotals.
        /// </summary>
        private PedidoFusionDto MontarPedidoFusion(CargasAguardandoRoteirizacaoDto item)
        {
            // montagem do pedido
            LogInfo($"Montando pedido [{item.NumeroPedido}] cargaERP [{item.CargaERP}] para envio API Fusion.");
            PedidoFusionDto pedidoFusion = _mapper.Map<PedidoFusionDto>(item);
            LogInfo($"Montagem do pedido [{pedidoFusion.NumeroPedido}] cargaERP [{item.CargaERP}] para envio API Fusion concluída com sucesso.");

            // agrupar itens por produto
            LogInfo($"Verificando e agrupando itens por produto do pedido [{item.NumeroPedido}] da cargaERP [{item.CargaERP}] para envio API Fusion.");
            pedidoFusion.ItensPedido = AgruparItensPorProduto(pedidoFusion.ItensPedido);
            LogInfo($"Verificação e agrupamento de itens por produto do pedido [{pedidoFusion.NumeroPedido}] cargaERP [{item.CargaERP}] para envio API Fusion concluída com sucesso.");

            //Calcular valores e formatar alguns campos
            LogInfo($"Completando dados do pedido [{pedidoFusion.NumeroPedido}] cargaERP [{item.CargaERP}] para envio API Fusion.");
            CompletarDadosPedido(pedidoFusion);
            LogInfo($"Complemento de dados do pedido [{pedidoFusion.NumeroPedido}] cargaERP [{item.CargaERP}] concluído com sucesso.");

            return pedidoFusion;
        }


        /// <summary>
        /// Merges the lines sharing a CodigoProduto into the first line of each group; the other
        /// lines are dropped, and key order follows first appearance. The unit discount becomes a
        /// quantity-weighted average. Example: quantity 2 with discount 1 plus quantity 3 with
        /// discount 2 gives Quantidade 5 and DescontoUnitario 8/5 = 1.6. With PrecoUnitario 10,
        /// subtotals 20 and 30, and freight 4 and 6, the price becomes 10 - 1.6 + 10/5 = 10.4 and
        /// SubTotal becomes 50 - 8 + 10 = 52. Single-line groups get the same adjustment.
        /// </summary>
        private List<ItemPedidoFusionDto> AgruparItensPorProduto(List<ItemPedidoFusionDto> itensPedido)
        {
            List<ItemPedidoFusionDto> novaListaItens = new List<ItemPedidoFusionDto>();

            List<IGrouping<string, ItemPedidoFusionDto>> itensAgrupadosPorProduto = itensPedido.GroupBy(x => x.CodigoProduto).ToList();

            itensAgrupadosPorProduto.ForEach(item =>
            {
                ItemPedidoFusionDto itemPedidoFusionDto = item.First();
                decimal descontoUnitarioTotal = item.Sum(x => x.DescontoUnitario * x.Quantidade);
                itemPedidoFusionDto.Quantidade = item.Sum(x => x.Quantidade);
                itemPedidoFusionDto.SubTotal = item.Sum(x => x.SubTotal);
                // If a group's quantities sum to zero, this decimal division throws, and
                // ProcessarPedidos records that order as failed.
                itemPedidoFusionDto.DescontoUnitario = descontoUnitarioTotal / itemPedidoFusionDto.Quantidade;
                itemPedidoFusionDto.DescontoGeralTotal = item.Sum(x => x.DescontoGeralTotal);
                itemPedidoFusionDto.FreteTotal = item.Sum(x => x.FreteTotal);
                itemPedidoFusionDto.AcrescimoTotal = item.Sum(x => x.AcrescimoTotal);
                itemPedidoFusionDto.OutrasDespesasInclusasTotal = item.Sum(x => x.OutrasDespesasInclusasTotal);
                itemPedidoFusionDto.PrecoUnitario = itemPedidoFusionDto.PrecoUnitario
                                                    - itemPedidoFusionDto.DescontoUnitario
                                                    - (itemPedidoFusionDto.DescontoGeralTotal / itemPedidoFusionDto.Quantidade)
                                                    + (itemPedidoFusionDto.FreteTotal / itemPedidoFusionDto.Quantidade)
                                                    + (itemPedidoFusionDto.AcrescimoTotal / itemPedidoFusionDto.Quantidade)
                                                    + (itemPedidoFusionDto.OutrasDespesasInclusasTotal / itemPedidoFusionDto.Quantidade);

                itemPedidoFusionDto.SubTotal = itemPedidoFusionDto.SubTotal - (itemPedidoFusionDto.DescontoUnitario * itemPedidoFusionDto.Quantidade)
                                                - itemPedidoFusionDto.DescontoGeralTotal
                                                + itemPedidoFusionDto.FreteTotal
                                                + itemPedidoFusionDto.AcrescimoTotal
                                                + itemPedidoFusionDto.OutrasDespesasInclusasTotal;

                novaListaItens.Add(itemPedidoFusionDto);
            });

            return novaListaItens;
        }

        /// <summary>
        /// Records a failed control row for one product item, with shipment number 0 and a
        /// description built from the API call string and the error message. Exceptions are caught
        /// here so the remaining items still get their rows; the order's failure is already flagged
        /// by the caller.
        /// </summary>
        private void GravarControleRoteirizacaoErroGeracaoRemessa(CargasAguardandoRoteirizacaoDto item, ResponseMuDto<GerarRemessaDto> remessa, ProdutoPedidoCargaIntegracaoDto itemPedido)
        {
            try
            {
                string descricaoErro = "[Chamada API: " + remessa.StringChamadaApi + "] | [Erro: " + remessa.Error.UserMessage + "]";

                _controleRoteirizacao.GravarControleRoteirizacaoPedido(item.NumeroPedido,
                                                                        itemPedido.IdItem,
                                                                        0,
                                                                        SituacaoIntegracaoSistema.ProcessadoComErro,
                                                                        descricaoErro,
                                                                        string.Empty);
            }
            catch (Exception e)
            {
                LogError($"Erro ao gravar controle roteirizador pedido para [pedido: {item.NumeroPedido} | item: {itemPedido.IdItem}]" +
                            $" API MU => Fusion: {e.Message}", e);

                Exception exceptionWriteElmah = new Exception($"Erro ao gravar controle roteirizador pedido para [pedido: {item.NumeroPedido} | item: {itemPedido.IdItem}]" +
                            $" API MU => Fusion.", new Exception(e.Message)) { Source = "MonitorIntegracaoFusion.EnviarPedidos" };

                ElmahErrorWriter.GravarElmahError(exceptionWriteElmah, e);
            }
        }

        private void CompletarDadosPedido(PedidoFusionDto pedidoFusion)
        {
            //Calcular valores
            CompletarValores(pedidoFusion);
            //Informações itens
            CompletarInformacaoItens(pedidoFusion);
            //Restrição de transporte
            CompletarRestricaoTransporte(pedidoFusion);
        }

        private static void CompletarRestricaoTransporte(PedidoFusionDto pedidoFusion)
        {
            // The checks run in priority order and the first match wins. For example, a Tpo
            // starting with "9" yields TRANSFERÊNCIA even when a transshipment branch is also set.
            if (!string.IsNullOrWhiteSpace(pedidoFusion.Tpo) && pedidoFusion.Tpo.Substring(0, 1).Equals("9"))
            {
                pedidoFusion.RestricaoTransporte = "TRANSFERÊNCIA";
                return;
            }

            if (!string.IsNullOrWhiteSpace(pedidoFusion.CodigoFilialTransbordo) && !pedidoFusion.CodigoFilialTransbordo.Equals(string.Empty))
            {
                pedidoFusion.RestricaoTransporte = "TRANSBORDO";
                return;
            }

            // ModalidadeEntrega is a string, so it is compared against the enum member's name.
            if (pedidoFusion.ModalidadeEntrega == ModalidadeEntrega.MODALIDADE_ENTREGA_RETIRADA_PONTO_RETIRADA.ToString())
            {
                pedidoFusion.RestricaoTransporte = "DROPBOX";
                return;
            }

            if (pedidoFusion.ModalidadeEntrega == ModalidadeEntrega.MODALIDADE_ENTREGA_RETIRADA_LOJA.ToString())
            {
                pedidoFusion.RestricaoTransporte = "RETIRACD";
                return;
            }

            pedidoFusion.RestricaoTransporte = "NORMAL";
        }

        private static void CompletarInformacaoItens(PedidoFusionDto pedidoFusion)
        {
            // Overwrites each item's issuing and pickup branch codes with the order-level values.
            pedidoFusion.ItensPedido.ForEach(i =>
            {
                i.CodigoFilialEmissaoNF = pedidoFusion.CodigoFilialEmissaoNF;
                i.CodigoFilialRetirada = pedidoFusion.CodigoFilialRetirada;
            });
        }

        private static void CompletarValores(PedidoFusionDto pedidoFusion)
        {
            decimal cubagem = 0;
            decimal valor = 0;
            decimal peso = 0;
            foreach (var item in pedidoFusion.ItensPedido)
            {
                item.PesoTotal = item.Quantidade * item.Peso;
                // The ?? applies to the whole product, so when it is null the item contributes 1,
                // not its quantity.
                decimal cubagemItem = item.Quantidade * item?.Volume ?? 1;
                cubagem += cubagemItem;
                valor += item.SubTotal;
                peso += item.PesoTotal;
            }
            // A total volume of zero or less is replaced with 1. Value and weight are summed from
            // the merged subtotals and the per-item weights computed in this loop.
            pedidoFusion.Cubagem = cubagem > 0 ? cubagem : 1;
            pedidoFusion.Valor = valor;
            pedidoFusion.Peso = peso;
        }
    }
}
