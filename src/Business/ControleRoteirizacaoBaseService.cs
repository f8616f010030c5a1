/*
 * Records the outcome of sending orders and invoices to the routing integration by inserting or
 * updating control rows through the MU repository. The two public Gravar... entry points use the
 * TipoIntegracao to choose between inserting a new per-item row (the initial send) and updating
 * existing rows, keyed either by order and remessa or by invoice order number. Each entry point
 * catches any failure, logs it, writes it to ELMAH and returns it as a true flag instead of
 * throwing. The four lower-level methods build a DTO, call the repository and throw the
 * repository's user message when the response carries an error, which is what feeds those catch
 * blocks.
 */
using AutoMapper;
using MonitorIntegracaoFusion.Business.Interfaces;
using MonitorIntegracaoFusion.Business.Services;
using MonitorIntegracaoFusion.Enums;
using MonitorIntegracaoFusion.Helpers;
using MonitorIntegracaoFusion.Infrastructure.Fusion;
using MonitorIntegracaoFusion.Infrastructure.MU;
using MonitorIntegracaoFusion.Infrastructure.MU.DTO;
using Serilog.Core;
using System;

namespace MonitorIntegracaoFusion.Business
{
    /// <summary>
    /// Shares the logger, mapper and repositories of BaseService, so log output goes wherever the
    /// last DefinirLog call pointed it.
    /// </summary>
    public class ControleRoteirizacaoBaseService : BaseService, IControleRoteirizacaoBaseService
    {
        public ControleRoteirizacaoBaseService(IMapper mapper, IFusionRepository fusionRepository, IMURepository muRepository) : base(mapper, fusionRepository, muRepository) { }

        /// <summary>
        /// EnvioNotasService.ConfigurarLog calls this on every run so this service writes into the
        /// same daily log file as its caller.
        /// </summary>
        public void DefinirLog(Logger log)
        {
            SetLogger(log);
        }

        /// <summary>
        /// The return value is an error flag: false when the control row was saved or updated, true
        /// when any exception was caught. idItem is only used on the insert path, where
        /// Convert.ToInt32 turns a null idItem into 0.
        /// </summary>
        public bool GravarAtualizarControleRoteirizadorPedido(int numeroPedido, int numeroRemessa, string jsonEnvio, string mensagemRetorno, SituacaoIntegracaoSistema situacao, int? idItem, TipoIntegracao tipoIntegracao, int? idRomaneioRoteirizador = null)
        {
            var erro = false;

            try
            {
                // Only EnviarPedidos inserts a new per-item row; every other integration type
                // updates the existing rows for the order and remessa.
                if (tipoIntegracao.Equals(TipoIntegracao.EnviarPedidos))
                    GravarControleRoteirizacaoPedido(numeroPedido, Convert.ToInt32(idItem), numeroRemessa, situacao, mensagemRetorno, jsonEnvio, idRomaneioRoteirizador);
                else
                    AtualizarControleRoteirizacaoPedido(numeroPedido, numeroRemessa, situacao, mensagemRetorno, jsonEnvio, idRomaneioRoteirizador);
            }
            catch (Exception ex)
            {
                // Failures are swallowed here so a caller looping over many orders can carry on
                // and just combine the returned flags.
                erro = true;
                LogError($"Erro ao gravar controle roteirizador pedido para [pedido: {numeroPedido} | item: {idItem}] API MU => Fusion: {ex.Message}", ex);
                // The ELMAH entry wraps only the original message in a new exception, while the
                // original exception is passed separately; Source carries the integration type
                // name, e.g. MonitorIntegracaoFusion.EnviarPedidos.
                ElmahErrorWriter.GravarElmahError(new Exception($"Erro ao gravar controle roteirizador pedido para [pedido: {numeroPedido} | item: {idItem}] API MU => Fusion.", new Exception(ex.Message)) { Source = $"MonitorIntegracaoFusion.{tipoIntegracao}" }, ex);
            }

            return erro;
        }

        /// <summary>
        /// Same error-flag contract as the order version: true means the write failed and was
        /// logged. itemNota is only dereferenced on the insert path; the log messages check it for
        /// null so they still build if it is missing.
        /// </summary>
        public bool GravarControleRoteirizadorRetornoEnvioNotas(int numeroOrdem, string jsonEnvio, string mensagemRetorno, SituacaoIntegracaoSistema situacao, ItemNotaFiscalIntegracaoDto itemNota, int idRomaneio, TipoIntegracao tipoIntegracao, string numeroNota)
        {
            var erro = false;

            try
            {
                // EnviarNotasFiscais inserts one row per invoice item; any other type updates
                // every row for the invoice's NumeroOrdem in a single call.
                if (tipoIntegracao.Equals(TipoIntegracao.EnviarNotasFiscais))
                    GravarControleRoteirizacaoNotaFiscal(numeroOrdem, itemNota.IdItem, idRomaneio, situacao, mensagemRetorno, jsonEnvio, numeroNota);
                else
                    AtualizarControleRoteirizacaoNotaFiscal(numeroOrdem, situacao, mensagemRetorno, jsonEnvio, numeroNota);
            }
            catch (Exception ex)
            {
                erro = true;
                LogError($"Erro ao gravar controle roteirizador nota fiscal [nota: {numeroOrdem} " + (itemNota != null ? $"| idItemNota : {itemNota.IdItem}" : string.Empty) + $"] API MU => Fusion: {ex.Message}", ex);
                ElmahErrorWriter.GravarElmahError(new Exception($"Erro ao gravar controle roteirizador nota fiscal[nota: {numeroOrdem} " + (itemNota != null ? $"| idItemNota : {itemNota.IdItem}" : string.Empty) + "] API MU => Fusion.", new Exception(ex.Message)) { Source = $"MonitorIntegracaoFusion.{tipoIntegracao}" }, ex);
            }

            return erro;
        }

        /// <summary>
        /// Public, unlike the other three writers, so it can also be called directly; in that case
        /// repository errors surface as exceptions rather than a flag.
        /// </summary>
        public void GravarControleRoteirizacaoPedido(int numeroPedido, int idItem, int remessa, SituacaoIntegracaoSistema situacao, string observacao, string jsonEnviado, int? idRomaneioRoteirizador = null)
        {
            var dtoControleRoteirizador = new ControleRoteirizadorPedidoDto()
            {
                NumeroPedido = numeroPedido,
                IdItemPedido = idItem,
                Remessa = remessa,
                OidStatus = (int)situacao,
                Observacao = observacao,
                JsonEnviadoRoteirizador = jsonEnviado
            };

            // When no romaneio id is supplied the DTO keeps its default value for
            // IdRomaneioRoteirizador.
            if (idRomaneioRoteirizador.HasValue)
                dtoControleRoteirizador.IdRomaneioRoteirizador = Convert.ToInt32(idRomaneioRoteirizador);

            LogInfo($"Gravando controle roteirização pedido para o item {idItem} do pedido {numeroPedido}.");

            var retornoGravacaoControleRoteirizador = _muRepository.GravarControleRoteirizadorPedido(dtoControleRoteirizador);

            if (retornoGravacaoControleRoteirizador.HasError)
                throw new Exception(retornoGravacaoControleRoteirizador.Error.UserMessage);
            else
                LogInfo($"Controle roteirização pedido gravado com sucesso para o item {idItem} do pedido {numeroPedido}.");

            // An empty entry separates this record's lines from the next in the log file.
            LogInfo(string.Empty);
        }

        /// <summary>
        /// Updates by order number and remessa, so no item id is sent and every item row of that
        /// remessa is affected by whatever the repository does with this key.
        /// </summary>
        private void AtualizarControleRoteirizacaoPedido(int numeroPedido, int remessa, SituacaoIntegracaoSistema situacao, string observacao, string jsonEnviado, int? idRomaneioRoteirizador = null)
        {
            var dtoControleRoteirizador = new ControleRoteirizadorPedidoDto()
            {
                NumeroPedido = numeroPedido,
                Remessa = remessa,
                OidStatus = (int)situacao,
                Observacao = observacao,
                JsonEnviadoRoteirizador = jsonEnviado,
                IdRomaneioRoteirizador = idRomaneioRoteirizador.HasValue ? Convert.ToInt32(idRomaneioRoteirizador) : 0
            };

            LogInfo($"Atualizando controle roteirização pedido para o pedido {numeroPedido}, remessa {remessa}.");

            var retornoGravacaoControleRoteirizador = _muRepository.AtualizarStatusPorPedidoRemessa(dtoControleRoteirizador);

            if (retornoGravacaoControleRoteirizador.HasError)
                throw new Exception(retornoGravacaoControleRoteirizador.Error.UserMessage);
            else
                LogInfo($"Atualização do controle roteirização pedido realizada com sucesso para o o pedido {numeroPedido}, remessa {remessa}.");

            LogInfo(string.Empty);
        }

        /// <summary>
        /// idRomaneioRoteirizador is required here; EnvioNotasService passes 0 when the order's
        /// control row has no romaneio.
        /// </summary>
        private void GravarControleRoteirizacaoNotaFiscal(int numeroOrdem, int idItemNotaFiscal, int idRomaneioRoteirizador, SituacaoIntegracaoSistema situacao, string observacao, string jsonEnviado, string numeroNota)
        {
            var dtoControleRoteirizadorNotaFiscal = new ControleRoteirizadorNotaFiscalDto()
            {
                NumeroOrdem = numeroOrdem,
                IDItemNotaFiscal = idItemNotaFiscal,
                IDRomaneioRoteirizador = idRomaneioRoteirizador,
                OidStatus = (int)situacao,
                Observacao = observacao,
                JsonEnviadoRoteirizador = jsonEnviado
            };

            LogInfo($"Gravando controle roteirização nota fiscal para o item {idItemNotaFiscal} da nota NumOrd: {numeroOrdem} | NumNota: {numeroNota}.");

            var retornoGravacaoControleRoteirizadorNotaFiscal = _muRepository.GravarControleRoteirizadorNotaFiscal(dtoControleRoteirizadorNotaFiscal);

            if (retornoGravacaoControleRoteirizadorNotaFiscal.HasError)
                throw new Exception(retornoGravacaoControleRoteirizadorNotaFiscal.Error.UserMessage);
            else
                LogInfo($"Controle roteirização nota fiscal gravado com sucesso para o item {idItemNotaFiscal} da nota NumOrd: {numeroOrdem} | NumNota: {numeroNota}.");

            LogInfo(string.Empty);
        }

        /// <summary>
        /// The update is keyed only by NumeroOrdem, with no item or romaneio id; numeroNota is used
        /// only in the log messages.
        /// </summary>
        private void AtualizarControleRoteirizacaoNotaFiscal(int numeroOrdem, SituacaoIntegracaoSistema situacao, string observacao, string jsonEnviado, string numeroNota)
        {
            var dto = new ControleRoteirizadorNotaFiscalAtualizarStatusPorNotaDto()
            {
                NumeroOrdem = numeroOrdem,
                OidStatus = (int)situacao,
                Observacao = observacao,
                JsonEnviadoRoteirizador = jsonEnviado,
            };

            LogInfo($"Atualizando controle roteirização nota fiscal para nota NumOrd: {numeroOrdem} | NumNota: {numeroNota}.");

            var retornoGravacaoControleRoteirizador = _muRepository.AtualizarStatusPorNotaControleRoteirizadorNotaFiscal(dto);

            if (retornoGravacaoControleRoteirizador.HasError)
                throw new Exception(retornoGravacaoControleRoteirizador.Error.UserMessage);
            else
                LogInfo($"Controle roteirização nota fiscal atualizado com sucesso para nota NumOrd: {numeroOrdem} | NumNota: {numeroNota}.");

            LogInfo(string.Empty);
        }
    }
}
