/*
 * A product code with an optional order-item position and quantity, each null when not supplied.
 */
namespace MonitorIntegracaoFusion.Infrastructure.MU.DTO
{
    public class ProdutoSamDto
    {
        public string CodigoProduto { get; set; }
        public int? ItemPedido { get; set; }
        public decimal? Quantidade { get; set; }
    }
}
