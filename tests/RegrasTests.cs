using MonitorIntegracaoFusion.Application;
using MonitorIntegracaoFusion.Business.Interfaces;
using MonitorIntegracaoFusion.Infrastructure.MU;
using MonitorIntegracaoFusion.Infrastructure.MU.DTO;
using MonitorIntegracaoFusion.Stubs.MU;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace MonitorIntegracaoFusion.Tests
{
    // As regras, os ramos e os caminhos de erro em que as integrações se apoiam.
    [Collection(ColecaoMonitor.Nome)]
    public class RegrasTests
    {
        /// <summary>
        /// Same status ids as in IntegracoesTests.
        /// </summary>
        private const int Enviado = 38619, ProcessadoComErro = 38621;
        private readonly AmbienteDeTeste _ambiente;

        public RegrasTests(AmbienteDeTeste ambiente)
        {
            _ambiente = ambiente;
            _ambiente.Preparar();
        }

        private JObject PedidoFusion(string pedidoRemessa) => _ambiente.Servidores.Fusion.Pedidos[pedidoRemessa];

        /// <summary>
        /// Path is logs/&lt;integracao&gt;/dd_MM_yyyy.txt under Pasta, for the current day.
        /// </summary>
        private string ArquivoDeLog(string integracao) =>
            Path.Combine(_ambiente.Pasta, "logs", integracao, DateTime.Now.ToString("dd/MM/yyyy").Replace("/", "_") + ".txt");

        private string UltimaLinhaDoLog(string integracao) => File.ReadLines(ArquivoDeLog(integracao)).Last();

        /// <summary>
        /// Single throws if the code and pedido match none or several events.
        /// </summary>
        private JObject Evento(int codigo, int pedido) => _ambiente.Servidores.MU.Eventos.Single(e => (int)e["CodigoEvento"] == codigo && (int)e["NumeroPedido"] == pedido);

        [Fact]
        public void EnviarPedidos_AgrupaItensDoMesmoProduto_CalculaTotais_E_DefineRestricaoDeTransporte()
        {
            _ambiente.EnviarPedidos();

            // Pedido 1003: P-300 em duas linhas (1 x 40 com desconto unitário 2; 2 x 40 com desconto unitário 2, desconto geral 6 e frete 3).
            var pedido = PedidoFusion("1003-1");
            var item = Assert.Single((JArray)pedido["itens"]);
            Assert.Equal(3m, (decimal)item["qtd"]);
            // 1 + 2 units at 40 - 2 = 38 gives 114. Minus the general discount 6 plus freight 3
            // gives 111, and 111 / 3 = 37 per unit.
            Assert.Equal(37m, (decimal)item["preco"]);
            Assert.Equal(111m, (decimal)item["subtotal"]);
            Assert.Equal(4.5m, (decimal)item["peso"]);
            // The pedido's value equals the only item's subtotal.
            Assert.Equal(111m, (decimal)pedido["valor"]);
            Assert.Equal(0.3m, (decimal)pedido["cubagem"]);

            var restricoes = new Dictionary<string, string>
            {
                ["1001-1"] = "NORMAL", ["1002-1"] = "TRANSFERÊNCIA", ["1003-1"] = "TRANSBORDO", ["1004-1"] = "RETIRACD", ["1007-1"] = "DROPBOX"
            };
            Assert.All(restricoes, r => Assert.Equal(r.Value, (string)PedidoFusion(r.Key)["restricao_transp"]));
        }

        [Fact]
        public void EnviarPedidos_TiraDaObservacaoOsCaracteresQueQuebramOFusion_E_AsAspasDoEndereco()
        {
            _ambiente.EnviarPedidos();

            var pedido = PedidoFusion("1004-1");
            // The double space is where a removed character stood.
            Assert.Equal("01 - Loja Centro - Ana Vendas - Ligar antes portão azul  fundos", (string)pedido["obs"]);
            // The quote inside the street name is dropped.
            Assert.Equal("Rua DAjuda", (string)pedido["end_cliente"]);
        }

        [Fact]
        public void EnviarPedidos_PedidoQueFalhaNaMontagem_NaoVaiAoFusion_E_OsOutrosSeguem()
        {
            // Quantity zero makes only pedido 1002 fail during assembly.
            _ambiente.Servidores.MU.Pedido(1002).ListaProdutos[0].Dados["Quantidade"] = 0;

            _ambiente.EnviarPedidos();

            Assert.DoesNotContain(_ambiente.Servidores.Fusion.Pedidos.Keys, k => k.StartsWith("1002-"));
            Assert.DoesNotContain(_ambiente.Servidores.MU.ControlePedidos, c => c.NumeroPedido == 1002);
            // Exactly one Elmah error, and it names the failed pedido.
            Assert.Contains("1002", (string)Assert.Single(_ambiente.Servidores.MU.ElmahErrors)["Mensagem"]);
            Assert.True(_ambiente.Servidores.Fusion.Pedidos.ContainsKey("1001-1"));
        }

        [Fact]
        public void EnviarPedidos_MaisDeUmaPaginaAguardando_CadaPaginaUmaVez_E_ErroDaPrimeiraNaoViraSucesso()
        {
            // Uma página inteira de pedidos que falham na montagem (quantidade zero) fica na fila, à frente dos outros.
            var mu = _ambiente.Servidores.MU;
            var tamanhoPagina = int.Parse(ConfigurationManager.AppSettings["pageSize"]);
            var modelo = JsonConvert.SerializeObject(mu.Pedido(1002));
            // Inserted at index 0 so the whole first page consists of failing pedidos.
            mu.Pedidos.InsertRange(0, Enumerable.Range(1, tamanhoPagina).Select(i =>
            {
                // The JSON round trip gives each copy its own ListaProdutos, so setting the
                // quantity touches only that copy.
                var pedido = JsonConvert.DeserializeObject<Pedido>(modelo);
                // Numbers run from 2001 to 2000 + pageSize, clear of the pedidos in the data
                // files.
                pedido.NumeroPedido = 2000 + i;
                pedido.ListaProdutos[0].Dados["Quantidade"] = 0;
                return pedido;
            }));

            // If a page of failures were read again and again, the run would never end. The 60 s
            // limit turns that into a failure instead of a hung test.
            Assert.True(Task.Run(() => _ambiente.EnviarPedidos()).Wait(TimeSpan.FromSeconds(60)), "EnviarPedidos não terminou.");

            Assert.True(_ambiente.Servidores.Fusion.Pedidos.ContainsKey("1001-1"));
            // One error per inserted pedido shows each one was tried exactly once.
            Assert.Equal(tamanhoPagina, mu.ElmahErrors.Count);
            // The closing log line reports the error even though later pages succeed.
            Assert.Contains("concluída com ERRO!", UltimaLinhaDoLog("EnviarPedidos"));
        }

        [Fact]
        public void FusionRecusaPedido_ControleFicaComErro_E_ComOMotivoDoFusion()
        {
            var controle = _ambiente.Servidores.MU.ControlePedidos.Single(c => c.NumeroPedido == 1006);
            // Turning the stored quantity into 0 makes the Fusion reject the exclusion.
            controle.JsonEnviadoRoteirizador = controle.JsonEnviadoRoteirizador.Replace("\"qtd\":1", "\"qtd\":0");

            _ambiente.ExcluirPedidosCarga();

            Assert.Equal(ProcessadoComErro, controle.OidStatus);
            Assert.Contains("quantidade igual a zero", controle.Observacao);
            // The rejected exclusion leaves the pedido free to join a carga in the Fusion.
            Assert.Equal("S", (string)PedidoFusion("1006-1")["podeformarcarga"]);
        }

        [Fact]
        public void BuscarCargas_CargaSemMotorista_SinalizaInconsistenciaNoFusion_SemGerarCargaNoErp()
        {
            _ambiente.EnviarPedidos();
            // Na mesma execução, depois da 7005, vem o cancelamento da 7006, que dá certo.
            _ambiente.Servidores.Fusion.Carga(7006).EtapaAtual = 1;

            _ambiente.BuscarCargasRoteirizadas();

            Assert.Contains("Carga não possui transportadora e/ou motorista.", _ambiente.Servidores.Fusion.Carga(7005).Inconsistencia);
            Assert.DoesNotContain(_ambiente.Servidores.MU.Cargas, c => c.CargaRoteirizador == 7005);
            Assert.Equal(0, _ambiente.Servidores.MU.ControlePedidos.Single(c => c.NumeroPedido == 1007).IdRomaneioRoteirizador);
            var log = File.ReadLines(ArquivoDeLog("BuscarCargasRoteirizadas")).ToList();
            // The last summary line is the 7006 cancellation, which succeeds after 7005 failed.
            Assert.EndsWith("processada com SUCESSO.", log.Last(l => l.Contains("processada com")));
            Assert.Contains(log, l => l.Contains($"{Main._versaoMonitor} - Erro ao processar carga Fusion [Nº: 7005"));
            // The version prefix appears once per line, never twice.
            Assert.DoesNotContain(log, l => l.Contains($"{Main._versaoMonitor} - {Main._versaoMonitor} - "));
        }

        [Fact]
        public void BuscarCargas_EtapasSeguintes_UnidoComVariasCargasErp_TipoNaoTratado_E_Finalizado()
        {
            _ambiente.EnviarPedidos();

            // Three runs move the cargas through their stages. 7001 ends at stage 3.
            for (var i = 0; i < 3; i++)
                _ambiente.BuscarCargasRoteirizadas();

            var mu = _ambiente.Servidores.MU;
            // ToDictionary throws on a repeated int_id, so each return must be recorded once.
            var retornos = _ambiente.Servidores.Fusion.RetornosIntegracao.ToDictionary(r => (int)r["int_id"]);
            string CargaErp(int romaneio) => mu.Cargas.Single(c => c.CargaRoteirizador == romaneio).NumeroCarga.ToString();

            // A unification lists every ERP carga it merges, comma-separated: cargas 12 and 13
            // give "12,13".
            Assert.Equal($"{CargaErp(7002)},{CargaErp(7003)}", (string)retornos[70040]["carga"]);
            Assert.All(mu.ControlePedidos.Where(c => c.NumeroPedido == 1003 || c.NumeroPedido == 1004),
                c => { Assert.Equal(Enviado, c.OidStatus); Assert.Equal(7004, c.IdRomaneioRoteirizador); });
            Assert.EndsWith("Tipo Evento não tratado na integração", (string)retornos[70061]["retorno_carga"]);
            Assert.Equal(CargaErp(7001), (string)retornos[70012]["carga"]);
            Assert.Equal(3, _ambiente.Servidores.Fusion.Carga(7001).EtapaAtual);
        }

        [Fact]
        public void BuscarCargas_RoteirizadoQueAMuRecusa_NaoEFinalizadoNoFusion_E_ControleFicaComErro()
        {
            _ambiente.EnviarPedidos();
            _ambiente.BuscarCargasRoteirizadas();
            var mu = _ambiente.Servidores.MU;
            // Removing 1002 after the first run makes the MU call of the second run fail for carga
            // 7001.
            mu.Pedidos.Remove(mu.Pedido(1002));

            _ambiente.BuscarCargasRoteirizadas();

            // Still at stage 1: the carga is not finalized in the Fusion.
            Assert.Equal(1, _ambiente.Servidores.Fusion.Carga(7001).EtapaAtual);
            Assert.All(mu.ControlePedidos.Where(c => c.NumeroPedido == 1001),
                c => { Assert.Equal(ProcessadoComErro, c.OidStatus); Assert.Equal("Pedido 1002 não encontrado.", c.Observacao); });
            // A unificação 7004, que vem depois na mesma execução e dá certo, não apaga o erro da 7001.
            Assert.Contains("concluído com ERRO!", UltimaLinhaDoLog("BuscarCargasRoteirizadas"));
        }

        [Fact]
        public void ProcessarEventos_SemNotasDoRomaneio_EventoFicaNaFila_AteANotaSerEnviada()
        {
            _ambiente.EnviarPedidos();
            _ambiente.BuscarCargasRoteirizadas();
            _ambiente.ObterEventos();

            _ambiente.ProcessarEventos();
            var evento = _ambiente.Servidores.MU.Eventos.Single(e => (int)e["IdRomaneio"] == 7001);
            // No nota of romaneio 7001 has been sent yet, so the event stays queued.
            Assert.Equal(0, (int)evento["AdicionarControleRoteirizadorNotaFiscal"]);

            _ambiente.EnviarNotas();
            _ambiente.ProcessarEventos();
            Assert.Equal(1, (int)evento["AdicionarControleRoteirizadorNotaFiscal"]);
            Assert.Contains(_ambiente.Servidores.MU.HistoricosEntrega, h => (int)h["NumeroOrdem"] == 90002);
        }

        [Fact]
        public void ProcessarEventos_EmRota_E_Entregue_GravamHistorico_E_OCanhotoBaixadoDoFusion()
        {
            _ambiente.ObterEventos();

            _ambiente.ProcessarEventos();

            var mu = _ambiente.Servidores.MU;
            Assert.Contains(mu.HistoricosEntrega, h => (int)h["NumeroOrdem"] == 90001 && (string)h["Historico"] == "2 - Em rota");
            Assert.Contains(mu.HistoricosEntrega, h => (int)h["NumeroOrdem"] == 90000 && (string)h["Historico"] == "21 - Entregue");
            var canhoto = mu.Nota(90000).LinkImagemCanhoto;
            // The receipt path is relative to Pasta, and the file has the same bytes as
            // dados/canhoto.jpg.
            Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "dados", "canhoto.jpg")), File.ReadAllBytes(Path.Combine(_ambiente.Pasta, canhoto)));
            Assert.Equal(1, (int)Evento(21, 1000)["AtualizarCanhotoNotaFiscal"]);
        }

        [Fact]
        public void ProcessarEventos_Devolucoes_GravamSam_E_MotivoForaDoDeParaMarcaANota()
        {
            _ambiente.ObterEventos();

            _ambiente.ProcessarEventos();

            var mu = _ambiente.Servidores.MU;
            // The SAM occurrence for reason 501 holds exactly one product line.
            var devolucaoTotal = mu.OcorrenciasSam.Single(s => (int)s["OidMotivo"] == 501);
            var produto = Assert.Single((JArray)devolucaoTotal["ProdutosSam"]);
            Assert.Equal(("P-100", 10001, 1m), ((string)produto["CodigoProduto"], (int)produto["ItemPedido"], (decimal)produto["Quantidade"]));
            Assert.Equal(1, (int)Evento(10, 1000)["AdicionarOcorrenciaSAM"]);
            var controle = mu.ControleNotasFiscais.First(c => c.NumeroOrdem == 90000);
            Assert.Equal(ProcessadoComErro, controle.OidStatus);
            // Reason 999 has no mapping in the ERP, so the nota's control record carries the
            // error.
            Assert.Equal("Não foi encontrado o código motivo de devolução [999] no ERP.", controle.Observacao);
        }

        [Fact]
        public void ProcessarEventos_ConfirmacaoDeEntrega_ComExpedicaoConfirma_SemExpedicaoSaiDaFila()
        {
            _ambiente.ObterEventos();

            _ambiente.ProcessarEventos();

            var mu = _ambiente.Servidores.MU;
            Assert.Equal(new DateTime(2026, 12, 5, 9, 15, 0), mu.Nota(90000).EntregaConfirmadaEm);
            Assert.Null(mu.Nota(90001).EntregaConfirmadaEm);
            var semExpedicao = Evento(7, 1009);
            // Without an expedição, both flags go to 1, so the event leaves the queue without a
            // confirmation.
            Assert.Equal((1, 1), ((int)semExpedicao["ConfirmarEntregaExpedicao"], (int)semExpedicao["AdicionarControleRoteirizadorNotaFiscal"]));
            Assert.Contains("Expedição não está no tipo esperado", mu.ControleNotasFiscais.Single(c => c.NumeroOrdem == 90001).DescricaoEventoRoteirizador);
        }

        [Fact]
        public void MuRepository_TokenExpirado_ObtemNovoTokenETentaDeNovo()
        {
            var repositorio = _ambiente.Servico<IMURepository>();
            var tokens = _ambiente.Servidores.MU.Tokens;

            // A MU deixa de aceitar o token antes de cada chamada; a nova tentativa vai com um token novo,
            // também nas consultas que levam o token na URL.
            tokens.Clear();
            // With the token list empty, the first attempt is refused. The repository gets a token
            // and retries.
            var remessa = repositorio.GerarNumeroRemessa(new OrcamentoCargaDto { Orcamento = 1001 });
            Assert.False(remessa.HasError);
            Assert.Equal(1, remessa.Data.NumeroRemessa);
            tokens.Clear();
            Assert.Equal("canhotos", repositorio.ObterParametro("DIRETORIO_ARMAZENA_IMAGEM_CANHOTO_NF", 10).Data);
            tokens.Clear();
            Assert.True(repositorio.ObterCargasAguardandoRoteirizacao(1, 1).Data.HasEntities);
            // After the last Clear, only one token exists: each refused call takes one new token,
            // not several.
            Assert.Single(tokens);
        }

        [Fact]
        public void Servicos_ChamadosDeNovo_FechamOLogDaChamadaAnterior()
        {
            // Each name is the log folder of that service. For notas the folder is
            // EnviarNotasFiscais, not the method name.
            AoChamarDeNovo_ContinuaComOsMesmosArquivosAbertos<ITokenService>("Seguranca", s => { }, s => s.ObterTokenApiMU());
            AoChamarDeNovo_ContinuaComOsMesmosArquivosAbertos<ITransportadorasService>("EnviarTransportadoras", s => s.OnFinalizar += (sucesso, data) => { }, s => s.EnviarTransportadorasFusion(null));
            AoChamarDeNovo_ContinuaComOsMesmosArquivosAbertos<IPedidosService>("EnviarPedidos", s => s.OnFinalizar += () => { }, s => s.EnviarPedidos());
            AoChamarDeNovo_ContinuaComOsMesmosArquivosAbertos<IBuscaCargasRoteirizadasService>("BuscarCargasRoteirizadas", s => s.OnFinalizar += () => { }, s => s.BuscarCargasRoteirizadas());
            AoChamarDeNovo_ContinuaComOsMesmosArquivosAbertos<IEnvioNotasService>("EnviarNotasFiscais", s => s.OnFinalizar += () => { }, s => s.EnviarNotas());
            AoChamarDeNovo_ContinuaComOsMesmosArquivosAbertos<IExcluirNotaCargaService>("ExcluirNotaCarga", s => s.OnFinalizar += () => { }, s => s.ExcluirNotasCarga());
            AoChamarDeNovo_ContinuaComOsMesmosArquivosAbertos<IExcluirPedidoCargaService>("ExcluirPedidoCarga", s => s.OnFinalizar += () => { }, s => s.ExcluirPedidosCarga());
            AoChamarDeNovo_ContinuaComOsMesmosArquivosAbertos<IObterEventosRoteirizadorService>("ObterEventosRoteirizador", s => s.OnFinalizar += () => { }, s => s.ObterEventosRoteirizador());
            AoChamarDeNovo_ContinuaComOsMesmosArquivosAbertos<IProcessarEventosRoteirizadorService>("ProcessarEventosRoteirizador", s => s.OnFinalizar += () => { }, s => s.ProcessarEventosRoteirizador());
        }

        // O gerenciador de threads chama a mesma instância de cada serviço a cada intervalo.
        private void AoChamarDeNovo_ContinuaComOsMesmosArquivosAbertos<T>(string integracao, Action<T> inscrever, Action<T> chamar)
        {
            var servico = _ambiente.Servico<T>();
            inscrever(servico);
            // The first call sets the baseline of open handles. Two more calls must not raise it,
            // because a handle left open per call would show as growth.
            chamar(servico);
            var abertos = ArquivosAbertos(ArquivoDeLog(integracao));
            chamar(servico);
            chamar(servico);
            Assert.True(ArquivosAbertos(ArquivoDeLog(integracao)) <= abertos, $"{integracao} deixou aberto o log da chamada anterior.");
        }

        // Os descritores de arquivo deste processo (Linux) que apontam para o arquivo.
        private static int ArquivosAbertos(string arquivo) => new DirectoryInfo("/proc/self/fd").GetFileSystemInfos()
            .Count(descritor => { try { return descritor.LinkTarget == arquivo; } catch (IOException) { return false; } });

        [Fact]
        public void XmlMonitor_ArquivoVazio_RestauraOBackup()
        {
            var escritor = _ambiente.NovoXmlDoMonitor();
            // Logo depois de criado, antes de qualquer outra gravação, o backup já tem as integrações.
            File.WriteAllText(escritor.CarregarCaminhoCompletoArquivoXML(), string.Empty);
            // The empty file is restored from the backup. Every integration in it is disabled, so
            // this gives false.
            Assert.False(escritor.IsToBeExecuted("EnviarPedidos"));

            var uuid = Guid.NewGuid();
            // The update also refreshes the backup, so the second emptying must bring back this
            // uuid.
            escritor.UpdateUuid("EnviarPedidos", uuid);

            File.WriteAllText(escritor.CarregarCaminhoCompletoArquivoXML(), string.Empty);

            Assert.Equal(uuid, escritor.GetUuid("EnviarPedidos"));
            // The restored file on disk holds the uuid too, not just the value in memory.
            Assert.Contains(uuid.ToString(), File.ReadAllText(escritor.CarregarCaminhoCompletoArquivoXML()));
        }
    }
}
