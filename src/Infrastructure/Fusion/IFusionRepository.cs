/*
 * Contract for the Fusion data source. It covers the platform id lookup, sending vehicles and
 * orders, fetching and updating routed loads, reading events from an initial id, and reading one
 * event's returned items.
 */
using GalraRo.MonitorIntegracaoFusion.Domain.Fusion;
using MonitorIntegracaoFusion.Infrastructure.Fusion.DTO.BuscarDados;
using System.Collections.Generic;

namespace MonitorIntegracaoFusion.Infrastructure.Fusion
{
    public interface IFusionRepository
    {
        int ObterOidPlataforma();
        ResponseFusionDto EnviarVeiculosParaFusion(List<VeiculoDto> veiculos);
        ResponseFusionDto EnviarPedido(List<PedidoFusionDto> pedido);
        BuscarCargasDto ObterCargasRoteirizadasFusion();
        BasicReturnFusionDto AtualizarCargaFusion(EnviarCargaDto carga);

        List<EventoFusionDto> ObterEventos(int idInicial);
        List<EventoItensDevolvidosDto> ObterEventosItensDevolvidos(int idEvento);
    }
}
