/*
 * Error log entry. The constructor presets application, server, type, an empty user, status 99 and
 * a timestamp, leaving Origem, Mensagem and Detalhamento to the caller.
 */
using System;

namespace MonitorIntegracaoFusion.Infrastructure.MU.DTO
{
    public class ElmahErrorDto
    {
        public ElmahErrorDto()
        {
            this.Aplicacao = "MonitorIntegracaoFusion";
            // Read from the environment; where COMPUTERNAME is unset, usually outside Windows,
            // Servidor is null.
            this.Servidor = Environment.GetEnvironmentVariable("COMPUTERNAME");
            this.Tipo = "ERROR";
            this.Usuario = string.Empty;
            this.Status = 99;
            // Local time taken at construction, not when the entry is later sent.
            this.ValorDataHora = DateTime.Now;
        }

        public string Aplicacao { get; set; }
        public string Servidor { get; set; }
        public string Tipo { get; set; }
        public string Origem { get; set; }
        public string Mensagem { get; set; }
        public string Detalhamento { get; set; }
        public string Usuario { get; set; }
        public int Status { get; set; }
        public DateTime ValorDataHora { get; set; }
    }
}
