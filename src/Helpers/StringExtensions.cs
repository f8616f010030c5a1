using System.Linq;

namespace MonitorIntegracaoFusion.Helpers
{
    public static class StringExtensions
    {
        // Caracteres que quebram o envio ao Fusion: o JSON vai em CDATA dentro do envelope SOAP
        // e o retorno é lido por expressão regular.
        private static readonly char[] CaracteresProibidosFusion = { '"', '\'', '\\', '<', '>', '&' };

        public static string RemoverCaracteresProibidosFusion(this string texto)
        {
            if (string.IsNullOrEmpty(texto))
                return texto;

            return new string(texto.Where(c => !CaracteresProibidosFusion.Contains(c) && !char.IsControl(c)).ToArray());
        }
    }
}
