/*
 * Delivery address and contact fields for a client. Each setter stores the raw value, and each
 * getter normalizes it: null or empty gives string.Empty, anything else is trimmed and has every
 * apostrophe removed. Cleaning happens on read, so the stored value never changes, serialization
 * emits the cleaned text, and every read repeats the work.
 */
using System;

namespace MonitorIntegracaoFusion.Infrastructure.MU.DTO
{
    public class DadosEnderecoEntregaIntegracaoCargaDto
    {
        /// <summary>
        /// The backing field holds the value exactly as assigned, null included.
        /// </summary>
        private string _ruaEntregaCliente;
        public string RuaEntregaCliente
        {
            get
            {
                // IsNullOrEmpty catches only null and ""; a string of spaces passes on and trims
                // to "", so it also reads back empty.
                if (string.IsNullOrEmpty(_ruaEntregaCliente))
                    return string.Empty;

                // Trim runs before Replace, so a space next to an apostrophe at the edge survives:
                // "' Centro" reads as " Centro", while "D'Avila " reads as "DAvila".
                return _ruaEntregaCliente.Trim().Replace("'", "");
            }
            // Stores without cleaning, so a value set and read back can differ.
            set { _ruaEntregaCliente = value; }
        }
        private string _bairroEntregaCliente;
        public string BairroEntregaCliente
        {
            get
            {
                if (string.IsNullOrEmpty(_bairroEntregaCliente))
                    return string.Empty;

                // Same cleaning rule as the street: "Vila 'Nova' " reads as "Vila Nova".
                return _bairroEntregaCliente.Trim().Replace("'", "");
            }
            set { _bairroEntregaCliente = value; }
        }
        private string _numeroEntregaCliente;
        public string NumeroEntregaCliente
        {
            get
            {
                if (string.IsNullOrEmpty(_numeroEntregaCliente))
                    return string.Empty;

                // Text, not a number, so values like "S/N" or "12A" pass through with only the
                // trim and apostrophe removal.
                return _numeroEntregaCliente.Trim().Replace("'", "");
            }
            set { _numeroEntregaCliente = value; }
        }
        private string _cidadeEntregaCliente;
        public string CidadeEntregaCliente
        {
            get
            {
                if (string.IsNullOrEmpty(_cidadeEntregaCliente))
                    return string.Empty;

                // Accents and case are left as they are; only edge whitespace and apostrophes go.
                return _cidadeEntregaCliente.Trim().Replace("'", "");
            }
            set { _cidadeEntregaCliente = value; }
        }
        private string _ufEntregaCliente;
        public string UFEntregaCliente
        {
            get
            {
                if (string.IsNullOrEmpty(_ufEntregaCliente))
                    return string.Empty;

                // No length or case check is made: "sp " reads as "sp".
                return _ufEntregaCliente.Trim().Replace("'", "");
            }
            set { _ufEntregaCliente = value; }
        }
        private string _cepEntregaCliente;
        public string CepEntregaCliente
        {
            get
            {
                if (string.IsNullOrEmpty(_cepEntregaCliente))
                    return string.Empty;

                // Only apostrophes are stripped, so the hyphen in "01001-000" stays.
                return _cepEntregaCliente.Trim().Replace("'", "");
            }
            set { _cepEntregaCliente = value; }
        }

        private string _referenciaEntregaCliente;
        public string ReferenciaEntregaCliente
        {
            get
            {
                if (string.IsNullOrEmpty(_referenciaEntregaCliente))
                    return string.Empty;

                // Free text, cleaned with the same rule and with no length limit here.
                return _referenciaEntregaCliente.Trim().Replace("'", "");
            }
            set { _referenciaEntregaCliente = value; }
        }

        private string _emailCliente;
        public string EmailCliente
        {
            get
            {
                if (string.IsNullOrEmpty(_emailCliente))
                    return string.Empty;

                // No format check: only trimming and apostrophe removal apply, so an apostrophe in
                // the local part is silently dropped.
                return _emailCliente.Trim().Replace("'", "");
            }
            set { _emailCliente = value; }
        }

        private string _emailNfeCliente;
        public string EmailNfeCliente
        {
            get
            {
                if (string.IsNullOrEmpty(_emailNfeCliente))
                    return string.Empty;

                // Cleaned independently of EmailCliente; the two may hold different values.
                return _emailNfeCliente.Trim().Replace("'", "");
            }
            set { _emailNfeCliente = value; }
        }

        private string _telefoneCliente;
        public string TelefoneCliente
        {
            get
            {
                if (string.IsNullOrEmpty(_telefoneCliente))
                    return string.Empty;

                // Parentheses, hyphens and inner spaces are kept: " (11) 3333-4444 " reads as
                // "(11) 3333-4444".
                return _telefoneCliente.Trim().Replace("'", "");
            }
            set { _telefoneCliente = value; }
        }
        private string _celularCliente;
        public string CelularCliente
        {
            get
            {
                if (string.IsNullOrEmpty(_celularCliente))
                    return string.Empty;

                // Same rule as TelefoneCliente; an empty or null value reads as "".
                return _celularCliente.Trim().Replace("'", "");
            }
            set { _celularCliente = value; }
        }
    }
}
