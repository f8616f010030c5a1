using AutoMapper;
using Microsoft.Extensions.DependencyInjection;
using MonitorIntegracaoFusion.Application;
using MonitorIntegracaoFusion.Business.Interfaces;
using MonitorIntegracaoFusion.Configuration;
using MonitorIntegracaoFusion.Helpers;
using MonitorIntegracaoFusion.Infrastructure.MU;
using MonitorIntegracaoFusion.Stubs;
using Serilog;
using System;
using System.Configuration;
using System.IO;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MonitorIntegracaoFusion.Tests
{
    [CollectionDefinition(Nome)]
    public class ColecaoMonitor : ICollectionFixture<AmbienteDeTeste>
    {
        /// <summary>
        /// Test classes must pass this same string to their Collection attribute, or they get no
        /// fixture.
        /// </summary>
        public const string Nome = "Monitor com os substitutos";
    }

    // Sobe os substitutos da API MU e do Fusion nas portas do App.config dos testes, numa pasta temporária
    // que vira a pasta de trabalho (logs, XML e canhotos), e monta os serviços como Program.Main monta.
    public sealed class AmbienteDeTeste : IAsyncLifetime
    {
        /// <summary>
        /// Saved so DisposeAsync can move the process back out of Pasta before deleting it.
        /// </summary>
        private string _pastaOriginal;

        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so each run gets a folder of its
        /// own.
        /// </summary>
        public string Pasta { get; } = Path.Combine(Path.GetTempPath(), "monitor-fusion-testes-" + Guid.NewGuid().ToString("N"));
        public Servidores Servidores { get; private set; }
        public IServiceProvider Provedor { get; private set; }

        public async Task InitializeAsync()
        {
            Directory.CreateDirectory(Path.Combine(Pasta, "canhotos"));
            _pastaOriginal = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(Pasta);

            Servidores = await Servidores.IniciarAsync(ConfigurationManager.AppSettings["apiMU"],
                ConfigurationManager.AppSettings["webServiceRoteirizacao"], Path.Combine(Pasta, "estado"));

            Provedor = DependencyInjectionConfig.ResolveDependencies(new ServiceCollection()).BuildServiceProvider();
            // The provider must be built first, because these three services are resolved from it.
            ElmahErrorWriter.SetInterfaces(Servico<IMapper>(), Servico<IMURepository>(), Servico<ILogger>());
        }

        /// <summary>
        /// GetRequiredService throws InvalidOperationException when the type is not registered,
        /// rather than returning null.
        /// </summary>
        public T Servico<T>() => Provedor.GetRequiredService<T>();

        // Volta os substitutos aos dados de stubs/StandIns/dados e obtém um token, como a partida do serviço.
        public void Preparar()
        {
            Servidores.Reiniciar();
            Servico<ITokenService>().ObterTokenApiMU();
        }

        // Um XML do monitor novo, criado pela verificação da partida, com as oito integrações desligadas.
        public XmlMonitorIntegracaoFusionWriter NovoXmlDoMonitor()
        {
            var pastaXml = Path.Combine(Pasta, "xml");
            // Removing the whole xml folder makes Check build the file from nothing.
            if (Directory.Exists(pastaXml)) Directory.Delete(pastaXml, true);
            var escritor = new XmlMonitorIntegracaoFusionWriter();
            escritor.SetLogger(Servico<ILogger>());
            escritor.Check();
            return escritor;
        }

        // Cada integração como a thread do GerenciadorThreads a chama, com OnFinalizar inscrito.
        public bool EnviarTransportadoras()
        {
            var sucesso = false;
            var servico = Servico<ITransportadorasService>();
            // The handler writes the captured local, which is read as soon as the call returns. If
            // OnFinalizar has not fired by then, the result stays false.
            servico.OnFinalizar += (ok, _) => sucesso = ok;
            servico.EnviarTransportadorasFusion(null);
            return sucesso;
        }

        public void EnviarPedidos() => Executar<IPedidosService>(s => s.OnFinalizar += () => { }, s => s.EnviarPedidos());
        public void BuscarCargasRoteirizadas() => Executar<IBuscaCargasRoteirizadasService>(s => s.OnFinalizar += () => { }, s => s.BuscarCargasRoteirizadas());
        public void EnviarNotas() => Executar<IEnvioNotasService>(s => s.OnFinalizar += () => { }, s => s.EnviarNotas());
        public void ExcluirNotasCarga() => Executar<IExcluirNotaCargaService>(s => s.OnFinalizar += () => { }, s => s.ExcluirNotasCarga());
        public void ExcluirPedidosCarga() => Executar<IExcluirPedidoCargaService>(s => s.OnFinalizar += () => { }, s => s.ExcluirPedidosCarga());
        public void ObterEventos() => Executar<IObterEventosRoteirizadorService>(s => s.OnFinalizar += () => { }, s => s.ObterEventosRoteirizador());
        public void ProcessarEventos() => Executar<IProcessarEventosRoteirizadorService>(s => s.OnFinalizar += () => { }, s => s.ProcessarEventosRoteirizador());

        /// <summary>
        /// Subscribes before running, so the handler is in place before the service can raise
        /// OnFinalizar.
        /// </summary>
        private void Executar<T>(Action<T> inscrever, Action<T> executar)
        {
            var servico = Servico<T>();
            inscrever(servico);
            executar(servico);
        }

        public async Task DisposeAsync()
        {
            await Servidores.DisposeAsync();
            // The log is closed and the current directory restored before Pasta is deleted, so
            // nothing this fixture set up still points into it.
            Log.CloseAndFlush();
            Directory.SetCurrentDirectory(_pastaOriginal);
            Directory.Delete(Pasta, true);
        }
    }
}
