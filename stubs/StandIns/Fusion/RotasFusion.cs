// Substituto (stand-in) do web service SOAP do Fusion (roteirizador): só os seis métodos que FusionRepository
// chama, cada resposta calculada do estado em memória (EstadoFusion) e devolvida num envelope SOAP, com o JSON
// numa linha dentro de <resParam xsi:type="xsd:string">, como SoapClient lê.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace MonitorIntegracaoFusion.Stubs.Fusion
{
    public static class RotasFusion
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";
        private static readonly XNamespace Urn = "urn:myInputNamespace";

        public static void Mapear(WebApplication app, string caminho, Func<EstadoFusion> estadoAtual, string pastaEstado)
        {
            var foto = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "dados", "canhoto.jpg"));
            app.MapGet("/fotos/{id}.jpg", (int id) => estadoAtual().Eventos.Any(e => e.Id == id && e.Seed.Foto)
                ? Results.Bytes(foto, "image/jpeg") : Results.NotFound());

            app.MapPost(caminho, async (HttpContext contexto) =>
            {
                var estado = estadoAtual();
                var envelope = await XDocument.LoadAsync(contexto.Request.Body, LoadOptions.None, CancellationToken.None);
                var chamada = envelope.Root.Element(Soap + "Body")?.Elements().FirstOrDefault();
                var metodo = chamada?.Name.LocalName;
                string Parametro(string nome) => chamada?.Element(Urn + nome)?.Value;

                if (Parametro("login") != estado.Usuario.Login || Parametro("senha") != estado.Usuario.Senha)
                    return Falha(metodo, "Login ou senha inválidos.");
                if (metodo == null || !Metodos.TryGetValue(metodo, out var tratar))
                    return Falha(metodo, $"Método {metodo} inexistente.");

                var dados = Parametro("array_dados");
                var requisicao = new Requisicao(Parametro, string.IsNullOrWhiteSpace(dados) ? null : JToken.Parse(dados.Replace("&#34", "\\\"")));
                string resposta;
                lock (estado)
                {
                    try
                    {
                        resposta = tratar(estado, requisicao, $"{contexto.Request.Scheme}://{contexto.Request.Host}");
                    }
                    catch (Exception ex)
                    {
                        return Falha(metodo, ex.ToString());
                    }
                    if (requisicao.Mudancas.Count > 0)
                        estado.Salvar(pastaEstado);
                }

                Console.WriteLine($"[Fusion] {metodo}");
                requisicao.Mudancas.ForEach(m => Console.WriteLine("     " + m));
                return Envelope(new XElement(Urn + metodo + "Response", new XAttribute(XNamespace.Xmlns + "ns1", Urn),
                    new XElement("resParam", new XAttribute(Xsi + "type", "xsd:string"), resposta)), 200);
            });
        }

        private static IResult Falha(string metodo, string mensagem)
        {
            Console.WriteLine($"[Fusion] {metodo} -> falha: {mensagem}");
            return Envelope(new XElement(Soap + "Fault", new XElement("faultcode", "SOAP-ENV:Client"), new XElement("faultstring", mensagem)), 500);
        }

        private static IResult Envelope(XElement corpo, int status)
        {
            var documento = new XDocument(new XDeclaration("1.0", "UTF-8", null), new XElement(Soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "SOAP-ENV", Soap), new XAttribute(XNamespace.Xmlns + "xsi", Xsi),
                new XAttribute(XNamespace.Xmlns + "xsd", "http://www.w3.org/2001/XMLSchema"),
                new XElement(Soap + "Body", corpo)));
            return Results.Content(documento.Declaration + documento.ToString(SaveOptions.DisableFormatting), "text/xml; charset=utf-8", null, status);
        }

        private static readonly Dictionary<string, Func<EstadoFusion, Requisicao, string, string>> Metodos = new Dictionary<string, Func<EstadoFusion, Requisicao, string, string>>
        {
            ["sendVeiculos"] = (e, r, _) => SendVeiculos(e, r),
            ["saveEntregaServico"] = (e, r, _) => SaveEntregaServico(e, r),
            ["getIntErp"] = (e, r, _) => GetIntErp(e),
            ["setIntErp"] = (e, r, _) => SetIntErp(e, r),
            ["obtemEventos"] = ObtemEventos,
            ["obtemEventosItensDevolvidos"] = (e, r, _) => ObtemEventosItensDevolvidos(e, r),
        };

        private static string SendVeiculos(EstadoFusion estado, Requisicao r)
        {
            var sucessos = new List<string>();
            var erros = new List<string>();
            var veiculos = r.Corpo as JArray ?? new JArray();
            for (var i = 0; i < veiculos.Count; i++)
            {
                var veiculo = (JObject)veiculos[i];
                var codigo = (string)veiculo["codigo_erp"];
                if (string.IsNullOrWhiteSpace(codigo) || string.IsNullOrWhiteSpace((string)veiculo["descricao"]))
                {
                    erros.Add($"{i}<br>Veículo sem {(string.IsNullOrWhiteSpace(codigo) ? "codigo_erp" : "descricao")}.");
                    continue;
                }

                var seq = (int?)veiculo["seq_id"] > 0 ? (int)veiculo["seq_id"] : estado.ProximoSeqVeiculo++;
                veiculo["seq_id"] = seq;
                estado.Veiculos[codigo] = veiculo;
                sucessos.Add(seq.ToString());
                r.Mudou($"veículo {codigo} ({veiculo["descricao"]}) gravado com seq_id {seq}");
            }
            return JsonConvert.SerializeObject(new { success = sucessos, errors = erros });
        }

        private static string SaveEntregaServico(EstadoFusion estado, Requisicao r)
        {
            var sucessos = new List<string>();
            var erros = new List<string>();
            var detalhes = new List<object>();
            foreach (JObject pedido in r.Corpo as JArray ?? new JArray())
            {
                var codigo = (string)pedido["pedido_erp"];
                var itens = pedido["itens"] as JArray;
                var motivo = string.IsNullOrWhiteSpace(codigo) ? "Pedido sem pedido_erp."
                    : itens == null || itens.Count == 0 ? "Pedido sem itens."
                    : itens.Any(i => (decimal?)i["qtd"] is null or <= 0) ? "Item com quantidade igual a zero." : null;
                if (motivo != null)
                {
                    erros.Add($"Pedido {codigo}: {motivo}");
                    detalhes.Add(new { pedido = codigo ?? "0", descricao = motivo });
                    continue;
                }

                estado.Pedidos[codigo] = pedido;
                sucessos.Add(codigo);
                r.Mudou($"pedido {codigo} gravado: carga {pedido["carga"]}, nf {pedido["nf"]}, podeformarcarga {pedido["podeformarcarga"]}");
            }
            return JsonConvert.SerializeObject(new { success = sucessos, errors = erros, erro_detalhes = detalhes });
        }

        private static string GetIntErp(EstadoFusion estado) => JsonConvert.SerializeObject(estado.Cargas.Where(estado.NaFila).Select(c => new
        {
            CODIGO_INT = (c.Id * 10 + c.EtapaAtual).ToString(),
            TIPO_INT = c.Etapas[c.EtapaAtual],
            t10_id = c.Id.ToString(),
            t06_codigo_erp = c.CodigoVeiculo,
            placa = c.Placa,
            t05_nome = c.Motorista,
            t10_cargas_erp = estado.CargasErp(c),
            t10_carga_formada_erp = c.CargaErp,
            t10_destino = c.Destino,
            ENTREGAS = c.Pedidos.Select((numero, ordem) => new { t12_ordemEntrega = ordem + 1, t32_pedido_original = (string)estado.Pedido(numero)?["pedido_erp"] })
        }));

        private static string SetIntErp(EstadoFusion estado, Requisicao r)
        {
            var id = r.Inteiro("int_id") ?? 0;
            var carga = estado.Carga(id / 10);
            if (carga == null || carga.EtapaAtual != id % 10 || !estado.NaFila(carga))
                return $"{{\"erro\":\"Integração {id} não encontrada na fila.\"}}";

            var cargaErp = r.Texto("carga");
            var retorno = r.Texto("retorno_carga");
            estado.RetornosIntegracao.Add(JObject.FromObject(new { int_id = id, tipo = carga.Etapas[carga.EtapaAtual], carga = cargaErp, retorno_carga = retorno }));
            if (string.IsNullOrWhiteSpace(cargaErp) || cargaErp == "Erro")
            {
                carga.Inconsistencia = retorno;
                r.Mudou($"carga {carga.Id} inconsistente: {retorno}");
                return "OK";
            }

            var primeiroNumero = carga.CargaErp == null && carga.Unidas.Count == 0;
            carga.CargaErp = cargaErp;
            carga.EtapaAtual++;
            r.Mudou($"carga {carga.Id}: etapa {carga.Etapas[carga.EtapaAtual - 1]} confirmada com a carga ERP {cargaErp}");
            if (primeiroNumero)
                estado.EmitirEventos(carga);
            return "OK";
        }

        private static string ObtemEventos(EstadoFusion estado, Requisicao r, string enderecoProprio) => JsonConvert.SerializeObject(estado.Eventos
            .Where(e => e.Id > (r.Inteiro("idInicial") ?? 0)).OrderBy(e => e.Id).Select(e => new
            {
                t15_id = e.Id.ToString(),
                t15_romaneio_id = e.Carga,
                t15_tipo = e.Seed.Tipo,
                t15_descricao = e.Seed.Descricao,
                t32_seq_pedido_erp = e.PedidoRemessa,
                t15_data_registro = e.Seed.DataRegistro,
                t15_link_foto = e.Seed.Foto ? $"{enderecoProprio}/fotos/{e.Id}.jpg" : string.Empty,
                codigo_erp_motivo_devol_reent = e.Seed.MotivoDevolucao,
                t10_carga_formada_erp = e.CargaErp,
                t44_codigo_erp = e.Cliente,
                t15_obsMotorista = e.Seed.ObservacaoMotorista
            }));

        private static string ObtemEventosItensDevolvidos(EstadoFusion estado, Requisicao r) => JsonConvert.SerializeObject(estado.Eventos
            .Where(e => e.Id == r.Inteiro("idEvento") && e.Seed.ItensDevolvidos.Count > 0).Select(e => new
            {
                ENTREGA = new { t15_id = e.Id.ToString(), t15_descricao = e.Seed.Descricao, t15_tipo = e.Seed.Tipo, t15_data_registro = e.Seed.DataRegistro },
                ITENS_DEVOLVIDOS = e.Seed.ItensDevolvidos.Select(i => new { t17_codigo_produto_erp = i.CodigoProduto, t17_quantidade_devolvida = i.Quantidade })
            }));
    }
}
