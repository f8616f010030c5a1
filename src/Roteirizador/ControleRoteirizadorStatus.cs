namespace GalraRo.MonitorIntegracaoFusion.Domain.Roteirizador
{
    public static class ControleRoteirizadorStatus
    {
        // Situação da ControleRoteirizadorNotaFiscal: nota autorizada pela SEFAZ que deve sair da formação de carga no Fusion.
        public const int SefazAutorizado = 39850;
    }
}
