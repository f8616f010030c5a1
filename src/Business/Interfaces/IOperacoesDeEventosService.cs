/*
 * Contract for handling a routing event against the invoices of a romaneio. It covers listing
 * control entries, picking one by order and remittance number, writing integration and expedition
 * history, confirming delivery, recording SAM data, and storing the receipt image. DefinirLog
 * supplies the Serilog Logger.
 */
using MonitorIntegracaoFusion.Application;
using MonitorIntegracaoFusion.Enums;
using MonitorIntegracaoFusion.Infrastructure.MU.Contracts;
using MonitorIntegracaoFusion.Infrastructure.MU.DTO;
using System.Collections.Generic;

namespace MonitorIntegracaoFusion.Business.Interfaces
{
    public interface IOperacoesDeEventosService
    {
        void DefinirLog(Serilog.Core.Logger log);

        /// <summary>
        /// tamanhoPagina is 10 when the caller omits it; the list is looked up by the routing
        /// romaneio id.
        /// </summary>
        List<ControleRoteirizadorNotaFiscalDadosNFDto> ObterControleRoteirizadorTodasNotasRomaneio(int idRomaneioRoteirizador, int tamanhoPagina = 10);

        ControleRoteirizadorNotaFiscalDadosNFDto ObterNumeroOrdemNotaFiscalEvento(List<ControleRoteirizadorNotaFiscalDadosNFDto> listaNotas, int numeroPedido, int numeroRemessa);
        void AtualizarHistoricoIntegracaoTodasNotas(EventoRoteirizadorDto evento);
        void GerarHistoricoIntegracaoParaNota(int numeroOrdem, EventoRoteirizadorDto evento);
        void GerarHistoricoExpedicaoParaNota(int numeroOrdem, EventoRoteirizadorDto evento);
        void ConfirmarEntregaExpedicao(int numeroOrdem, string codigoTransportadora, EventoRoteirizadorDto evento);
        void GravarSAM(ControleRoteirizadorNotaFiscalDadosNFDto controleRoteirizadorNota, EventoRoteirizadorDto evento);
        AtualizarCanhotoNotaFiscalDto GravarImagemCanhoto(ControleRoteirizadorNotaFiscalDadosNFDto nota, EventoRoteirizadorDto evento);
        void AtualizarHistoricoNotaDadoAdicionalNaoEncontrado(int numeroOrdem, int oidNaoEncontrado);
    }
}
