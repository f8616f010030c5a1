/*
 * Declares the operations on the MU API that the integration monitor uses. Every member except the
 * two token members returns its result wrapped in ResponseMuDto<T>. They cover the token, the API
 * version, the database time and parameters; carriers and integration control; loads awaiting
 * routing and shipment numbers; routing control by order and by invoice; and routing events,
 * delivery history and SAM records. Paged results come back as PageMessageDto. Most of these
 * queries take the page number as a separate argument, but ObterControleRoteirizadorPorNota takes
 * only a filter object.
 */
using GalraRo.MonitorIntegracaoFusion.Domain.MU;
using MonitorIntegracaoFusion.Infrastructure.MU.Contracts;
using MonitorIntegracaoFusion.Infrastructure.MU.DTO;
using Serilog.Core;
using System;
using System.Collections.Generic;

namespace MonitorIntegracaoFusion.Infrastructure.MU
{
    public interface IMURepository
    {
        /// <summary>
        /// Returns a TokenDto directly, while ObterTokenApiMU returns nothing. Callers therefore
        /// get the token through this member.
        /// </summary>
        TokenDto GetToken();
        void ObterTokenApiMU(Logger log = null);
        /// <summary>
        /// Takes Serilog.ILogger, not the Logger class that the other members use, and it has no
        /// default value, so a logger must always be passed.
        /// </summary>
        ResponseMuDto<VersaoMuApiDto> ObterVersaoApi(Serilog.ILogger log);
        ResponseMuDto<DateTime> ObterDataHoraBancoDeDados();
        /// <summary>
        /// oidFilial defaults to null, so callers that do not name a branch can omit it.
        /// </summary>
        ResponseMuDto<string> ObterParametro(string nomeInterno, int? oidFilial = null, Logger log = null);
        ResponseMuDto<string> GravarDadosElmahError(ElmahErrorDto elmahError);

        ResponseMuDto<List<TransportadoraDto>> ObterTransportadoras(string criadoEm, int oidIntegracao);
        ResponseMuDto<bool> GravarDadosIntegracao(ControleIntegracaoBaseDto controleIntegracao, string endPoint);

        /// <summary>
        /// numeroPagina selects which page of loads is returned. Callers page through the results
        /// by calling again with the next number.
        /// </summary>
        ResponseMuDto<PageMessageDto<CargasAguardandoRoteirizacaoDto>> ObterCargasAguardandoRoteirizacao(int numeroPagina, int oidIntegracao, Logger log = null);
        ResponseMuDto<GerarRemessaDto> GerarNumeroRemessa(OrcamentoCargaDto pedidoGerarRemessaDto);
        ResponseMuDto<bool> GravarControleRoteirizadorPedido(ControleRoteirizadorPedidoDto controleRoteirizadorPedido);
        ResponseMuDto<bool> AtualizarStatusPorPedidoRemessa(ControleRoteirizadorPedidoDto controleRoteirizadorPedido);
        /// <summary>
        /// Every filter after the page number is nullable and defaults to null, so callers set only
        /// the filters they need by name.
        /// </summary>
        ResponseMuDto<PageMessageDto<ControleRoteirizadorPedidoDto>> ObterPorPedido(int numeroPagina, int? oidStatus = null, int? numeroPedido = null, int? numeroRemessa = null, DateTime? dataInicial = null, DateTime? dataFinal = null);
        /// <summary>
        /// This is the same filter set as ObterPorPedido plus idItemPedido and an optional logger.
        /// </summary>
        ResponseMuDto<PageMessageDto<ControleRoteirizadorPedidoDto>> ObterPorPedidoEItem(int numeroPagina, int? oidStatus = null, int? numeroPedido = null, int? numeroRemessa = null, int? idItemPedido = null, DateTime? dataInicial = null, DateTime? dataFinal = null, Logger log = null);
        ResponseMuDto<IList<ControleRoteirizadorPedidoDto>> ObterPedidosCandidatosAExclusao();

        ResponseMuDto<int> AtualizarCarga(AtualizarCargaDto CargaDto);
        ResponseMuDto<bool> AtualizarDadosCargaRoteirizador(AtualizarDadosCargaRoteirizadorDto dadosCargaDto);
        ResponseMuDto<bool> EnviarItemConferencia(EnviarItensConferenciaPedidoDto itensConf);

        /// <summary>
        /// oidIntegracao is optional here, unlike in ObterCargasAguardandoRoteirizacao, where it is
        /// required.
        /// </summary>
        ResponseMuDto<PageMessageDto<NotaFiscalSaidaIntegracaoDto>> ObterNotasFiscaisRoteirizadasAutorizadasPelaSefaz(int numeroPagina, int? oidIntegracao = null, int? numeroPedido = null, int? numeroRemessa = null, DateTime? dataInicial = null, DateTime? dataFinal = null);
        ResponseMuDto<bool> GravarControleRoteirizadorNotaFiscal(ControleRoteirizadorNotaFiscalDto controleRoteirizadorNotaFiscal);
        ResponseMuDto<PageMessageDto<ControleRoteirizadorNotaFiscalDadosNFDto>> ObterControleRoteirizadorPorNota(FiltrosControleRoteirizadorPorNotaDto parametros);
        ResponseMuDto<bool> AtualizarStatusPorNotaControleRoteirizadorNotaFiscal(ControleRoteirizadorNotaFiscalAtualizarStatusPorNotaDto controleRoteirizadorNotaFiscalAtualizarStatusPorNota);
        ResponseMuDto<bool> AtualizarEventoControleRoteirizadorNotaFiscal(ControleRoteirizadorNotaFiscalAtualizarEventoDto controleRoteirizadorNotaFiscalAtualizarEvento);

        /// <summary>
        /// The result is an int id. Callers can compare it with the events they already hold.
        /// </summary>
        ResponseMuDto<int> ObterIdUltimoEventoRoteirizador();
        ResponseMuDto<bool> GravarEventoRoteirizador(EventoRoteirizadorDto evento, Logger log = null);
        ResponseMuDto<IList<EventoRoteirizadorDto>> ObterListaEventosNaoProcessados(Logger log = null);
        ResponseMuDto<bool> GravarHistoricoControleEntrega(HistoricoControleEntregaDto historicoDto);
        /// <summary>
        /// Unlike most members that take a log, this one has no default, so a Logger argument,
        /// possibly null, must be passed.
        /// </summary>
        ResponseMuDto<bool> AtualizarCanhotoNotaFiscal(AtualizarCanhotoNotaFiscalDto canhotoNotaFiscalDto, Logger log);
        ResponseMuDto<bool> ConfirmarEntregaExpedicao(ConfirmarEntregaExpedicaoDto confirmarEntregaExpedicaoDto);
        ResponseMuDto<bool> GravarSAM(SamDto sam);
        /// <summary>
        /// Both ids are required ints with no defaults.
        /// </summary>
        ResponseMuDto<IList<AditivoDto>> ObterAditivosPorDadoAdicional(int oidDadoAdicional, int oidItem);
    }
}
