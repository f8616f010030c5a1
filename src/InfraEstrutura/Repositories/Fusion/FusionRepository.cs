/*
 * Wraps calls to the Fusion web service through SoapClient: each method builds its input (a
 * JSON-serialized DTO or a dictionary of named parameters), calls one named service operation and
 * turns the text reply into DTOs, ignoring JSON nulls. EnviarPedido and EnviarVeiculosParaFusion
 * share ChamarWebServiceEnviarDadosFusion, which turns a reply it cannot parse into a
 * ResponseFusionDto carrying error details and always attaches the JSON it sent.
 * AtualizarCargaFusion treats any reply other than the exact text "OK" as an error. Error handling
 * differs by method: ObterEventosItensDevolvidos rewraps failures with context, while the other
 * methods let exceptions reach the caller.
 */
using GalraRo.MonitorIntegracaoFusion.Domain.Fusion;
using GalraRo.MonitorIntegracaoFusion.InfraEstrutura.Repositories.Fusion;
using MonitorIntegracaoFusion.Enums;
using MonitorIntegracaoFusion.Infrastructure.Fusion;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using MonitorIntegracaoFusionDto = MonitorIntegracaoFusion.Infrastructure.Fusion.DTO;

namespace MonitorIntegracaoFusion.InfraEstrutura.Repositories.Fusion
{
    public class FusionRepository : IFusionRepository
    {
        /// <summary>
        /// Serializes dto with Newtonsoft defaults, sends it to the operation named by
        /// servicoFusion and parses the reply, so callers get a ResponseFusionDto for any reply
        /// text. A reply that is not valid JSON becomes error details instead of an exception.
        /// </summary>
        private ResponseFusionDto ChamarWebServiceEnviarDadosFusion<T>(T dto, string servicoFusion)
        {
            var json = JsonConvert.SerializeObject(dto);
            // The call sits outside the try, so transport failures from SoapClient reach the
            // caller unchanged; only parsing failures are turned into error details.
            var retorno = SoapClient.ChamarWebServiceComJson(servicoFusion, json);

            ResponseFusionDto retornoRequest;
            try
            {
                // With NullValueHandling.Ignore, JSON nulls leave the matching properties at their
                // defaults instead of overwriting them.
                retornoRequest = JsonConvert.DeserializeObject<ResponseFusionDto>(retorno, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                });
            }
            catch (Exception ex)
            {
                // Builds a replacement response with two error entries, both with NumeroPedido "0"
                // because no order can be identified from a reply that could not be read.
                retornoRequest = new ResponseFusionDto();
                List<ErroDetalhesDto> lista = new List<ErroDetalhesDto>();
                lista.Add(new ErroDetalhesDto { NumeroPedido = "0", DescricaoErro = "Retorno de envio pedido Fusion fora do padrão definido." });
                // Keeps only the text before " to type ", so a message of the form "A to type B"
                // becomes "A" and the target type name is dropped from the description.
                lista.Add(new ErroDetalhesDto { NumeroPedido = "0", DescricaoErro = ex.Message?.Split(" to type ")[0] });
                retornoRequest.ListaErroDetalhes = lista;
            }

            // Set on both paths, so the caller can see or log the exact payload that produced this
            // response.
            retornoRequest.JsonEnvio = json;

            return retornoRequest;
        }

        public MonitorIntegracaoFusionDto.BuscarDados.BuscarCargasDto ObterCargasRoteirizadasFusion()
        {
            MonitorIntegracaoFusionDto.BuscarDados.BuscarCargasDto buscarCargasDto = new MonitorIntegracaoFusionDto.BuscarDados.BuscarCargasDto();
            // Calls "getIntErp" with an empty JSON body and also passes the new buscarCargasDto to
            // SoapClient. There is no try here, so a malformed reply throws to the caller, and
            // Cargas is only filled after parsing succeeds.
            List<MonitorIntegracaoFusionDto.BuscarDados.CargaDto> cargas = JsonConvert.DeserializeObject<List<MonitorIntegracaoFusionDto.BuscarDados.CargaDto>>(SoapClient.ChamarWebServiceComJson("getIntErp", string.Empty, buscarCargasDto), new JsonSerializerSettings()
            {
                NullValueHandling = NullValueHandling.Ignore
            });
            buscarCargasDto.Cargas = cargas;
            return buscarCargasDto;
        }
                
        public MonitorIntegracaoFusionDto.BuscarDados.BasicReturnFusionDto AtualizarCargaFusion(MonitorIntegracaoFusionDto.BuscarDados.EnviarCargaDto carga)
        {
            // A null CargaErp is sent as the literal "Erro", and a null or empty RetornoCarga is
            // sent as an empty string, so every parameter always has a non-null value.
            var parms = new Dictionary<string, string>
            {
                { "int_id", carga.CodigoIntegracao.ToString() },
                { "carga", carga.CargaErp != null ? carga.CargaErp : "Erro" },
                { "retorno_carga", !string.IsNullOrEmpty(carga.RetornoCarga) ? carga.RetornoCarga : string.Empty },
            };
            string retorno = SoapClient.ChamarWebServiceSemJson("setIntErp", parms);

            // Case-sensitive exact match, so "ok" or "OK" with surrounding whitespace count as
            // errors. The error text has braces and double quotes removed, so a reply like
            // {"erro":"x"} becomes erro:x.
            if (!retorno.Equals("OK"))
            {
                return new MonitorIntegracaoFusionDto.BuscarDados.BasicReturnFusionDto()
                {
                    HasError = true,
                    ErrorMessage = retorno.Replace("{", "").Replace("}", "").Replace("\"", "")
                };
            }

            return new MonitorIntegracaoFusionDto.BuscarDados.BasicReturnFusionDto
            {
                HasError = false
            };
        }

        public int ObterOidPlataforma()
        {
            // Returns a fixed enum value as an int; no service call is made.
            return (int)Oids.IntegradorFusion;
        }

        public List<MonitorIntegracaoFusionDto.BuscarDados.EventoFusionDto> ObterEventos(int idInicial)
        {
            Dictionary<string, string> parms = new Dictionary<string, string>
            {
                { "idInicial", idInicial.ToString() }
            };
            // Unlike ObterEventosItensDevolvidos, call and parse failures here propagate as the
            // raw exceptions.
            string retorno = SoapClient.ChamarWebServiceSemJson("obtemEventos", parms);
            List<MonitorIntegracaoFusionDto.BuscarDados.EventoFusionDto> eventos = JsonConvert.DeserializeObject<List<MonitorIntegracaoFusionDto.BuscarDados.EventoFusionDto>>(retorno, new JsonSerializerSettings()
            {
                NullValueHandling = NullValueHandling.Ignore
            });
                        
            return eventos;
        }

        public List<MonitorIntegracaoFusionDto.BuscarDados.EventoItensDevolvidosDto> ObterEventosItensDevolvidos(int idEvento)
        {
            Dictionary<string, string> parms = new Dictionary<string, string>
            {
                { "idEvento", idEvento.ToString() }
            };
            string retorno;
            // The call and the parse are in separate try blocks, so the message says which step
            // failed. The original exception survives only as message text, not as InnerException.
            try
            {
                retorno = SoapClient.ChamarWebServiceSemJson("obtemEventosItensDevolvidos", parms);
            }
            catch (Exception e)
            {
                throw new Exception("Erro ao tentar chamar 'obtemEventosItensDevolvidos' da API Fusion: " + e.Message);
            }

            try
            {
                List<MonitorIntegracaoFusionDto.BuscarDados.EventoItensDevolvidosDto> eventosItens = JsonConvert.DeserializeObject<List<MonitorIntegracaoFusionDto.BuscarDados.EventoItensDevolvidosDto>>(retorno, new JsonSerializerSettings()
                {
                    NullValueHandling = NullValueHandling.Ignore
                });
                return eventosItens;
            }
            catch (Exception e)
            {
                throw new Exception("Erro ao deserializar retorno de 'obtemEventosItensDevolvidos': " + e.Message);
            }         
        }

        public ResponseFusionDto EnviarPedido(List<PedidoFusionDto> pedido)
        {
            // Sends the whole order list as one JSON array to the "saveEntregaServico" operation.
            return ChamarWebServiceEnviarDadosFusion(pedido, "saveEntregaServico");
        }

        public ResponseFusionDto EnviarVeiculosParaFusion(List<VeiculoDto> veiculos)
        {
            return ChamarWebServiceEnviarDadosFusion(veiculos, "sendVeiculos");
        }

        /// <summary>
        /// Takes JSON that has already been built and skips the catch used in
        /// ChamarWebServiceEnviarDadosFusion, so a reply that cannot be parsed throws here instead
        /// of becoming error details.
        /// </summary>
        public ResponseFusionDto TesteEnvioDadosFusion(string jsonEnvio, string servicoFusion)
        {
            var retorno = SoapClient.ChamarWebServiceComJson(servicoFusion, jsonEnvio);

            var retornoRequest = JsonConvert.DeserializeObject<ResponseFusionDto>(retorno, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            });

            retornoRequest.JsonEnvio = jsonEnvio;

            return retornoRequest;
        }
    }
}
