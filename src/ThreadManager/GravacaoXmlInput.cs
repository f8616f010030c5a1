/*
 * One queued finish record; the success date is written only when AtualizarExecucaoComSucesso is
 * true, the Guid always.
 */
using MonitorIntegracaoFusion.Enums;
using System;

namespace MonitorIntegracaoFusion.ThreadManager
{
    public class GravacaoXmlInput
    {
        public TipoIntegracao TipoIntegracao { get; set; }
        public bool AtualizarExecucaoComSucesso { get; set; }
        public DateTime DataExecucaoComSucesso { get; set; }  
        public Guid Guid { get; set; }      
    }
}
