using MonitorIntegracaoFusion.Application;
using MonitorIntegracaoFusion.Business.Interfaces;
using MonitorIntegracaoFusion.ThreadManager;
using Serilog;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace MonitorIntegracaoFusion.Tests
{
    // Uma prova por integração, com os serviços montados como Program.Main monta e os substitutos no ar;
    // o que se confere é o que a API MU e o Fusion gravaram.
    [Collection(ColecaoMonitor.Nome)]
    public class IntegracoesTests
    {
        private const int Enviado = 38619, ProcessadoComSucesso = 38620, ProcessadoComErro = 38621, ExcluidoComSucesso = 39849, SefazAutorizado = 39850;
        private readonly AmbienteDeTeste _ambiente;

        public IntegracoesTests(AmbienteDeTeste ambiente)
        {
            _ambiente = ambiente;
            // Runs once per test, because xUnit creates a new instance of this class for each
            // test.
            _ambiente.Preparar();
        }

        private MainDeTeste CriarMain() => new MainDeTeste(_ambiente);

        [Fact]
        public void Partida_ObtemToken_VerificaVersao_E_CriaXmlComAsOitoIntegracoes()
        {
            var xml = Path.Combine(_ambiente.Pasta, "xml", "MonitorIntegracaoFusion.xml");
            // Deleting the file makes StartUp create it, which is what the test checks.
            if (File.Exists(xml)) File.Delete(xml);
            // Preparar has already added one token, so the check counts from here instead of from
            // zero.
            var tokensAntes = _ambiente.Servidores.MU.Tokens.Count;
            var main = CriarMain();

            main.StartUp();
            main.Parar();

            Assert.Equal(tokensAntes + 1, _ambiente.Servidores.MU.Tokens.Count);
            var integracoes = XElement.Load(xml).Elements("Integracao").ToList();
            // Both sides are sorted, so order in the file doesn't matter. The file must hold
            // exactly one Nome for each enum member.
            Assert.Equal(Enum.GetNames(typeof(Enums.TipoIntegracao)).OrderBy(n => n), integracoes.Select(i => (string)i.Attribute("Nome")).OrderBy(n => n));
            Assert.All(integracoes, i => Assert.Equal("0", (string)i.Attribute("Habilitado")));
        }

        [Fact]
        public void Partida_ComApiMuAbaixoDaVersaoMinima_ParaComErro()
        {
            _ambiente.Servidores.MU.VersaoAplicacao = "5.64.2";

            // Assert.Throws<Exception> passes only when the thrown type is exactly
            // System.Exception, not a subclass.
            var erro = Assert.Throws<Exception>(() => CriarMain().StartUp());

            Assert.Contains("inferior a versão mínima", erro.Message);
        }

        [Fact]
        public void EnviarTransportadoras_GravaVeiculosNoFusion_E_ControlePorTransportadoraNaMu()
        {
            Assert.True(_ambiente.EnviarTransportadoras());

            // Only 001 and 002 end up with vehicles in Fusion. The third entry fails and is
            // recorded against transportadora 003.
            Assert.Equal(new[] { "001", "002" }, _ambiente.Servidores.Fusion.Veiculos.Keys.OrderBy(k => k));
            var controles = _ambiente.Servidores.MU.ControleTransportadoras.ToDictionary(c => c.CodigoTransportadora);
            Assert.Equal(Enviado, controles["001"].OidStatus);
            Assert.Equal(Enviado, controles["002"].OidStatus);
            // O erro do Fusion para o terceiro veículo da lista (índice 2) fica na transportadora 003.
            Assert.Equal(ProcessadoComErro, controles["003"].OidStatus);
            Assert.Equal("2<br>Veículo sem descricao.", controles["003"].Observacao);

            // Com o Fusion recusando o envio, a execução não conta como sucesso: a data da última execução com sucesso fica.
            _ambiente.Servidores.Fusion.Usuario.Senha = "outra";
            Assert.False(_ambiente.EnviarTransportadoras());
        }

        [Fact]
        public void EnviarPedidos_GeraRemessa_EnviaAoFusion_E_GravaControlePorItem()
        {
            _ambiente.EnviarPedidos();

            var fusion = _ambiente.Servidores.Fusion.Pedidos;
            Assert.Equal("S", (string)fusion["1001-1"]["podeformarcarga"]);
            var controles = _ambiente.Servidores.MU.ControlePedidos.Where(c => c.NumeroPedido == 1001).ToList();
            // One control record per order item, so order 1001 with items 10011 and 10012 gives
            // two records.
            Assert.Equal(new[] { 10011, 10012 }, controles.Select(c => c.IdItemPedido).OrderBy(i => i));
            Assert.All(controles, c => Assert.Equal(ProcessadoComSucesso, c.OidStatus));
            // Only the first record's JSON is checked, and it must carry the key Fusion stored the
            // order under.
            Assert.Contains("\"pedido_erp\":\"1001-1\"", controles[0].JsonEnviadoRoteirizador);
        }

        [Fact]
        public void BuscarCargasRoteirizadas_GeraCargaNoErp_EnviaItensParaConferencia_E_DevolveNumeroAoFusion()
        {
            // Cargas can only be routed from orders already sent, so the order step runs first.
            _ambiente.EnviarPedidos();

            _ambiente.BuscarCargasRoteirizadas();

            var carga = _ambiente.Servidores.MU.Cargas.Single(c => c.CargaRoteirizador == 7001);
            // The carga built for routed load 7001 lists orders 1001 and 1002 in that order.
            Assert.Equal(new[] { 1001, 1002 }, carga.Pedidos);
            Assert.Equal(new[] { 10011, 10012 }, _ambiente.Servidores.MU.Pedido(1001).ItensConferencia);
            Assert.All(_ambiente.Servidores.MU.ControlePedidos.Where(c => c.NumeroPedido == 1001),
                c => { Assert.Equal(Enviado, c.OidStatus); Assert.Equal(7001, c.IdRomaneioRoteirizador); });
            // The ERP carga number goes back to Fusion as text, so it is compared with ToString.
            Assert.Equal(carga.NumeroCarga.ToString(), _ambiente.Servidores.Fusion.Carga(7001).CargaErp);
        }

        [Fact]
        public void EnviarNotasFiscais_EnviaNotaDoPedidoRoteirizado_E_GravaControlePorItemDaNota()
        {
            _ambiente.EnviarPedidos();
            // Notes are sent only for orders that are routed into a carga, which the first two
            // steps set up.
            _ambiente.BuscarCargasRoteirizadas();

            _ambiente.EnviarNotas();

            var controles = _ambiente.Servidores.MU.ControleNotasFiscais.Where(c => c.NumeroOrdem == 90002).ToList();
            Assert.Equal(new[] { 3, 4 }, controles.Select(c => c.IDItemNotaFiscal).OrderBy(i => i));
            Assert.All(controles, c => { Assert.Equal(ProcessadoComSucesso, c.OidStatus); Assert.Equal(7001, c.IDRomaneioRoteirizador); });
            var pedido = _ambiente.Servidores.Fusion.Pedidos["1001-1"];
            Assert.Equal("1001", (string)pedido["nf"]);
            // After the note is sent, the Fusion order turns from "S" (set by the order step) to
            // "N", and its carga equals order 1001's ERP carga.
            Assert.Equal("N", (string)pedido["podeformarcarga"]);
            Assert.Equal(_ambiente.Servidores.MU.Pedido(1001).CargaERP, (int)pedido["carga"]);
            // Nota rejeitada pela SEFAZ não é enviada.
            Assert.DoesNotContain(_ambiente.Servidores.MU.ControleNotasFiscais, c => c.NumeroOrdem == 90003);
        }

        [Fact]
        public void ExcluirNotaCarga_TiraDaCargaNoFusion_E_AtualizaSituacaoDaNota()
        {
            // Runs straight on the data-file state, with no earlier step.
            _ambiente.ExcluirNotasCarga();

            Assert.Equal(ProcessadoComSucesso, _ambiente.Servidores.MU.ControleNotasFiscais.Single(c => c.NumeroOrdem == 90005).OidStatus);
            var pedido = _ambiente.Servidores.Fusion.Pedidos["1010-1"];
            // The Fusion order 1010-1 ends with carga 0 and podeformarcarga "N".
            Assert.Equal(0, (int)pedido["carga"]);
            Assert.Equal("N", (string)pedido["podeformarcarga"]);
        }

        [Fact]
        public void ExcluirPedidoCarga_EnviaExclusaoAoFusion_E_MarcaPedidoComoExcluido()
        {
            _ambiente.ExcluirPedidosCarga();

            Assert.Equal(ExcluidoComSucesso, _ambiente.Servidores.MU.ControlePedidos.Single(c => c.NumeroPedido == 1006).OidStatus);
            Assert.Equal("N", (string)_ambiente.Servidores.Fusion.Pedidos["1006-1"]["podeformarcarga"]);
        }

        [Fact]
        public void ObterEventosRoteirizador_GravaNaMuOsEventosDasCargasComNumeroNoErp()
        {
            // O texto do motorista com & e < chega à MU como o Fusion o mandou.
            var eventoFusion = _ambiente.Servidores.Fusion.Eventos.First();
            // The seeded event is changed before ObterEventos reads it, so the special characters
            // go through the whole path.
            eventoFusion.Seed.ObservacaoMotorista = "Portão azul & fundos <ligar>";

            _ambiente.ObterEventos();

            var eventos = _ambiente.Servidores.MU.Eventos;
            // Assert.Equal on sequences checks order too, so MU must hold the Fusion events in the
            // same order.
            Assert.Equal(_ambiente.Servidores.Fusion.Eventos.Select(e => e.Id), eventos.Select(e => (int)e["IdInternoEventoRoteirizador"]));
            Assert.All(eventos, e => { Assert.Equal(7000, (int)e["IdRomaneio"]); Assert.Equal(5000, (int)e["NumeroCarga"]); });
            // Only the event with code 21 is checked for its order number, 1000.
            Assert.Equal(1000, (int)eventos.Single(e => (int)e["CodigoEvento"] == 21)["NumeroPedido"]);
            Assert.Equal("Portão azul & fundos <ligar>", (string)eventos.Single(e => (int)e["IdInternoEventoRoteirizador"] == eventoFusion.Id)["ObservacaoMotorista"]);
        }

        [Fact]
        public void ProcessarEventosRoteirizador_SaidaParaEntrega_GravaHistoricoDeTodasAsNotas_E_CodigoNaoTratadoFicaNaFila()
        {
            // ProcessarEventos works on events already in MU, so they are fetched first.
            _ambiente.ObterEventos();

            _ambiente.ProcessarEventos();

            var mu = _ambiente.Servidores.MU;
            Assert.Equal(new[] { 90000, 90001 }, mu.HistoricosEntrega.Where(h => ((string)h["Historico"]).StartsWith("1 - ")).Select(h => (int)h["NumeroOrdem"]).OrderBy(n => n));
            // Events still marked 0 in this field are the ones left in the queue. Only code 3 may
            // remain.
            var naoProcessados = mu.Eventos.Where(e => (int)e["AdicionarControleRoteirizadorNotaFiscal"] == 0).Select(e => (int)e["CodigoEvento"]);
            Assert.Equal(new[] { 3 }, naoProcessados);
        }

        [Fact]
        public void GerenciadorThreads_RodaSoAIntegracaoHabilitada_E_AtualizaXmlAoFinalizar()
        {
            var escritor = _ambiente.NovoXmlDoMonitor();
            var arquivo = XElement.Load(escritor.CarregarCaminhoCompletoArquivoXML());
            // Only ExcluirPedidoCarga is enabled in the file, while the input below sets both
            // Executar flags to true. The XML is therefore what keeps ExcluirNotaCarga from
            // running.
            arquivo.Elements().Single(e => (string)e.Attribute("Nome") == "ExcluirPedidoCarga").SetAttributeValue("Habilitado", "1");
            arquivo.Save(escritor.CarregarCaminhoCompletoArquivoXML());
            var entrada = new GerenciadorThreadsInput
            {
                ExcluirPedidoCargaService = _ambiente.Servico<IExcluirPedidoCargaService>(),
                ExecutarExcluirPedidoCargaService = true,
                ExcluirNotaCargaService = _ambiente.Servico<IExcluirNotaCargaService>(),
                ExecutarExcluirNotaCargaService = true
            };
            var gerenciador = new GerenciadorThreads();
            // Executar is run on a separate thread so the test can poll the XML and stop it.
            var thread = new Thread(() => gerenciador.Executar(entrada, escritor));

            thread.Start();
            var relogio = Stopwatch.StartNew();
            // Waits until the XML reports a Uuid for ExcluirPedidoCarga or 30 s pass. At 100 ms
            // per sleep that is about 300 checks at most.
            while (escritor.GetUuid("ExcluirPedidoCarga") == Guid.Empty && relogio.Elapsed < TimeSpan.FromSeconds(30))
                Thread.Sleep(100);
            gerenciador.PararThreadsMonitor();
            // Joining makes the manager thread finish before the assertions run and before the
            // next test resets state.
            thread.Join();

            Assert.NotEqual(Guid.Empty, escritor.GetUuid("ExcluirPedidoCarga"));
            Assert.True(escritor.GetLastExecution("ExcluirPedidoCarga") > DateTime.Now.AddMinutes(-1));
            Assert.Equal(ExcluidoComSucesso, _ambiente.Servidores.MU.ControlePedidos.Single(c => c.NumeroPedido == 1006).OidStatus);
            // ExcluirNotaCarga never ran: it has no Uuid, and note 90005 keeps SefazAutorizado
            // rather than the ProcessadoComSucesso that running it gives.
            Assert.Equal(Guid.Empty, escritor.GetUuid("ExcluirNotaCarga"));
            Assert.Equal(SefazAutorizado, _ambiente.Servidores.MU.ControleNotasFiscais.Single(c => c.NumeroOrdem == 90005).OidStatus);
        }
    }

    // Application.Main como Program.Main a cria, com OnStop exposto para parar o gerenciador de threads.
    public class MainDeTeste : Main
    {
        /// <summary>
        /// Every service comes from the fixture's provider, and the nine leading flags are all
        /// passed as false.
        /// </summary>
        public MainDeTeste(AmbienteDeTeste ambiente)
            : base(false, false, false, false, false, false, false, false, false,
                  ambiente.Servico<ITokenService>(), ambiente.Servico<ITransportadorasService>(), ambiente.Servico<IPedidosService>(),
                  ambiente.Servico<IExcluirPedidoCargaService>(), ambiente.Servico<IEnvioNotasService>(), ambiente.Servico<IExcluirNotaCargaService>(),
                  ambiente.Servico<IBuscaCargasRoteirizadasService>(), ambiente.Servico<IObterEventosRoteirizadorService>(),
                  ambiente.Servico<IProcessarEventosRoteirizadorService>(), ambiente.Servico<ILogger>(), ambiente.Servico<IVerificarVersaoApiService>())
        {
            SetRodarTodasThreads();
        }

        public void Parar() => OnStop();
    }
}
