/*
 * Represents one order in the JSON shape sent out by this program, with each property mapped to a
 * snake_case key through JsonProperty. NumeroPedido, Remessa, Tpo, CodigoFilialTransbordo and
 * ModalidadeEntrega are JsonIgnore and stay in memory. NumeroPedido and Remessa still shape the
 * computed keys pedido_erp and pedido_orig. Order lines travel under "itens" as
 * ItemPedidoFusionDto objects. The constructor presets four fields, so a new instance is sent with
 * status 1, ent_ou_serv "Entrega", podeformarcarga "S" and permite_retira_cliente "N" unless the
 * caller overwrites them.
 */
using MonitorIntegracaoFusion.Infrastructure.Fusion.DTO.BuscarDados;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
namespace GalraRo.MonitorIntegracaoFusion.Domain.Fusion
{
    public class PedidoFusionDto
    {
        /// <summary>
        /// Backing value for PedidoRemessa, returned only while NumeroPedido is zero or negative.
        /// </summary>
        private string _pedidoRemessa;
        /// <summary>
        /// NumeroPedido is not written as its own key, but it feeds both computed order keys below.
        /// </summary>
        [JsonIgnore]
        public int NumeroPedido { get; set; }
        [JsonIgnore]
        public int Remessa { get; set; }
        [JsonIgnore]
        public string Tpo { get; set; }
        [JsonIgnore]
        public string CodigoFilialTransbordo { get; set; }
        [JsonIgnore]
        public string ModalidadeEntrega { get; set; }

        [JsonProperty(PropertyName = "pedido_erp")]
        public string PedidoRemessa
        {
            get
            {
                // A positive NumeroPedido wins over any stored value: NumeroPedido 1520 with
                // Remessa 2 gives "1520-2". With NumeroPedido 0 the getter returns the stored
                // string, which is null if nothing set it.
                if (NumeroPedido <= 0)
                    return _pedidoRemessa;
                else
                    return $"{NumeroPedido}-{Remessa}";
            }
            set
            {
                // The value is stored even when a positive NumeroPedido will hide it. Because
                // NumeroPedido is JsonIgnore, a value read from pedido_erp during deserialization
                // shows until NumeroPedido is assigned.
                _pedidoRemessa = value;
            }
        }

        [JsonProperty(PropertyName = "status")]
        public int Status { get; set; }

        [JsonProperty(PropertyName = "ent_ou_serv")]
        public string EntregaOuServico { get; set; }

        [JsonProperty(PropertyName = "cubagem")]
        public decimal Cubagem { get; set; }

        [JsonProperty(PropertyName = "podeformarcarga")]
        public string PodeFormarCarga { get; set; }

        [JsonProperty(PropertyName = "carga")]
        public int NumeroCarga { get; set; }

        [JsonProperty(PropertyName = "valor")]
        public decimal Valor { get; set; }

        [JsonProperty(PropertyName = "peso")]
        public decimal Peso { get; set; }

        [JsonProperty(PropertyName = "empresa_fat")]
        public string CodigoFilialEmissaoNF { get; set; }

        [JsonProperty(PropertyName = "empresa_log")]
        public string CodigoFilialRetirada { get; set; }

        [JsonProperty(PropertyName = "empresa_digit")]
        public string CodigoFilialPedido { get; set; }

        /// <summary>
        /// This has no setter, so it is written to JSON but never filled from it. Unlike pedido_erp
        /// it always uses the two numbers, which gives "0-0" on a fresh instance.
        /// </summary>
        [JsonProperty(PropertyName = "pedido_orig")]
        public string PedidoOrigem
        {
            get
            {
                return $"{NumeroPedido}-{Remessa}";
            }
        }

        [JsonProperty(PropertyName = "descr_cliente")]
        public string NomeCliente { get; set; }

        [JsonProperty(PropertyName = "razao_cliente")]
        public string RazaoSocialCliente { get; set; }

        [JsonProperty(PropertyName = "cnpj_cliente")]
        public string CpfCnpjCliente { get; set; }

        [JsonProperty(PropertyName = "end_cliente")]
        public string RuaEntregaCliente { get; set; }

        [JsonProperty(PropertyName = "bairro_cliente")]
        public string BairroEntregaCliente { get; set; }

        [JsonProperty(PropertyName = "num_end_cliente")]
        public string NumeroEntregaCliente { get; set; }

        [JsonProperty(PropertyName = "uf_cliente")]
        public string UFEntregaCliente { get; set; }

        [JsonProperty(PropertyName = "cidade_cliente")]
        public string CidadeEntregaCliente { get; set; }

        [JsonProperty(PropertyName = "cep_cliente")]
        public string CepEntregaCliente { get; set; }

        [JsonProperty(PropertyName = "email1_cliente")]
        public string EmailCliente { get; set; }

        [JsonProperty(PropertyName = "email2_cliente")]
        public string EmailNfeCliente { get; set; }

        [JsonProperty(PropertyName = "tel1_cliente")]
        public string TelefoneCliente { get; set; }

        [JsonProperty(PropertyName = "tel2_cliente")]
        public string CelularCliente { get; set; }

        [JsonProperty(PropertyName = "tel3_cliente")]
        public string CelularClienteCopia { get; set; }

        [JsonProperty(PropertyName = "codigo_cliente")]
        public string CodigoCliente { get; set; }

        [JsonProperty(PropertyName = "codigo_endereco_alt")]
        public string OidEnderecoEntrega { get; set; }

        [JsonProperty(PropertyName = "filial_padrao")]
        public string FilialPadrao { get; set; }

        [JsonProperty(PropertyName = "permite_retira_cliente")]
        public string PermiteRetiradaCliente { get; set; }

        [JsonProperty(PropertyName = "rota_cod_erp")]
        public string CodigoRoteiro { get; set; }

        [JsonProperty(PropertyName = "rota_descricao")]
        public string DescricaoRoteiro { get; set; }

        [JsonProperty(PropertyName = "cliente_cod_rota_erp")]
        public string ClienteCodigoRoteiro { get; set; }

        [JsonProperty(PropertyName = "cliente_descricao_rota")]
        public string ClienteDescricaoRoteiro { get; set; }

        [JsonProperty(PropertyName = "vendedor_erp")]
        public string CodigoVendedor { get; set; }

        /// <summary>
        /// This is non-nullable, so an unset date is serialized as DateTime.MinValue rather than
        /// left empty.
        /// </summary>
        [JsonProperty(PropertyName = "data_pedido")]
        public DateTime DataPedido { get; set; }

        [JsonProperty(PropertyName = "referencia_entrega")]
        public string ReferenciaEntregaCliente { get; set; }

        [JsonProperty(PropertyName = "restricao_transp")]
        public string RestricaoTransporte { get; set; }

        /// <summary>
        /// The constructor does not create this list, so it stays null until the caller assigns
        /// one.
        /// </summary>
        [JsonProperty(PropertyName = "itens")]
        public List<ItemPedidoFusionDto> ItensPedido { get; set; }

        [JsonProperty(PropertyName = "nf")]
        public string NumeroNotaFiscal { get; set; }

        [JsonProperty(PropertyName = "serie")]
        public string SerieNotaFiscal { get; set; }

        [JsonProperty(PropertyName = "tipo")]
        public string ModeloNotaFiscal { get; set; }

        [JsonProperty(PropertyName = "obs")]
        public string Observacao { get; set; }

        /// <summary>
        /// This is nullable, so the forecast date can be left null when it is not known.
        /// </summary>
        [JsonProperty(PropertyName = "dt_list_nf")]
        public DateTime? DataPrevisaoEntrega { get; set; }

        /// <summary>
        /// Object initializers run after this constructor, so they can replace these defaults.
        /// </summary>
        public PedidoFusionDto()
        {
            EntregaOuServico = "Entrega";
            Status = 1;
            PodeFormarCarga = "S";
            PermiteRetiradaCliente = "N";
        }
    }
}
