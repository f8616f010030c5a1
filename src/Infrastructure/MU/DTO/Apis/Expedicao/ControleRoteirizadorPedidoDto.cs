/*
 * Control record for one order item in a romaneio, with status, observation and sent JSON. It also
 * holds a list of status history entries, each with its own status, date and observation.
 */
using System.Collections.Generic;

namespace MonitorIntegracaoFusion.Infrastructure.MU.DTO
{
    public class ControleRoteirizadorPedidoDto
    {
        public int IdItemPedido { get; set; }
        public int IdRomaneioRoteirizador { get; set; }
        public int NumeroPedido { get; set; }
        public int Remessa { get; set; }
        public int OidStatus { get; set; }
        public string Observacao { get; set; }
        public string JsonEnviadoRoteirizador { get; set; }
        public IList<ControleRoteirizadorPedidoHistoricoDto> Historicos { get; set; }
    }

    public class ControleRoteirizadorPedidoHistoricoDto
    {
        public int Id { get; set; }
        public int OidStatus { get; set; }
        /// <summary>
        /// Written as System.DateTime because this file imports only System.Collections.Generic.
        /// </summary>
        public System.DateTime DataStatus { get; set; }
        public string Observacao { get; set; }
    }
}
