/*
 * One product code tied to an event, with IdEventoRoteirizador as the field naming that event.
 */
namespace MonitorIntegracaoFusion.Infrastructure.MU.Contracts
{
    public class EventoRoteirizadorItemDto
    {
        public int Id { get; set; }
        public int IdEventoRoteirizador { get; set; }
        public string CodigoProduto { get; set; }
    }
}
