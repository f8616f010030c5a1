/*
 * Base for integration control records; it checks OidStatus against SituacaoIntegracaoSistema
 * whenever the property is assigned.
 */
using MonitorIntegracaoFusion.Enums;

namespace MonitorIntegracaoFusion.Infrastructure.MU.DTO
{
    public class ControleIntegracaoBaseDto
    {
        private int _oidStatus;
        public virtual int OidStatus
        {
            get { return _oidStatus; }
            set
            {
                // Any int not defined in SituacaoIntegracaoSistema throws on set, so deserializing
                // a bad status fails. An object that is never assigned keeps the field's default
                // of 0.
                if (!System.Enum.IsDefined(typeof(SituacaoIntegracaoSistema), value))
                    throw new System.Exception("OidStatus inválido");
                else
                    _oidStatus = value;
            }

        }
        public virtual string Observacao { get; set; }
    }
}
