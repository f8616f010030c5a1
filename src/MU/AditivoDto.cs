/*
 * Holds one value of aditivo OidAditivo for item OidItem, in separate date-time, long text, text
 * and numeric slots.
 */
using System;
namespace GalraRo.MonitorIntegracaoFusion.Domain.MU
{
    public class AditivoDto
    {
        public int OidAditivo { get; set; }
        public int OidItem { get; set; }
        public DateTime? ValorDataHora { get; set; }
        public string ValorTextoLongo { get; set; }
        public string ValorTexto { get; set; }
        public double ValorNumerico { get; set; }
    }
}
