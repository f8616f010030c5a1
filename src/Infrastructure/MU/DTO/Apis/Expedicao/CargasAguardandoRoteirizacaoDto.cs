/*
 * One order shipment waiting for routing, flattened with branch, route, seller, client, address
 * ids, billing and delivery-mode fields. It also nests an address block and a product list.
 */
using System;
using System.Collections.Generic;

namespace MonitorIntegracaoFusion.Infrastructure.MU.DTO
{
    public class CargasAguardandoRoteirizacaoDto
    {
        public int CargaERP { get; set; }
        public int NumeroPedido { get; set; }
        public int Remessa { get; set; }
        public string Tpo { get; set; }
        public string CodigoFilialPedido { get; set; }
        public string NomeFilialPedido { get; set; }
        public string CodigoRoteiro { get; set; }
        public string DescricaoRoteiro { get; set; }
        public string CodigoFilialTransbordo { get; set; }
        public string CodigoVendedor { get; set; }
        public string NomeVendedor { get; set; }
        /// <summary>
        /// Non-nullable, so when the key is absent the value stays DateTime.MinValue.
        /// </summary>
        public DateTime DataPedido { get; set; }
        public string StatusIntegracao { get; set; }
        public int OidCliente { get; set; }
        public string CodigoFilialDestino { get; set; }
        public string CodigoFilialRetirada { get; set; }
        public int OidEnderecoEntrega { get; set; }
        public decimal FaturamentoDireto { get; set; }
        public string CodigoFilialEmissaoNF { get; set; }
        public string NomeCliente { get; set; }
        public string RazaoSocialCliente { get; set; }
        /// <summary>
        /// Kept as text, so leading zeros and punctuation in a CPF or CNPJ are preserved.
        /// </summary>
        public string CpfCnpjCliente { get; set; }
        public string ModalidadeEntrega { get; set; }
        public string ObservacaoPedido { get; set; }
        /// <summary>
        /// Its getters trim each text field and strip apostrophes on read, so values taken from
        /// here are already cleaned.
        /// </summary>
        public DadosEnderecoEntregaIntegracaoCargaDto DadosEntrega { get; set; }
        public IList<ProdutoPedidoCargaIntegracaoDto> ListaProdutos { get; set; }
    }
}
