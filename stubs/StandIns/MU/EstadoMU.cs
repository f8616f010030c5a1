// Substituto (stand-in) da API MU, a API REST do ERP: o estado em memória que o arquivo de carga
// dados/mu.json preenche ao iniciar e que as rotas de RotasMU leem e alteram.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MonitorIntegracaoFusion.Stubs.MU
{
    public class EstadoMU
    {
        public const int StatusEnviado = 38619;
        public const int StatusProcessadoComSucesso = 38620;
        public const int StatusExcluidoComSucesso = 39849;

        public Usuario Usuario { get; set; }
        public string VersaoAplicacao { get; set; }
        public string VersaoDll { get; set; }
        public int ProximaCargaErp { get; set; }
        public List<string> Tokens { get; set; } = new List<string>();
        public List<Transportadora> Transportadoras { get; set; } = new List<Transportadora>();
        public List<ControleTransportadora> ControleTransportadoras { get; set; } = new List<ControleTransportadora>();
        public List<Pedido> Pedidos { get; set; } = new List<Pedido>();
        public List<ControlePedido> ControlePedidos { get; set; } = new List<ControlePedido>();
        public List<CargaErp> Cargas { get; set; } = new List<CargaErp>();
        public List<NotaFiscal> NotasFiscais { get; set; } = new List<NotaFiscal>();
        public List<ControleNotaFiscal> ControleNotasFiscais { get; set; } = new List<ControleNotaFiscal>();
        public List<JObject> Eventos { get; set; } = new List<JObject>();
        public List<JObject> HistoricosEntrega { get; set; } = new List<JObject>();
        public List<JObject> OcorrenciasSam { get; set; } = new List<JObject>();
        public List<Aditivo> Aditivos { get; set; } = new List<Aditivo>();
        public List<Parametro> Parametros { get; set; } = new List<Parametro>();
        public List<JObject> ElmahErrors { get; set; } = new List<JObject>();

        public static EstadoMU Carregar(string arquivoSeed) =>
            JsonConvert.DeserializeObject<EstadoMU>(File.ReadAllText(arquivoSeed));

        public void Salvar(string pasta)
        {
            Directory.CreateDirectory(pasta);
            File.WriteAllText(Path.Combine(pasta, "mu.json"), JsonConvert.SerializeObject(this, Formatting.Indented));
        }

        public Pedido Pedido(int numero) => Pedidos.FirstOrDefault(p => p.NumeroPedido == numero);

        public NotaFiscal Nota(int numeroOrdem) => NotasFiscais.FirstOrDefault(n => n.NumeroOrdem == numeroOrdem);

        public bool PedidoEnviadoComSucesso(int numeroPedido) => ControlePedidos.Any(c => c.NumeroPedido == numeroPedido
            && (c.OidStatus == StatusEnviado || c.OidStatus == StatusProcessadoComSucesso || c.OidStatus == StatusExcluidoComSucesso));

        public ControlePedido ControleRoteirizado(int numeroPedido) =>
            ControlePedidos.Where(c => c.NumeroPedido == numeroPedido && c.IdRomaneioRoteirizador > 0).OrderByDescending(c => c.Remessa).FirstOrDefault();

        public CargaErp CargaDoPedido(int numeroPedido) => Cargas.LastOrDefault(c => c.Pedidos.Contains(numeroPedido));
    }

    public class Usuario
    {
        public string Login { get; set; }
        public string Senha { get; set; }
    }

    public class Transportadora
    {
        public int Id { get; set; }
        public string Codigo { get; set; }
        public string Nome { get; set; }
        public DateTime CriadoEm { get; set; }
    }

    public class ControleTransportadora
    {
        public string CodigoTransportadora { get; set; }
        public int OidStatus { get; set; }
        public string Observacao { get; set; }
    }

    public class Pedido
    {
        public int NumeroPedido { get; set; }
        public int Remessa { get; set; }
        public int CargaERP { get; set; }
        public bool CanceladoNoErp { get; set; }
        public int? OrdemEntrega { get; set; }
        public string DestinoRoteirizador { get; set; }
        public List<int> ItensConferencia { get; set; } = new List<int>();
        public List<ProdutoPedido> ListaProdutos { get; set; } = new List<ProdutoPedido>();

        [JsonExtensionData]
        public IDictionary<string, JToken> Dados { get; set; } = new Dictionary<string, JToken>();
    }

    public class ProdutoPedido
    {
        public int IdItem { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> Dados { get; set; } = new Dictionary<string, JToken>();
    }

    public class ControlePedido
    {
        public int NumeroPedido { get; set; }
        public int Remessa { get; set; }
        public int IdItemPedido { get; set; }
        public int IdRomaneioRoteirizador { get; set; }
        public int OidStatus { get; set; }
        public string Observacao { get; set; }
        public string JsonEnviadoRoteirizador { get; set; }
    }

    public class CargaErp
    {
        public int NumeroCarga { get; set; }
        public int CargaRoteirizador { get; set; }
        public string CodigoTransportadora { get; set; }
        public string Placa { get; set; }
        public string NomeMotorista { get; set; }
        public List<int> Pedidos { get; set; } = new List<int>();
    }

    public class NotaFiscal
    {
        public int NumeroOrdem { get; set; }
        public string NumeroNotaFiscal { get; set; }
        public string SerieNotaFiscal { get; set; }
        public string ModeloNotaFiscal { get; set; }
        public int NumeroPedido { get; set; }
        public string CodigoFilial { get; set; }
        public int OidFilial { get; set; }
        public string SituacaoNFe { get; set; }
        public bool PossuiExpedicao { get; set; }
        public DateTime? EntregaConfirmadaEm { get; set; }
        public string LinkImagemCanhoto { get; set; }
        public List<ItemNota> Itens { get; set; } = new List<ItemNota>();
    }

    public class ItemNota
    {
        public string CodigoProduto { get; set; }
        public int IdItem { get; set; }
        public int ItemPedido { get; set; }
        public decimal Quantidade { get; set; }
    }

    public class ControleNotaFiscal
    {
        public int NumeroOrdem { get; set; }
        public int IDItemNotaFiscal { get; set; }
        public int OidStatus { get; set; }
        public string Observacao { get; set; }
        public string JsonEnviadoRoteirizador { get; set; }
        public int IDRomaneioRoteirizador { get; set; }
        public int CodigoEventoRoteirizador { get; set; }
        public int? IdEventoRoteirizador { get; set; }
        public string DescricaoEventoRoteirizador { get; set; }
    }

    public class Aditivo
    {
        public int OidDadoAdicional { get; set; }
        public int OidAditivo { get; set; }
        public int OidItem { get; set; }
        public string ValorTexto { get; set; }
    }

    public class Parametro
    {
        public string NomeInterno { get; set; }
        public int? OidFilial { get; set; }
        public string Valor { get; set; }
    }
}
