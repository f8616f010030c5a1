/*
 * Request body pairing a NumeroOrdem with the link to its stub image.
 */
namespace MonitorIntegracaoFusion.Infrastructure.MU.DTO
{
    public class AtualizarCanhotoNotaFiscalDto
    {
        public int NumeroOrdem { get; set; }
        public string LinkImagemCanhoto { get; set; }
    }
}
