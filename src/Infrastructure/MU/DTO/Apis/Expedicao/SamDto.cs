/*
 * Request body for an occurrence record: description, user, client, reason and branch ids, invoice
 * number and series, and the date. It also has an optional load, driver and plate, type and
 * generation ids, and the affected products.
 */
using System;
using System.Collections.Generic;

namespace MonitorIntegracaoFusion.Infrastructure.MU.DTO
{
    public class SamDto
    {
        public string Descricao { get; set; }
        public int OidUsuarioResponsavel { get; set; }
        public int OidCliente { get; set; }
        public string Observacao { get; set; }
        public int OidMotivo { get; set; }
        public int OidUsuarioCriadoPor { get; set; }
        public string CodigoFilial { get; set; }
        public string NumeroNota { get; set; }
        public string SerieNota { get; set; }
        public DateTime DataOcorrencia { get; set; }
        /// <summary>
        /// Only NumeroCarga is nullable, so absent numeric ids elsewhere go out as 0.
        /// </summary>
        public int? NumeroCarga { get; set; }
        public string NomeMotorista { get; set; }
        public string PlacaVeiculo { get; set; }
        public int OidTipoOcorrencia { get; set; }
        public int OidGeracaoOcorrencia { get; set; }
        public List<ProdutoSamDto> ProdutosSam { get; set; }
    }
}
