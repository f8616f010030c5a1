/*
 * Holds an access token together with its expiry, last-set time and error fields.
 */
using Newtonsoft.Json;
using System;
using System.Net;

namespace MonitorIntegracaoFusion.Infrastructure.MU.Contracts
{
    public class TokenDto
    {
        private string _token;
        public string Token
        {
            get { return _token; }
            set
            {
                // The setter URL-encodes the value, so Token returns the encoded form and not the
                // raw token. It also stamps UltimaExecucao with local time on every assignment,
                // null included.
                _token = WebUtility.UrlEncode(value);
                UltimaExecucao = DateTime.Now;
            }
        }
        public DateTime Expiracao { get; set; }
        public DateTime? UltimaExecucao { get; set; }
        public string Error { get; set; }
        public string ErrorType { get; set; }
        public string SubType { get; set; }
    }
}
