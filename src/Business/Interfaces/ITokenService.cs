/*
 * Contract to check the API token's validity and to obtain a token.
 */
namespace MonitorIntegracaoFusion.Business.Interfaces
{
    public interface ITokenService
    {
        void VerificarValidadeTokenApiMU();
        void ObterTokenApiMU();
    }
}
