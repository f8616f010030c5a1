/*
 * One history text for a NumeroOrdem, with the user's name and a non-nullable date.
 */
using System;

namespace MonitorIntegracaoFusion.Infrastructure.MU.DTO
{
    public class HistoricoControleEntregaDto
    {
        public int NumeroOrdem { get; set; }
        public string Historico { get; set; }
        public string NomeUsuario { get; set; }
        public DateTime DataHistorico { get; set; }
    }
}
