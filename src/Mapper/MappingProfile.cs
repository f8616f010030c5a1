/*
 * Defines the AutoMapper rules that turn carrier records into vehicle records, exceptions into
 * error-log records, loads awaiting routing into budget and order payloads, and incoming events
 * into routing-event records. Each rule is registered once when the profile is built. The
 * collection rules depend on the item rules declared next to them, so AutoMapper can map each
 * element of a product list into budget items or order items.
 */
using AutoMapper;
using GalraRo.MonitorIntegracaoFusion.Domain.Fusion;
using GalraRo.MonitorIntegracaoFusion.Domain.MU;
using MonitorIntegracaoFusion.Helpers;
using MonitorIntegracaoFusion.Infrastructure.Fusion.DTO.BuscarDados;
using MonitorIntegracaoFusion.Infrastructure.MU.Contracts;
using MonitorIntegracaoFusion.Infrastructure.MU.DTO;
using System.Linq;

namespace MonitorIntegracaoFusion.Mapper
{
    /// <summary>
    /// Holds only mapping rules, with no fields or runtime state, so one instance can be added to a
    /// mapper configuration and shared.
    /// </summary>
    public class MappingProfile : Profile
    {
        /// <summary>
        /// Every map is declared here. Members not named in a ForMember call are matched by
        /// AutoMapper's name conventions.
        /// </summary>
        public MappingProfile()
        {
            // The ForMember after ReverseMap configures the reverse direction (TransportadoraDto
            // to VeiculoDto), filling CodigoNumerico from Id. The forward direction relies on
            // matching names alone.
            CreateMap<VeiculoDto, TransportadoraDto>()
                .ReverseMap()
                .ForMember(destino => destino.CodigoNumerico, map => map.MapFrom(origem => origem.Id));

            // Detalhamento reads through InnerException; AutoMapper's expression mapping yields
            // null there when the exception has no inner exception, instead of throwing.
            CreateMap<System.Exception, ElmahErrorDto>()
                .ForMember(destino => destino.Mensagem, map => map.MapFrom(origem => origem.Message))
                .ForMember(destino => destino.Detalhamento, map => map.MapFrom(origem => origem.InnerException.Message))
                .ForMember(destino => destino.Origem, map => map.MapFrom(origem => origem.Source));

            // Itens is filled element by element through the ProdutoPedidoCargaIntegracaoDto to
            // ItemOrcamentoCargaDto map declared below.
            CreateMap<CargasAguardandoRoteirizacaoDto, OrcamentoCargaDto>()
                .ForMember(destino => destino.Orcamento, map => map.MapFrom(origem => origem.NumeroPedido))
                .ForMember(destino => destino.Itens, map => map.MapFrom(origem => origem.ListaProdutos));

            // Uses name matching only, so item properties with different names stay unset.
            CreateMap<ProdutoPedidoCargaIntegracaoDto, ItemOrcamentoCargaDto>();

            // Flattens the nested DadosEntrega address into top-level fields. Some destinations
            // are filled twice from one source: both mobile fields come from CelularCliente, and
            // both route pairs come from CodigoRoteiro and DescricaoRoteiro. Observacao joins
            // trimmed branch and seller names, so code 12, " Loja " and "Vend " give "12 - Loja -
            // Vend", plus " - " and the cleaned note when ObservacaoPedido is not blank.
            // RazaoSocialCliente falls back to NomeCliente when blank. DataPrevisaoEntrega comes
            // from the first product line, so it follows list order.
            CreateMap<CargasAguardandoRoteirizacaoDto, PedidoFusionDto>()
                .ForMember(destino => destino.RuaEntregaCliente, map => map.MapFrom(origem => origem.DadosEntrega.RuaEntregaCliente))
                .ForMember(destino => destino.BairroEntregaCliente, map => map.MapFrom(origem => origem.DadosEntrega.BairroEntregaCliente))
                .ForMember(destino => destino.NumeroEntregaCliente, map => map.MapFrom(origem => origem.DadosEntrega.NumeroEntregaCliente))
                .ForMember(destino => destino.UFEntregaCliente, map => map.MapFrom(origem => origem.DadosEntrega.UFEntregaCliente))
                .ForMember(destino => destino.CidadeEntregaCliente, map => map.MapFrom(origem => origem.DadosEntrega.CidadeEntregaCliente))
                .ForMember(destino => destino.CepEntregaCliente, map => map.MapFrom(origem => origem.DadosEntrega.CepEntregaCliente))
                .ForMember(destino => destino.EmailCliente, map => map.MapFrom(origem => origem.DadosEntrega.EmailCliente))
                .ForMember(destino => destino.EmailNfeCliente, map => map.MapFrom(origem => origem.DadosEntrega.EmailNfeCliente))
                .ForMember(destino => destino.TelefoneCliente, map => map.MapFrom(origem => origem.DadosEntrega.TelefoneCliente))
                .ForMember(destino => destino.CelularCliente, map => map.MapFrom(origem => origem.DadosEntrega.CelularCliente))
                .ForMember(destino => destino.CelularClienteCopia, map => map.MapFrom(origem => origem.DadosEntrega.CelularCliente))
                .ForMember(destino => destino.ReferenciaEntregaCliente, map => map.MapFrom(origem => origem.DadosEntrega.ReferenciaEntregaCliente))
                .ForMember(destino => destino.CodigoCliente, map => map.MapFrom(origem => origem.OidCliente.ToString()))
                .ForMember(destino => destino.OidEnderecoEntrega, map => map.MapFrom(origem => origem.OidEnderecoEntrega.ToString()))
                .ForMember(destino => destino.FilialPadrao, map => map.MapFrom(origem => origem.CodigoFilialPedido))
                .ForMember(destino => destino.CodigoRoteiro, map => map.MapFrom(origem => origem.CodigoRoteiro))
                .ForMember(destino => destino.DescricaoRoteiro, map => map.MapFrom(origem => origem.DescricaoRoteiro))
                .ForMember(destino => destino.ClienteCodigoRoteiro, map => map.MapFrom(origem => origem.CodigoRoteiro))
                .ForMember(destino => destino.ClienteDescricaoRoteiro, map => map.MapFrom(origem => origem.DescricaoRoteiro))
                .ForMember(destino => destino.CodigoVendedor, map => map.MapFrom(origem => origem.CodigoVendedor))
                .ForMember(destino => destino.DataPedido, map => map.MapFrom(origem => origem.DataPedido))
                .ForMember(destino => destino.Observacao, map => map.MapFrom(origem => $"{origem.CodigoFilialPedido} - {origem.NomeFilialPedido.Trim()} - {origem.NomeVendedor.Trim()}" +
                                                                                       (string.IsNullOrWhiteSpace(origem.ObservacaoPedido) ? string.Empty : $" - {origem.ObservacaoPedido.RemoverCaracteresProibidosFusion()}")))
                .ForMember(destino => destino.RazaoSocialCliente, map => map.MapFrom(origem => !string.IsNullOrWhiteSpace(origem.RazaoSocialCliente) ? origem.RazaoSocialCliente : origem.NomeCliente))
                .ForMember(destino => destino.ItensPedido, map => map.MapFrom(origem => origem.ListaProdutos))
                .ForMember(destino => destino.DataPrevisaoEntrega, map => map.MapFrom(origem => origem.ListaProdutos.First().DataPrevisaoEntrega));

            // Peso takes the gross weight (PesoBruto); the other item fields match by name.
            CreateMap<ProdutoPedidoCargaIntegracaoDto, ItemPedidoFusionDto>()
                .ForMember(destino => destino.DescricaoProduto, map => map.MapFrom(origem => origem.DescricaoProduto))
                .ForMember(destino => destino.Peso, map => map.MapFrom(origem => origem.PesoBruto));

            // IdEvento goes through Convert.ToInt32, so a value that cannot become an int makes
            // the whole event mapping fail.
            CreateMap<EventoFusionDto, EventoRoteirizadorDto>()
                .ForMember(destino => destino.DataEvento, map => map.MapFrom(origem => origem.DataRegistroEvento))
                .ForMember(destino => destino.IdRomaneio, map => map.MapFrom(origem => origem.IdRomaneio))
                .ForMember(destino => destino.IdInternoEventoRoteirizador, map => map.MapFrom(origem => System.Convert.ToInt32(origem.IdEvento)))
                .ForMember(destino => destino.LinkFotoCanhotoNF, map => map.MapFrom(origem => origem.LinkCanhoto))
                .ForMember(destino => destino.Remessa, map => map.MapFrom(origem => origem.NumeroRemessa));
        }
    }
}
