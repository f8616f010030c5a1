/*
 * Contract for recording routing control entries for orders and invoices. DefinirLog hands in a
 * Serilog Logger. Each recording method takes order or invoice identifiers, the JSON sent, a
 * message or observation and a SituacaoIntegracaoSistema, and two of them also take a
 * TipoIntegracao. The romaneio id is optional where it appears and defaults to null.
 */
using MonitorIntegracaoFusion.Enums;
using Serilog.Core;

namespace MonitorIntegracaoFusion.Business.Interfaces
{
    public interface IControleRoteirizacaoBaseService
    {
        void DefinirLog(Logger log);

        bool GravarAtualizarControleRoteirizadorPedido(int numeroPedido, int numeroRemessa, string jsonEnvio, string mensagemRetorno, SituacaoIntegracaoSistema situacao, int? idItem, TipoIntegracao tipoIntegracao, int? idRomaneioRoteirizador = null);
        void GravarControleRoteirizacaoPedido(int numeroPedido, int idItem, int remessa, SituacaoIntegracaoSistema situacao, string observacao, string jsonEnviado, int? idRomaneioRoteirizador = null);
        bool GravarControleRoteirizadorRetornoEnvioNotas(int numeroOrdem, string jsonEnvio, string mensagemRetorno, SituacaoIntegracaoSistema situacao, Infrastructure.MU.DTO.ItemNotaFiscalIntegracaoDto itemNota, int idRomaneio, TipoIntegracao tipoIntegracao, string numeroNota);
    }
}
