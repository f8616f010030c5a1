// Substitutos (stand-ins) da API MU e do web service do Fusion: sobe os dois servidores, cada um na sua
// porta de 127.0.0.1, com o estado carregado dos arquivos de dados/ e gravado em JSON a cada mudança.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;
using MonitorIntegracaoFusion.Stubs.Fusion;
using MonitorIntegracaoFusion.Stubs.MU;
using System;
using System.IO;
using System.Threading.Tasks;

namespace MonitorIntegracaoFusion.Stubs
{
    public sealed class Servidores : IAsyncDisposable
    {
        private WebApplication _mu;
        private WebApplication _fusion;
        private readonly string _pastaEstado;

        public EstadoMU MU { get; private set; }
        public EstadoFusion Fusion { get; private set; }

        private Servidores(string pastaEstado)
        {
            _pastaEstado = pastaEstado;
            Reiniciar();
        }

        // Volta os dois estados ao que os arquivos de dados/ descrevem.
        public void Reiniciar()
        {
            MU = EstadoMU.Carregar(Path.Combine(AppContext.BaseDirectory, "dados", "mu.json"));
            Fusion = EstadoFusion.Carregar(Path.Combine(AppContext.BaseDirectory, "dados", "fusion.json"));
            MU.Salvar(_pastaEstado);
            Fusion.Salvar(_pastaEstado);
        }

        public static async Task<Servidores> IniciarAsync(string urlMU, string urlFusion, string pastaEstado)
        {
            var servidores = new Servidores(pastaEstado);
            servidores._mu = CriarAplicacao(urlMU);
            RotasMU.Mapear(servidores._mu, () => servidores.MU, pastaEstado);
            var uriFusion = new Uri(urlFusion);
            servidores._fusion = CriarAplicacao(uriFusion.GetLeftPart(UriPartial.Authority));
            RotasFusion.Mapear(servidores._fusion, uriFusion.AbsolutePath, () => servidores.Fusion, pastaEstado);
            await servidores._mu.StartAsync();
            await servidores._fusion.StartAsync();
            return servidores;
        }

        private static WebApplication CriarAplicacao(string url)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls(new Uri(url).GetLeftPart(UriPartial.Authority));
            return builder.Build();
        }

        public async ValueTask DisposeAsync()
        {
            await _mu.DisposeAsync();
            await _fusion.DisposeAsync();
        }
    }
}
