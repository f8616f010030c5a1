// Substituto (stand-in) do web service SOAP do Fusion (roteirizador): o estado em memória que o arquivo
// de carga dados/fusion.json preenche ao iniciar e que os métodos de RotasFusion leem e alteram.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MonitorIntegracaoFusion.Stubs.Fusion
{
    public class EstadoFusion
    {
        public const string MontagemCarga = "T10_ROMANEIO_MONTAGEM_CARGA";

        public MU.Usuario Usuario { get; set; }
        public int ProximoSeqVeiculo { get; set; } = 1;
        public int ProximoIdEvento { get; set; } = 100;
        public Dictionary<string, JObject> Veiculos { get; set; } = new Dictionary<string, JObject>();
        public Dictionary<string, JObject> Pedidos { get; set; } = new Dictionary<string, JObject>();
        public List<CargaFusion> Cargas { get; set; } = new List<CargaFusion>();
        public List<EventoEmitido> Eventos { get; set; } = new List<EventoEmitido>();
        public List<JObject> RetornosIntegracao { get; set; } = new List<JObject>();

        public static EstadoFusion Carregar(string arquivoSeed)
        {
            var estado = JsonConvert.DeserializeObject<EstadoFusion>(File.ReadAllText(arquivoSeed));
            estado.Cargas.Where(c => c.CargaErp != null).ToList().ForEach(estado.EmitirEventos);
            return estado;
        }

        public void Salvar(string pasta)
        {
            Directory.CreateDirectory(pasta);
            File.WriteAllText(Path.Combine(pasta, "fusion.json"), JsonConvert.SerializeObject(this, Formatting.Indented));
        }

        // Último pedido_erp ("pedido-remessa") recebido para o número do pedido.
        public JObject Pedido(int numero) => Pedidos.Values.LastOrDefault(p => ((string)p["pedido_erp"]).Split('-')[0] == numero.ToString());

        public CargaFusion Carga(int id) => Cargas.FirstOrDefault(c => c.Id == id);

        // A carga está na fila de integração quando a etapa atual pode ser enviada ao ERP: a montagem, quando
        // todos os pedidos foram recebidos com podeformarcarga "S" (ou as cargas unidas já têm número no ERP);
        // as etapas seguintes, assim que o ERP confirmou a anterior.
        public bool NaFila(CargaFusion carga)
        {
            if (carga.Inconsistencia != null || carga.EtapaAtual >= carga.Etapas.Count)
                return false;
            if (carga.EtapaAtual > 0)
                return true;
            if (carga.Unidas.Count > 0)
                return carga.Unidas.All(id => Carga(id)?.CargaErp != null);
            return carga.Pedidos.All(numero => (string)Pedido(numero)?["podeformarcarga"] == "S");
        }

        public string CargasErp(CargaFusion carga) =>
            carga.Unidas.Count > 0 ? string.Join(",", carga.Unidas.Select(id => Carga(id).CargaErp)) : carga.CargaErp;

        public void EmitirEventos(CargaFusion carga)
        {
            foreach (var evento in carga.Eventos)
            {
                var pedido = evento.Pedido > 0 ? Pedido(evento.Pedido) : null;
                Eventos.Add(new EventoEmitido
                {
                    Id = ProximoIdEvento++,
                    Carga = carga.Id,
                    PedidoRemessa = (string)pedido?["pedido_erp"] ?? string.Empty,
                    Cliente = (string)pedido?["codigo_cliente"] ?? "0",
                    CargaErp = CargasErp(carga),
                    Seed = evento
                });
            }
        }
    }

    public class CargaFusion
    {
        public int Id { get; set; }
        public string CodigoVeiculo { get; set; }
        public string Placa { get; set; }
        public string Motorista { get; set; }
        public string Destino { get; set; }
        public List<int> Pedidos { get; set; } = new List<int>();
        public List<int> Unidas { get; set; } = new List<int>();
        public List<string> Etapas { get; set; } = new List<string>();
        public int EtapaAtual { get; set; }
        public string CargaErp { get; set; }
        public string Inconsistencia { get; set; }
        public List<EventoSeed> Eventos { get; set; } = new List<EventoSeed>();
    }

    public class EventoSeed
    {
        public string Tipo { get; set; }
        public string Descricao { get; set; }
        public int Pedido { get; set; }
        public bool Foto { get; set; }
        public int MotivoDevolucao { get; set; }
        public string ObservacaoMotorista { get; set; }
        public DateTime DataRegistro { get; set; }
        public List<ItemDevolvido> ItensDevolvidos { get; set; } = new List<ItemDevolvido>();
    }

    public class ItemDevolvido
    {
        public string CodigoProduto { get; set; }
        public decimal Quantidade { get; set; }
    }

    public class EventoEmitido
    {
        public int Id { get; set; }
        public int Carga { get; set; }
        public string PedidoRemessa { get; set; }
        public string Cliente { get; set; }
        public string CargaErp { get; set; }
        public EventoSeed Seed { get; set; }
    }
}
