/*
 * Request body for a load update: routing load number, carrier code, plate, driver name and the
 * OrcamentoCargaDto entries on it.
 */
using System.Collections.Generic;

namespace MonitorIntegracaoFusion.Infrastructure.MU.DTO
{
    public class AtualizarCargaDto
    {
        public int CargaRoteirizador { get; set; }
        public string CodigoTransportadora { get; set; }
        public string Placa { get; set; }
        public string NomeMotorista { get; set; }
        public List<OrcamentoCargaDto> Orcamentos { get; set; }
    }
}
