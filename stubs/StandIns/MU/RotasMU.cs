// Substituto (stand-in) da API MU, a API REST do ERP: só as rotas que MURepository chama, cada resposta
// calculada do estado em memória (EstadoMU). Toda rota, menos seguranca/autenticar e comum/obterversoes,
// exige um token emitido por ela, senão responde HTTP 401.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace MonitorIntegracaoFusion.Stubs.MU
{
    public static class RotasMU
    {
        private const int OidDadoAdicionalMotivoDevolucao = 39769;

        public static void Mapear(WebApplication app, Func<EstadoMU> estadoAtual, string pastaEstado)
        {
            app.Map("/api/{**rota}", async (HttpContext contexto, string rota) =>
            {
                var chave = contexto.Request.Method.ToUpperInvariant() + " " + string.Join("/", (rota ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();
                var estado = estadoAtual();
                if (!Rotas.TryGetValue(chave, out var tratar))
                    return Resposta(contexto, 404, Erro($"Rota não encontrada: {chave}"));

                var token = contexto.Request.Query["token"].FirstOrDefault();
                if (!RotasPublicas.Contains(chave) && !estado.Tokens.Contains(token))
                {
                    Console.WriteLine($"[MU] {chave} -> 401 (token inválido)");
                    return Resposta(contexto, 401, Erro("Token inválido ou expirado."));
                }

                var corpoTexto = await new StreamReader(contexto.Request.Body).ReadToEndAsync();
                var requisicao = new Requisicao(nome => Requisicao.ParametroDaQuery(contexto.Request.Query, nome),
                    string.IsNullOrWhiteSpace(corpoTexto) ? null : JToken.Parse(corpoTexto));

                object resposta;
                lock (estado)
                {
                    try
                    {
                        resposta = tratar(estado, requisicao);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[MU] {chave} -> 500: {ex}");
                        return Resposta(contexto, 500, Erro(ex.Message));
                    }
                    if (requisicao.Mudancas.Count > 0)
                        estado.Salvar(pastaEstado);
                }

                Console.WriteLine($"[MU] {chave}{contexto.Request.QueryString.Value?.Replace(token ?? "\0", "***")}");
                requisicao.Mudancas.ForEach(m => Console.WriteLine("     " + m));
                return Resposta(contexto, 200, resposta);
            });
        }

        private static IResult Resposta(HttpContext contexto, int status, object corpo) =>
            Results.Content(JsonConvert.SerializeObject(corpo), "application/json", null, status);

        private static object Ok(object dados) => new { HasError = false, Error = (object)null, Data = dados };

        private static object Erro(string mensagem) => new { HasError = true, Error = new { UserMessage = mensagem } };

        private static object ErroGenerico(string mensagem) => new { Error = mensagem, ErrorType = "Validacao", ErrorMessage = mensagem };

        private static object Paginar<T>(IEnumerable<T> linhas, int? pagina, int? tamanho)
        {
            var lista = linhas.ToList();
            var tamanhoPagina = tamanho > 0 ? tamanho.Value : 10;
            var paginaAtual = pagina > 0 ? pagina.Value : 1;
            var paginas = (lista.Count + tamanhoPagina - 1) / tamanhoPagina;
            return new
            {
                Entities = lista.Skip((paginaAtual - 1) * tamanhoPagina).Take(tamanhoPagina).ToList(),
                ActualPage = paginaAtual,
                IsLastPage = paginaAtual >= paginas,
                PageCount = paginas,
                PageSize = tamanhoPagina,
                RowsCount = lista.Count,
                StartIndex = (paginaAtual - 1) * tamanhoPagina
            };
        }

        private static readonly HashSet<string> RotasPublicas = new HashSet<string> { "POST seguranca/autenticar", "GET comum/obterversoes" };

        private static readonly Dictionary<string, Func<EstadoMU, Requisicao, object>> Rotas = new Dictionary<string, Func<EstadoMU, Requisicao, object>>
        {
            ["POST seguranca/autenticar"] = Autenticar,
            ["GET comum/obterversoes"] = (e, r) => new { e.VersaoAplicacao, e.VersaoDll },
            ["GET comum/obterdatahorabancodedados"] = (e, r) => Ok(DateTime.Now),
            ["GET comum/parametro"] = ObterParametro,
            ["POST elmaherror"] = GravarElmahError,
            ["GET transportadora"] = ObterTransportadoras,
            ["POST controleroteirizadortransportadora/gravar"] = GravarControleTransportadora,
            ["GET orcamentointegracao/cargasaguardandoroteirizacao"] = (e, r) =>
                Ok(Paginar(e.Pedidos.Where(p => !e.PedidoEnviadoComSucesso(p.NumeroPedido)), r.Inteiro("numeroPagina"), r.Inteiro("tamanhoPagina"))),
            ["POST orcamentointegracao/gerarnumeroremessa"] = GerarNumeroRemessa,
            ["POST controleroteirizadorpedido/gravar"] = GravarControlePedido,
            ["GET controleroteirizadorpedido/obterporpedido"] = ObterControlePedidos,
            ["GET controleroteirizadorpedido/obterporpedidoeitem"] = ObterControlePedidos,
            ["POST controleroteirizadorpedido/atualizarstatusporpedidoremessa"] = AtualizarStatusPorPedidoRemessa,
            ["GET controleroteirizadorpedido/obterpedidoscandidatosaexclusao"] = ObterPedidosCandidatosAExclusao,
            ["POST orcamentointegracao/atualizarcarga"] = AtualizarCarga,
            ["POST orcamentointegracao/atualizardadoscargaroteirizador"] = AtualizarDadosCargaRoteirizador,
            ["POST venda/orcamento/enviaritemconferencia"] = EnviarItemConferencia,
            ["GET notafiscalsaida/roteirizadas"] = ObterNotasRoteirizadas,
            ["POST controleroteirizadornotafiscal/gravar"] = GravarControleNotaFiscal,
            ["GET controleroteirizadornotafiscal/pornota"] = ObterControlePorNota,
            ["POST controleroteirizadornotafiscal/atualizarstatuspornota"] = AtualizarStatusPorNota,
            ["POST controleroteirizadornotafiscal/atualizarevento"] = AtualizarEventoNotas,
            ["GET eventoroteirizador/obteridultimoevento"] = (e, r) =>
                Ok(e.Eventos.Select(ev => (int)ev["IdInternoEventoRoteirizador"]).DefaultIfEmpty(0).Max()),
            ["POST eventoroteirizador/eventoroteirizador"] = GravarEvento,
            ["GET eventoroteirizador/listareventosnaoprocessados"] = (e, r) => Ok(e.Eventos.Where(ev => !(bool)ev["Erro"]
                && (int)ev["IdRomaneio"] > 0 && (int)ev["AdicionarControleRoteirizadorNotaFiscal"] == 0).ToList()),
            ["POST fiscal/historicocontroleentrega/adicionar"] = AdicionarHistoricoEntrega,
            ["POST fiscal/atualizarcanhotonotafiscal"] = AtualizarCanhoto,
            ["POST fiscal/confirmarentregaexpedicao"] = ConfirmarEntregaExpedicao,
            ["POST sam/gravar"] = GravarSam,
            ["GET aditivo/obteraditivospordadoadicional"] = (e, r) => Ok(e.Aditivos
                .Where(a => a.OidDadoAdicional == r.Inteiro("OidDadoAdicional") && a.OidItem == r.Inteiro("OidItem"))
                .Select(a => new { a.OidAditivo, a.OidItem, a.ValorTexto }).ToList()),
        };

        private static object Autenticar(EstadoMU estado, Requisicao r)
        {
            if ((string)r.Corpo?["Usuario"] != estado.Usuario.Login || (string)r.Corpo?["Senha"] != estado.Usuario.Senha)
                return new { Error = "Usuário ou senha inválidos.", ErrorType = "Autenticacao" };

            var token = Guid.NewGuid().ToString("N");
            estado.Tokens.Add(token);
            r.Mudou($"token emitido para {(string)r.Corpo["Estacao"]}");
            return new { Token = token, Expiracao = DateTime.Now.AddDays(1) };
        }

        private static object ObterParametro(EstadoMU estado, Requisicao r)
        {
            var parametro = estado.Parametros.FirstOrDefault(p => p.NomeInterno == r.Texto("nomeInterno") && p.OidFilial == r.Inteiro("oidItem"));
            return parametro != null ? parametro.Valor : ErroGenerico($"Parâmetro {r.Texto("nomeInterno")} não encontrado para a filial {r.Texto("oidItem")}.");
        }

        private static object GravarElmahError(EstadoMU estado, Requisicao r)
        {
            var erro = (JObject)r.Corpo;
            erro["Id"] = estado.ElmahErrors.Count + 1;
            estado.ElmahErrors.Add(erro);
            r.Mudou($"ElmahError {erro["Id"]}: {erro["Mensagem"]}");
            return Ok(erro["Id"].ToString());
        }

        private static object ObterTransportadoras(EstadoMU estado, Requisicao r)
        {
            var criadoEm = DateTime.TryParse(r.Texto("CriadoEm"), out var data) ? data : DateTime.MinValue;
            return Ok(estado.Transportadoras.Where(t => t.CriadoEm > criadoEm).Select(t => new { t.Id, t.Codigo, t.Nome }).ToList());
        }

        private static object GravarControleTransportadora(EstadoMU estado, Requisicao r)
        {
            var controle = r.Ler<ControleTransportadora>();
            if (!estado.Transportadoras.Any(t => t.Codigo == controle.CodigoTransportadora))
                return Erro($"Transportadora {controle.CodigoTransportadora} não encontrada.");

            estado.ControleTransportadoras.RemoveAll(c => c.CodigoTransportadora == controle.CodigoTransportadora);
            estado.ControleTransportadoras.Add(controle);
            r.Mudou($"ControleRoteirizadorTransportadora {controle.CodigoTransportadora}: status {controle.OidStatus} - {controle.Observacao}");
            return Ok(true);
        }

        private static object GerarNumeroRemessa(EstadoMU estado, Requisicao r)
        {
            var numero = (int)r.Corpo["Orcamento"];
            var pedido = estado.Pedido(numero);
            if (pedido == null)
                return Erro($"Pedido {numero} não encontrado.");

            pedido.Remessa++;
            r.Mudou($"pedido {numero}: remessa {pedido.Remessa}");
            return Ok(new { NumeroOrcamento = numero, NumeroRemessa = pedido.Remessa });
        }

        private static object GravarControlePedido(EstadoMU estado, Requisicao r)
        {
            var controle = r.Ler<ControlePedido>();
            if (estado.Pedido(controle.NumeroPedido) == null)
                return Erro($"Pedido {controle.NumeroPedido} não encontrado.");

            estado.ControlePedidos.RemoveAll(c => c.NumeroPedido == controle.NumeroPedido && c.Remessa == controle.Remessa && c.IdItemPedido == controle.IdItemPedido);
            estado.ControlePedidos.Add(controle);
            r.Mudou($"ControleRoteirizadorPedido {controle.NumeroPedido}-{controle.Remessa} item {controle.IdItemPedido}: status {controle.OidStatus}");
            return Ok(true);
        }

        private static object ObterControlePedidos(EstadoMU estado, Requisicao r) => Ok(Paginar(estado.ControlePedidos
            .Where(c => (r.Inteiro("OidStatus") == null || c.OidStatus == r.Inteiro("OidStatus"))
                && (r.Inteiro("NumeroPedido") == null || c.NumeroPedido == r.Inteiro("NumeroPedido"))
                && (r.Inteiro("Remessa") == null || c.Remessa == r.Inteiro("Remessa"))
                && (r.Inteiro("IdItemPedido") == null || c.IdItemPedido == r.Inteiro("IdItemPedido")))
            .OrderBy(c => c.NumeroPedido).ThenBy(c => c.Remessa).ThenBy(c => c.IdItemPedido),
            r.Inteiro("numeroPagina"), r.Inteiro("tamanhoPagina")));

        private static object AtualizarStatusPorPedidoRemessa(EstadoMU estado, Requisicao r)
        {
            var dados = r.Ler<ControlePedido>();
            var linhas = estado.ControlePedidos.Where(c => c.NumeroPedido == dados.NumeroPedido && c.Remessa == dados.Remessa).ToList();
            if (linhas.Count == 0)
                return Erro($"Não existe controle roteirizador para o pedido {dados.NumeroPedido}, remessa {dados.Remessa}.");

            foreach (var linha in linhas)
            {
                linha.OidStatus = dados.OidStatus;
                linha.Observacao = dados.Observacao;
                if (!string.IsNullOrEmpty(dados.JsonEnviadoRoteirizador))
                    linha.JsonEnviadoRoteirizador = dados.JsonEnviadoRoteirizador;
                if (dados.IdRomaneioRoteirizador > 0)
                    linha.IdRomaneioRoteirizador = dados.IdRomaneioRoteirizador;
            }
            r.Mudou($"ControleRoteirizadorPedido {dados.NumeroPedido}-{dados.Remessa}: status {dados.OidStatus}, romaneio {linhas[0].IdRomaneioRoteirizador}");
            return Ok(true);
        }

        private static object ObterPedidosCandidatosAExclusao(EstadoMU estado, Requisicao r) => Ok(estado.ControlePedidos
            .Where(c => estado.Pedido(c.NumeroPedido)?.CanceladoNoErp == true && !string.IsNullOrEmpty(c.JsonEnviadoRoteirizador))
            .GroupBy(c => new { c.NumeroPedido, c.Remessa })
            .Where(g => g.All(c => c.OidStatus != EstadoMU.StatusExcluidoComSucesso))
            .Select(g => g.First()).ToList());

        private static object AtualizarCarga(EstadoMU estado, Requisicao r)
        {
            var orcamentos = r.Corpo["Orcamentos"]?.ToObject<List<JObject>>() ?? new List<JObject>();
            if (orcamentos.Count == 0)
                return Erro("Carga sem pedidos.");
            var desconhecido = orcamentos.Select(o => (int)o["Orcamento"]).FirstOrDefault(n => estado.Pedido(n) == null);
            if (desconhecido != 0)
                return Erro($"Pedido {desconhecido} não encontrado.");

            var carga = new CargaErp
            {
                NumeroCarga = estado.ProximaCargaErp++,
                CargaRoteirizador = (int)r.Corpo["CargaRoteirizador"],
                CodigoTransportadora = (string)r.Corpo["CodigoTransportadora"],
                Placa = (string)r.Corpo["Placa"],
                NomeMotorista = (string)r.Corpo["NomeMotorista"],
                Pedidos = orcamentos.Select(o => (int)o["Orcamento"]).ToList()
            };
            estado.Cargas.Add(carga);
            foreach (var orcamento in orcamentos)
            {
                var pedido = estado.Pedido((int)orcamento["Orcamento"]);
                pedido.CargaERP = carga.NumeroCarga;
                pedido.OrdemEntrega = (int?)orcamento["OrdemEntrega"];
                pedido.DestinoRoteirizador = (string)orcamento["DestinoRoteirizador"];
            }
            r.Mudou($"carga ERP {carga.NumeroCarga} (roteirizador {carga.CargaRoteirizador}) com os pedidos {string.Join(",", carga.Pedidos)}");
            return Ok(carga.NumeroCarga);
        }

        private static object AtualizarDadosCargaRoteirizador(EstadoMU estado, Requisicao r)
        {
            var orcamentos = r.Corpo["Orcamentos"]?.ToObject<List<JObject>>() ?? new List<JObject>();
            var desconhecido = orcamentos.Select(o => (int)o["Orcamento"]).FirstOrDefault(n => estado.Pedido(n) == null);
            if (orcamentos.Count == 0 || desconhecido != 0)
                return Erro(orcamentos.Count == 0 ? "Nenhum pedido informado." : $"Pedido {desconhecido} não encontrado.");

            foreach (var orcamento in orcamentos)
            {
                var pedido = estado.Pedido((int)orcamento["Orcamento"]);
                pedido.OrdemEntrega = (int?)orcamento["OrdemEntrega"];
                pedido.DestinoRoteirizador = (string)orcamento["DestinoRoteirizador"];
                r.Mudou($"pedido {pedido.NumeroPedido}: destino {pedido.DestinoRoteirizador}, ordem {pedido.OrdemEntrega}");
            }
            return Ok(true);
        }

        private static object EnviarItemConferencia(EstadoMU estado, Requisicao r)
        {
            var numero = (int)r.Corpo["NumeroPedido"];
            var pedido = estado.Pedido(numero);
            var itens = r.Corpo["IdItem"]?.ToObject<List<int>>() ?? new List<int>();
            var itemAlheio = itens.Where(i => pedido?.ListaProdutos.Any(p => p.IdItem == i) != true).ToList();
            if (pedido == null || itemAlheio.Count > 0)
                return Erro(pedido == null ? $"Pedido {numero} não encontrado." : $"Item(ns) {string.Join(",", itemAlheio)} não pertence(m) ao pedido {numero}.");

            pedido.ItensConferencia = pedido.ItensConferencia.Union(itens).ToList();
            r.Mudou($"pedido {numero}: itens {string.Join(",", itens)} enviados para conferência");
            return Ok(true);
        }

        private static object ObterNotasRoteirizadas(EstadoMU estado, Requisicao r) => Ok(Paginar(estado.NotasFiscais
            .Where(n => n.SituacaoNFe == "Autorizada" && estado.ControleRoteirizado(n.NumeroPedido) != null
                && !estado.ControleNotasFiscais.Any(c => c.NumeroOrdem == n.NumeroOrdem))
            .Select(n => new
            {
                n.NumeroNotaFiscal,
                n.SerieNotaFiscal,
                n.ModeloNotaFiscal,
                n.NumeroPedido,
                estado.ControleRoteirizado(n.NumeroPedido).Remessa,
                n.NumeroOrdem,
                NumeroCarga = estado.Pedido(n.NumeroPedido)?.CargaERP ?? 0,
                n.SituacaoNFe,
                n.Itens
            }), r.Inteiro("numeroPagina"), r.Inteiro("tamanhoPagina")));

        private static object GravarControleNotaFiscal(EstadoMU estado, Requisicao r)
        {
            var controle = r.Ler<ControleNotaFiscal>();
            if (estado.Nota(controle.NumeroOrdem) == null)
                return Erro($"Nota fiscal (NumeroOrdem) {controle.NumeroOrdem} não encontrada.");

            estado.ControleNotasFiscais.RemoveAll(c => c.NumeroOrdem == controle.NumeroOrdem && c.IDItemNotaFiscal == controle.IDItemNotaFiscal);
            estado.ControleNotasFiscais.Add(controle);
            r.Mudou($"ControleRoteirizadorNotaFiscal {controle.NumeroOrdem} item {controle.IDItemNotaFiscal}: status {controle.OidStatus}, romaneio {controle.IDRomaneioRoteirizador}");
            return Ok(true);
        }

        private static object ObterControlePorNota(EstadoMU estado, Requisicao r)
        {
            int? numeroOrdem = r.Inteiro("NumeroOrdem"), romaneio = r.Inteiro("IDRomaneioRoteirizador"), status = r.Inteiro("OidStatus");
            var notas = estado.ControleNotasFiscais
                .Where(c => (numeroOrdem == null || c.NumeroOrdem == numeroOrdem) && (romaneio == null || c.IDRomaneioRoteirizador == romaneio)
                    && (status == null || status == 0 || c.OidStatus == status))
                .GroupBy(c => c.NumeroOrdem)
                .Select(g =>
                {
                    var nota = estado.Nota(g.Key);
                    var carga = estado.CargaDoPedido(nota.NumeroPedido);
                    return new
                    {
                        nota.NumeroOrdem,
                        NumeroNota = nota.NumeroNotaFiscal,
                        SerieNota = nota.SerieNotaFiscal,
                        nota.CodigoFilial,
                        nota.OidFilial,
                        nota.NumeroPedido,
                        RemessaPedido = estado.ControleRoteirizado(nota.NumeroPedido)?.Remessa ?? 0,
                        g.First().OidStatus,
                        g.First().JsonEnviadoRoteirizador,
                        g.First().IDRomaneioRoteirizador,
                        g.First().CodigoEventoRoteirizador,
                        carga?.CodigoTransportadora,
                        carga?.NomeMotorista,
                        Itens = nota.Itens.Select(i => new { i.CodigoProduto, i.IdItem, i.ItemPedido }).ToList()
                    };
                });
            return Ok(Paginar(notas, r.Inteiro("NumeroPagina"), r.Inteiro("TamanhoPagina")));
        }

        private static object AtualizarStatusPorNota(EstadoMU estado, Requisicao r)
        {
            var dados = r.Ler<ControleNotaFiscal>();
            var linhas = estado.ControleNotasFiscais.Where(c => c.NumeroOrdem == dados.NumeroOrdem).ToList();
            if (linhas.Count == 0)
                return Erro($"Não existe controle roteirizador para a nota (NumeroOrdem) {dados.NumeroOrdem}.");

            foreach (var linha in linhas)
            {
                linha.OidStatus = dados.OidStatus;
                linha.Observacao = dados.Observacao;
                if (!string.IsNullOrEmpty(dados.JsonEnviadoRoteirizador))
                    linha.JsonEnviadoRoteirizador = dados.JsonEnviadoRoteirizador;
            }
            r.Mudou($"ControleRoteirizadorNotaFiscal {dados.NumeroOrdem}: status {dados.OidStatus} - {dados.Observacao}");
            return Ok(true);
        }

        private static object AtualizarEventoNotas(EstadoMU estado, Requisicao r)
        {
            var dados = r.Ler<ControleNotaFiscal>();
            int? numeroOrdem = (int?)r.Corpo["NumeroOrdem"], romaneio = (int?)r.Corpo["IDRomaneioRoteirizador"];
            var linhas = estado.ControleNotasFiscais.Where(c => numeroOrdem != null ? c.NumeroOrdem == numeroOrdem : c.IDRomaneioRoteirizador == romaneio).ToList();
            if (linhas.Count == 0)
                return Erro(numeroOrdem != null ? $"Não existe controle roteirizador para a nota (NumeroOrdem) {numeroOrdem}." : $"Não existem notas para o romaneio {romaneio}.");

            foreach (var linha in linhas)
            {
                linha.CodigoEventoRoteirizador = dados.CodigoEventoRoteirizador;
                linha.IdEventoRoteirizador = dados.IdEventoRoteirizador ?? linha.IdEventoRoteirizador;
                linha.DescricaoEventoRoteirizador = dados.DescricaoEventoRoteirizador;
            }
            r.Mudou($"ControleRoteirizadorNotaFiscal {string.Join(",", linhas.Select(l => l.NumeroOrdem).Distinct())}: evento {dados.CodigoEventoRoteirizador} - {dados.DescricaoEventoRoteirizador}");
            return Ok(true);
        }

        private static object GravarEvento(EstadoMU estado, Requisicao r)
        {
            var evento = (JObject)r.Corpo;
            var id = (int)evento["IdInternoEventoRoteirizador"];
            var existente = estado.Eventos.FirstOrDefault(e => (int)e["IdInternoEventoRoteirizador"] == id);
            if (existente == null)
            {
                evento["Id"] = estado.Eventos.Count + 1;
                estado.Eventos.Add(evento);
                r.Mudou($"EventoRoteirizador {id} ({evento["CodigoEvento"]}-{evento["DescricaoEvento"]}) gravado");
            }
            else
            {
                evento.Remove("Id");
                existente.Merge(evento);
                r.Mudou($"EventoRoteirizador {id}: flags Historico {existente["AdicionarHistoricoExpedicao"]}, Canhoto {existente["AtualizarCanhotoNotaFiscal"]}, SAM {existente["AdicionarOcorrenciaSAM"]}, Confirmacao {existente["ConfirmarEntregaExpedicao"]}, ControleNF {existente["AdicionarControleRoteirizadorNotaFiscal"]}");
            }
            return Ok(true);
        }

        private static object AdicionarHistoricoEntrega(EstadoMU estado, Requisicao r)
        {
            var numeroOrdem = (int)r.Corpo["NumeroOrdem"];
            if (estado.Nota(numeroOrdem) == null)
                return Erro($"Nota fiscal (NumeroOrdem) {numeroOrdem} não encontrada.");

            estado.HistoricosEntrega.Add((JObject)r.Corpo);
            r.Mudou($"histórico de entrega da nota {numeroOrdem}: {r.Corpo["Historico"]}");
            return Ok(true);
        }

        private static object AtualizarCanhoto(EstadoMU estado, Requisicao r)
        {
            var nota = estado.Nota((int)r.Corpo["NumeroOrdem"]);
            if (nota == null)
                return Erro($"Nota fiscal (NumeroOrdem) {r.Corpo["NumeroOrdem"]} não encontrada.");

            nota.LinkImagemCanhoto = (string)r.Corpo["LinkImagemCanhoto"];
            r.Mudou($"nota {nota.NumeroOrdem}: canhoto {nota.LinkImagemCanhoto}");
            return Ok(true);
        }

        private static object ConfirmarEntregaExpedicao(EstadoMU estado, Requisicao r)
        {
            var nota = estado.Nota((int)r.Corpo["NumOrdNotaSaida"]);
            if (nota == null || !nota.PossuiExpedicao)
                return ErroGenerico($"Não foi encontrado registro na expedicao para numord informado [{r.Corpo["NumOrdNotaSaida"]}] ou Expedição não está no tipo esperado.");

            nota.EntregaConfirmadaEm = (DateTime)r.Corpo["DataEntrega"];
            r.Mudou($"nota {nota.NumeroOrdem}: entrega confirmada em {nota.EntregaConfirmadaEm} ({r.Corpo["Texto"]})");
            return true;
        }

        private static object GravarSam(EstadoMU estado, Requisicao r)
        {
            var sam = (JObject)r.Corpo;
            if (!(sam["ProdutosSam"] is JArray produtos) || produtos.Count == 0)
                return Erro("Ocorrência SAM sem produtos.");

            sam["Id"] = estado.OcorrenciasSam.Count + 1;
            estado.OcorrenciasSam.Add(sam);
            r.Mudou($"SAM {sam["Id"]}: nota {sam["NumeroNota"]}, motivo {sam["OidMotivo"]}, {produtos.Count} produto(s)");
            return Ok(true);
        }
    }
}
