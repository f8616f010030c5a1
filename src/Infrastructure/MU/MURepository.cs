/*
 * Wraps the MU HTTP API behind IMURepository. Each public method builds a URL from the configured
 * base address, an endpoint path, the shared token and query filters, then calls JsonHttpClient
 * and blocks on .Result, so every call is synchronous. One static token from ObterTokenApiMU is
 * shared by every instance. Most methods dereference it directly, so GetToken or ObterTokenApiMU
 * must run first. The four generic helpers (GetSemResponse, GetComResponse, PostComResponse,
 * PostSemResponse) and ObterVersaoApi retry once after an UnauthorizedAccessException: they
 * re-authenticate, then repeat the request. The "Sem" helpers build the ResponseMuDto envelope
 * themselves, while the "Com" helpers expect the API to return that envelope.
 */
using GalraRo.MonitorIntegracaoFusion.Domain.MU;
using MonitorIntegracaoFusion.Application;
using MonitorIntegracaoFusion.Helpers;
using MonitorIntegracaoFusion.Infrastructure.Helpers;
using MonitorIntegracaoFusion.Infrastructure.MU.Contracts;
using MonitorIntegracaoFusion.Infrastructure.MU.DTO;
using MonitorIntegracaoFusion.Infrastructure.MU.DTO.Comum;
using Newtonsoft.Json;
using Serilog.Core;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Dynamic;
using System.Text.RegularExpressions;


namespace MonitorIntegracaoFusion.Infrastructure.MU
{
    /// <summary>
    /// Holds no instance state: the token and base URL are static, so separate instances share one
    /// session and a re-authentication in one is seen by all.
    /// </summary>
    public class MURepository : IMURepository
    {
        /// <summary>
        /// Shared session token. It is replaced by each ObterTokenApiMU call, and most endpoint
        /// methods read _token.Token without a null check, so it must be set before they are used.
        /// </summary>
        private static TokenDto _token;

        /// <summary>
        /// Authenticates lazily: a request is made only when no token is held or its Token text is
        /// blank. A stored token is returned as is, even if the server has since rejected it; the
        /// retry helpers handle that case.
        /// </summary>
        public TokenDto GetToken()
        {
            if (_token == null || string.IsNullOrWhiteSpace(_token.Token))
            {
                ObterTokenApiMU();
            }
            return _token;
        }
        /// <summary>
        /// GET for endpoints whose body is either a bare R or an error object instead of a
        /// ResponseMuDto envelope. This method wraps the outcome into a ResponseMuDto and records
        /// the called URL in StringChamadaApi.
        /// </summary>
        private ResponseMuDto<R> GetSemResponse<R>(string url, Logger log = null)
        {
            dynamic muResult = null;
            Uri uriChamadaGet = null;

            try
            {
                uriChamadaGet = new Uri(url);
                // GetAsyncDynamic is given both R and RetornoGenericoDto, and the result is held
                // as dynamic so that either shape can be inspected after the call.
                muResult = JsonHttpClient.GetAsyncDynamic<R, RetornoGenericoDto>(uriChamadaGet, "application/json", log: log).Result;
                if(log != null)
                {
                    log.Information($"Result: {muResult}");
                }
            }
            catch (AggregateException ex)
            {
                // Blocking on .Result wraps task failures in AggregateException. Handle runs this
                // predicate for each inner exception, and any inner exception for which it returns
                // false is rethrown to the caller inside a new AggregateException.
                ex.Handle(inner =>
                {
                    if (inner is UnauthorizedAccessException)
                    {
                        log?.Error($"Sessão expirada. Tentando novamente.");
                        ObterTokenApiMU();
                        // The token is replaced inside the existing query string rather than by
                        // rebuilding the URL. Example: "...?token=abc&x=1" becomes
                        // "...?token=NEW&x=1" after re-authentication. The retry has no handler of
                        // its own, so a second failure propagates.
                        uriChamadaGet = new Uri(Regex.Replace(url, "token=[^&]*", "token=" + _token.Token));
                        muResult = JsonHttpClient.GetAsyncDynamic<R, RetornoGenericoDto>(uriChamadaGet, "application/json").Result;
                        return true;
                    }
                    log?.Error($"Erro: {ex.Message}");
                    return false;
                });
            }
            catch (Exception ex)
            {
                // Non-aggregate failures, such as a malformed url passed to new Uri, are turned
                // into an error response instead of being thrown.
                log?.Error($"Erro: {ex.Message}");
                return new ResponseMuDto<R>
                {
                    HasError = true,
                    StringChamadaApi = $"[API MU] {uriChamadaGet}",
                    Error = new Error
                    {
                        UserMessage = $"Não foi possível processar solicitação: {ex.Message}"
                    }
                };
            }

            // Success requires the runtime type to be exactly R. A subtype of R, or the error DTO,
            // falls through to the error branch below.
            if (typeof(R) == muResult.GetType())
            {
                var returndto = new ResponseMuDto<R>
                {
                    HasError = false,
                    Error = null,
                    Data = muResult
                };
                returndto.StringChamadaApi = $"[API MU] {uriChamadaGet}";

                return returndto;
            }

            // The payload is not an R, so its Error member is read dynamically for the message. If
            // that member cannot be bound, the catch below reports a deserialization failure
            // instead.
            try
            {
                var returndto = new ResponseMuDto<R>();
                returndto.HasError = true;
                returndto.StringChamadaApi = $"[API MU] {uriChamadaGet}";
                returndto.Error = new Error
                {
                    UserMessage = $"Não foi possível processar solicitação: {muResult?.Error}"
                };

                return returndto;
            }
            catch (Exception ex)
            {
                var returndto = new ResponseMuDto<R>
                {
                    HasError = true,
                    StringChamadaApi = $"[API MU] {uriChamadaGet}",
                    Error = new Error
                    {
                        UserMessage = "Não foi possível desserializar o retorno: " + ex.Message
                    }
                };
                return returndto;
            }

        }

        /// <summary>
        /// GET for endpoints that already return the ResponseMuDto envelope. retornoApi is passed
        /// to the client so that the raw JSON body can be copied to JsonRetornoApi.
        /// </summary>
        private ResponseMuDto<R> GetComResponse<R>(string url, Logger log = null)
        {
            var muResult = new ResponseMuDto<R>();

            Uri uriChamadaGet = null;
            var retornoApi = new DadosRetorno();

            try
            {
                uriChamadaGet = new Uri(url);

                // muResult starts as an empty envelope, so it still has a value if the request
                // throws and the failure is handled below.
                muResult = JsonHttpClient.GetAsync<ResponseMuDto<R>>(uriChamadaGet, "application/json", retornoApi: retornoApi, log: log).Result;
            }
            catch (AggregateException ex)
            {
                // Only UnauthorizedAccessException is retried, after re-authenticating and
                // rewriting the token= parameter. Every other inner exception leaves Handle
                // rethrowing, and that exception escapes this method.
                ex.Handle(inner =>
                {
                    if (inner is UnauthorizedAccessException)
                    {
                        ObterTokenApiMU();
                        uriChamadaGet = new Uri(Regex.Replace(url, "token=[^&]*", "token=" + _token.Token));
                        muResult = JsonHttpClient.GetAsync<ResponseMuDto<R>>(uriChamadaGet, "application/json", retornoApi: retornoApi).Result;
                        return true;
                    }
                    return false;
                });
            }

            // Runs on success and after a successful retry. The envelope's data comes from the
            // API, while the URL and raw JSON are added here for logging by callers.
            muResult.StringChamadaApi = $"[API MU] {uriChamadaGet}";
            muResult.JsonRetornoApi = retornoApi.Json;

            return muResult;

        }

        /// <summary>
        /// POST whose response is the ResponseMuDto envelope. url is a path relative to _urlBase,
        /// and the token is appended as the only query parameter.
        /// </summary>
        public ResponseMuDto<R> PostComResponse<R, T>(string url, T dto)
        {
            ResponseMuDto<R> result = new ResponseMuDto<R>();

            // The null-conditional makes a missing token produce "?token=" rather than a
            // NullReferenceException, so the server rejects the call and the retry below can
            // authenticate.
            var uriPost = _urlBase + url + "?token=" + _token?.Token;
            var jsonBody = JsonConvert.SerializeObject(dto);

            try
            {
                result = JsonHttpClient.PostAsync<dynamic, ResponseMuDto<R>>(new Uri(uriPost), jsonBody).Result;
            }
            catch (AggregateException ex)
            {
                ex.Handle(inner =>
                {
                    if (inner is UnauthorizedAccessException)
                    {
                        ObterTokenApiMU();
                        // The retry rebuilds the URL from scratch with the new token and
                        // reserializes dto. uriPost and jsonBody keep their first-attempt values.
                        result = JsonHttpClient.PostAsync<dynamic, ResponseMuDto<R>>(new Uri(_urlBase + url + "?token=" + _token?.Token), JsonConvert.SerializeObject(dto)).Result;
                        return true;
                    }
                    return false;
                });
            }

            // The request body is included in StringChamadaApi so callers can log exactly what was
            // posted.
            result.StringChamadaApi = "[API MU] " + uriPost + " | Json Post: " + jsonBody;

            return result;
        }
        /// <summary>
        /// POST counterpart of GetSemResponse: the response is either a bare R or a
        /// RetornoGenericoDto, and this method builds the envelope itself.
        /// </summary>
        public ResponseMuDto<R> PostSemResponse<R, T>(string url, T dto)
        {
            dynamic result = null;
            var uriPost = _urlBase + url + "?token=" + _token?.Token;
            var jsonBody = JsonConvert.SerializeObject(dto);
            try
            {
                // The dynamic result is checked after the try block to tell a successful R from
                // the error DTO.
                result = JsonHttpClient.PostAsyncDynamic<dynamic, R, RetornoGenericoDto>(new Uri(uriPost), jsonBody).Result;
            }
            catch (AggregateException ex)
            {
                ex.Handle(inner =>
                {
                    if (inner is UnauthorizedAccessException)
                    {
                        ObterTokenApiMU();
                        result = JsonHttpClient.PostAsyncDynamic<dynamic, R, RetornoGenericoDto>(new Uri(_urlBase + url + "?token=" + _token?.Token), JsonConvert.SerializeObject(dto)).Result;
                        return true;
                    }
                    return false;
                });
            }
            catch (Exception ex)
            {
                return new ResponseMuDto<R>
                {
                    HasError = true,
                    StringChamadaApi = "[API MU] " + uriPost + " | [Json Body] " + jsonBody,
                    Error = new Error
                    {
                        UserMessage = "Não foi possível processar solicitação: " + ex.Message
                    }
                };
            }

            // The same exact-type test as the GET variant: only a result whose runtime type is R
            // counts as success.
            if (typeof(R) == result.GetType())
            {
                var returndto = new ResponseMuDto<R>
                {
                    HasError = false,
                    Error = null,
                    Data = result
                };
                returndto.StringChamadaApi = "[API MU] " + uriPost + " | [Json Body] " + jsonBody;

                return returndto;
            }

            // A dynamic read of Error on an unexpected payload may fail; the catch reports that
            // failure as a deserialization error rather than throwing.
            try
            {
                var returndto = new ResponseMuDto<R>();
                returndto.HasError = true;
                returndto.StringChamadaApi = "[API MU]" + uriPost + " | [Json Body] " + jsonBody;
                returndto.Error = new Error
                {
                    UserMessage = $"Não foi possível processar solicitação: {result?.Error}"
                };

                return returndto;
            }
            catch (Exception ex)
            {
                var returndto = new ResponseMuDto<R>
                {
                    HasError = true,
                    StringChamadaApi = "[API MU]" + uriPost + " | [Json Body] " + jsonBody,
                    Error = new Error
                    {
                        UserMessage = "Não foi possível desserializar o retorno: " + ex.Message
                    }
                };
                return returndto;
            }
        }

        /// <summary>
        /// Posts the credentials from the loginApiMU and senhaApiMU settings to
        /// seguranca/autenticar and stores the returned TokenDto in the shared static field. It is
        /// called directly at startup or by the retry paths, and it throws when authentication
        /// fails.
        /// </summary>
        public void ObterTokenApiMU(Logger log = null)
        {
            log?.Information("Efetuando autenticação API MU. Aguarde...");

            // An ExpandoObject is used so that the request body can be built from three ad-hoc
            // properties without a dedicated DTO.
            dynamic obj = new ExpandoObject();
            obj.Usuario = ConfigurationManager.AppSettings["loginApiMU"];
            obj.Senha = ConfigurationManager.AppSettings["senhaApiMU"];

            try
            {
                // The station identifier combines machine name, user name and monitor version.
                // Example: "HOST[user]-MonitorIntegracaoFusion-1.2" for the values HOST, user and
                // 1.2.
                obj.Estacao = System.Environment.MachineName + "[" + System.Environment.UserName + "]-MonitorIntegracaoFusion-" + Main._versaoMonitor;
            }
            catch
            {
                // Reading the environment can throw, in which case the identifier falls back to
                // the program name and version alone.
                obj.Estacao = "MonitorIntegracaoFusion-" + Main._versaoMonitor;
            }

            // token recebe retorno da API MU.seguranca/autenticar contendo login e senha para acesso
            _token = JsonHttpClient.PostAsync<object, TokenDto>(new Uri(_urlBase + "seguranca/autenticar"), obj).Result;

            // _token is assigned before this check, so after a failure the field keeps the
            // rejected response, and GetToken authenticates again only if its Token text is blank.
            if (_token == null || !string.IsNullOrEmpty(_token.Error))
            {
                log?.Error("Ocorreu um problema na autenticação da API MU.: " + _token?.Error);

                // The inner exception carries the endpoint and user name for diagnosis, and the
                // password is always written as asterisks.
                throw new Exception(
                    "Ocorreu um problema na autenticação da API MU.",
                    new Exception($"Erro: {_token?.Error} ||| Endpoint: {_urlBase}seguranca/autenticar | Usuário: {obj.Usuario} | Senha: ***"));
            }
            else
            {
                log?.Information("Autenticação API MU efetuada com sucesso!");
                log?.Information("Data de expiração: " + _token.Expiracao);
            }
        }

        /// <summary>
        /// Base address from the apiMU setting. Endpoint paths are concatenated to it with no
        /// separator, so the configured value controls how they join.
        /// </summary>
        private static readonly string _urlBase = ConfigurationManager.AppSettings["apiMU"];


        /// <summary>
        /// criadoEm is optional. When it is empty, the conditional yields null, which string
        /// concatenation treats as "", so the &amp;CriadoEm parameter is left out entirely.
        /// </summary>
        public ResponseMuDto<List<TransportadoraDto>> ObterTransportadoras(string criadoEm, int oidIntegracao)
        {
            return JsonHttpClient.GetAsync<ResponseMuDto<List<TransportadoraDto>>>(new Uri(_urlBase + "transportadora?token=" + _token.Token
                        + (!string.IsNullOrEmpty(criadoEm) ? "&CriadoEm=" + criadoEm : null)
                        + "&OidIntegracao=" + oidIntegracao)).Result;
        }

        /// <summary>
        /// Each nullable filter adds its query parameter only when it has a value. Dates are sent
        /// as yyyy-MM-dd, and the page size comes from the pageSize setting.
        /// </summary>
        public ResponseMuDto<PageMessageDto<NotaFiscalSaidaIntegracaoDto>> ObterNotasFiscaisRoteirizadasAutorizadasPelaSefaz(
            int numeroPagina,
            int? oidIntegracao = null,
            int? numeroPedido = null,
            int? numeroRemessa = null,
            DateTime? dataInicial = null,
            DateTime? dataFinal = null)
        {
            // Example: oidIntegracao=5, numeroPagina=2, other filters null gives
            // "...NotaFiscalSaida/Roteirizadas?token=T&OidIntegracao=5&numeroPagina=2&tamanhoPagina=<pageSize>".
            string parametros = _urlBase
                + "NotaFiscalSaida/Roteirizadas?token="
                + _token.Token
                + (oidIntegracao != null ? "&OidIntegracao=" + oidIntegracao : string.Empty)
                + (numeroPedido != null ? "&NumeroPedido=" + numeroPedido : string.Empty)
                + (numeroRemessa != null ? "&Remessa=" + numeroRemessa : string.Empty)
                + (dataInicial != null ? "&DataEmissaoInicial=" + dataInicial.Value.ToString("yyyy-MM-dd") : string.Empty)
                + (dataFinal != null ? "&DataEmissaoFinal=" + dataFinal.Value.ToString("yyyy-MM-dd") : string.Empty)
                + $"&numeroPagina={numeroPagina}"
                + "&tamanhoPagina=" + ConfigurationManager.AppSettings["pageSize"];

            return JsonHttpClient.GetAsync<ResponseMuDto<PageMessageDto<NotaFiscalSaidaIntegracaoDto>>>(new Uri(parametros)).Result;
        }

        public ResponseMuDto<PageMessageDto<ControleRoteirizadorPedidoDto>> ObterPorPedidoEItem(
            int numeroPagina,
            int? oidStatus = null,
            int? numeroPedido = null,
            int? numeroRemessa = null,
            int? idItemPedido = null,
            DateTime? dataInicial = null,
            DateTime? dataFinal = null,
            Logger log = null
            )
        {
            // Unlike the other paged queries, this one fixes tamanhoPagina at 1000 instead of
            // reading the pageSize setting. numeroRemessa is sent under the name Remessa.
            string parametros = _urlBase
                + "ControleRoteirizadorPedido/ObterPorPedidoEItem?token="
                + _token.Token
                + (oidStatus != null ? "&OidStatus=" + oidStatus : string.Empty)
                + (idItemPedido != null ? "&IdItemPedido=" + idItemPedido : string.Empty)
                + (numeroPedido != null ? "&NumeroPedido=" + numeroPedido : string.Empty)
                + (numeroRemessa != null ? "&Remessa=" + numeroRemessa : string.Empty)
                + (dataInicial != null ? "&DataEmissaoInicial=" + dataInicial.Value.ToString("yyyy-MM-dd") : string.Empty)
                + (dataFinal != null ? "&DataEmissaoFinal=" + dataFinal.Value.ToString("yyyy-MM-dd") : string.Empty)
                + $"&numeroPagina={numeroPagina}"
                + "&tamanhoPagina=1000";

            return JsonHttpClient.GetAsync<ResponseMuDto<PageMessageDto<ControleRoteirizadorPedidoDto>>>(new Uri(parametros), log: log).Result;
        }

        /// <summary>
        /// Both identifiers are always sent; no filter is optional here.
        /// </summary>
        public ResponseMuDto<IList<AditivoDto>> ObterAditivosPorDadoAdicional(int oidDadoAdicional, int oidItem)
        {

            string parametros = _urlBase +
                "aditivo/obterAditivosPorDadoAdicional?token=" +
                _token.Token +
                $"&OidDadoAdicional={oidDadoAdicional}" +
                $"&OidItem={oidItem}";

            return JsonHttpClient.GetAsync<ResponseMuDto<IList<AditivoDto>>>(new Uri(parametros)).Result;
        }

        /// <summary>
        /// Filters are optional and appended only when set. Dates use yyyy-MM-dd, and page size
        /// comes from configuration.
        /// </summary>
        public ResponseMuDto<PageMessageDto<ControleRoteirizadorPedidoDto>> ObterPorPedido(
            int numeroPagina,
            int? oidStatus = null,
            int? numeroPedido = null,
            int? numeroRemessa = null,
            DateTime? dataInicial = null,
            DateTime? dataFinal = null)
        {
            string parametros = _urlBase
                + "ControleRoteirizadorPedido/ObterPorPedido?token="
                + _token.Token
                + (oidStatus != null ? "&OidStatus=" + oidStatus : string.Empty)
                + (numeroPedido != null ? "&NumeroPedido=" + numeroPedido : string.Empty)
                + (numeroRemessa != null ? "&Remessa=" + numeroRemessa : string.Empty)
                + (dataFinal != null ? "&DataInicial=" + dataInicial?.ToString("yyyy-MM-dd") : string.Empty)
                + (dataFinal != null ? "&DataFinal=" + dataFinal.Value.ToString("yyyy-MM-dd") : string.Empty)
                + $"&numeroPagina={numeroPagina}"
                + "&tamanhoPagina=" + ConfigurationManager.AppSettings["pageSize"];

            return JsonHttpClient.GetAsync<ResponseMuDto<PageMessageDto<ControleRoteirizadorPedidoDto>>>(new Uri(parametros)).Result;
        }

        /// <summary>
        /// Takes no parameters besides the token and returns the full list without paging.
        /// </summary>
        public ResponseMuDto<IList<ControleRoteirizadorPedidoDto>> ObterPedidosCandidatosAExclusao()
        {
            string parametros = _urlBase
                + "ControleRoteirizadorPedido/ObterPedidosCandidatosAExclusao?token="
                + _token.Token;

            return JsonHttpClient.GetAsync<ResponseMuDto<IList<ControleRoteirizadorPedidoDto>>>(new Uri(parametros)).Result;
        }

        public ResponseMuDto<PageMessageDto<ControleRoteirizadorNotaFiscalDadosNFDto>> ObterControleRoteirizadorPorNota(FiltrosControleRoteirizadorPorNotaDto parametros)
        {
            // Every filter field is appended unconditionally. A null value therefore produces an
            // empty parameter such as "&NumeroOrdem=" rather than omitting it.
            string parametrosCompletos = _urlBase +
                "ControleRoteirizadorNotaFiscal/PorNota?token=" +
                _token.Token +
                "&NumeroPagina=" + parametros.NumeroPagina +
                "&NumeroOrdem=" + parametros.NumeroOrdem +
                "&IDRomaneioRoteirizador=" + parametros.IDRomaneioRoteirizador +
                "&OidStatus=" + parametros.OidStatus +
                "&TamanhoPagina=" + ConfigurationManager.AppSettings["pageSize"];

            return JsonHttpClient.GetAsync<ResponseMuDto<PageMessageDto<ControleRoteirizadorNotaFiscalDadosNFDto>>>(new Uri(parametrosCompletos)).Result;
        }

        /// <summary>
        /// Most POST methods from here on call JsonHttpClient directly, with no re-authentication
        /// retry. An expired token surfaces to the caller as the AggregateException thrown by
        /// .Result.
        /// </summary>
        public ResponseMuDto<int> AtualizarCarga(AtualizarCargaDto cargaDto)
        {
            return JsonHttpClient.PostAsync<dynamic, ResponseMuDto<int>>(new Uri(_urlBase + "OrcamentoIntegracao/AtualizarCarga?token=" + _token.Token), JsonConvert.SerializeObject(cargaDto)).Result;
        }

        public ResponseMuDto<bool> AtualizarDadosCargaRoteirizador(AtualizarDadosCargaRoteirizadorDto dadosCargaDto)
        {
            return JsonHttpClient.PostAsync<dynamic, ResponseMuDto<bool>>(new Uri(_urlBase + "OrcamentoIntegracao/AtualizarDadosCargaRoteirizador?token=" + _token.Token), JsonConvert.SerializeObject(dadosCargaDto)).Result;
        }

        public ResponseMuDto<bool> GravarHistoricoControleEntrega(HistoricoControleEntregaDto historicoDto)
        {
            return JsonHttpClient.PostAsync<dynamic, ResponseMuDto<bool>>(new Uri(_urlBase + "Fiscal/historicoControleEntrega/adicionar?token=" + _token.Token), JsonConvert.SerializeObject(historicoDto)).Result;
        }

        public ResponseMuDto<bool> GravarSAM(SamDto sam)
        {
            return JsonHttpClient.PostAsync<dynamic, ResponseMuDto<bool>>(new Uri(_urlBase + "SAM/gravar?token=" + _token.Token), JsonConvert.SerializeObject(sam)).Result;
        }

        public ResponseMuDto<bool> GravarControleRoteirizadorTransportadora(ControleRoteirizadorTransportadoraDto controleRoteirizadorTransportadoraDto)
        {
            return JsonHttpClient.PostAsync<dynamic, ResponseMuDto<bool>>(new Uri(_urlBase + "ControleRoteirizadorTransportadora/gravar?token=" + _token.Token), JsonConvert.SerializeObject(controleRoteirizadorTransportadoraDto)).Result;
        }

        /// <summary>
        /// Goes through PostComResponse, so this call gets the unauthorized retry and the
        /// StringChamadaApi text with the posted JSON.
        /// </summary>
        public ResponseMuDto<GerarRemessaDto> GerarNumeroRemessa(OrcamentoCargaDto pedidoGerarRemessaDto)
        {
            return PostComResponse<GerarRemessaDto, OrcamentoCargaDto>("OrcamentoIntegracao/GerarNumeroRemessa", pedidoGerarRemessaDto);
        }

        public ResponseMuDto<bool> GravarControleRoteirizadorNotaFiscal(ControleRoteirizadorNotaFiscalDto controleRoteirizadorNotaFiscal)
        {
            return JsonHttpClient.PostAsync<dynamic, ResponseMuDto<bool>>(new Uri(_urlBase + "ControleRoteirizadorNotaFiscal/Gravar?token=" + _token.Token), JsonConvert.SerializeObject(controleRoteirizadorNotaFiscal)).Result;
        }

        /// <summary>
        /// Also routed through PostComResponse, unlike the sibling Gravar methods that post
        /// directly.
        /// </summary>
        public ResponseMuDto<bool> GravarControleRoteirizadorPedido(ControleRoteirizadorPedidoDto controleRoteirizadorPedido)
        {
            return PostComResponse<bool, ControleRoteirizadorPedidoDto>("ControleRoteirizadorPedido/Gravar", controleRoteirizadorPedido);
        }

        public ResponseMuDto<bool> AtualizarStatusPorPedidoRemessa(ControleRoteirizadorPedidoDto controleRoteirizadorPedido)
        {
            return JsonHttpClient.PostAsync<dynamic, ResponseMuDto<bool>>(new Uri(_urlBase + "ControleRoteirizadorPedido/atualizarStatusPorPedidoRemessa?token=" + _token.Token), JsonConvert.SerializeObject(controleRoteirizadorPedido)).Result;
        }

        /// <summary>
        /// Serializes the body beforehand so that the same string is posted; the logger is passed
        /// through to the HTTP client.
        /// </summary>
        public ResponseMuDto<bool> AtualizarCanhotoNotaFiscal(AtualizarCanhotoNotaFiscalDto canhotoNotaFiscalDto, Logger log)
        {
            var body = JsonConvert.SerializeObject(canhotoNotaFiscalDto);
            return JsonHttpClient.PostAsync<dynamic, ResponseMuDto<bool>>(new Uri(_urlBase + "fiscal/atualizarCanhotoNotaFiscal?token=" + _token.Token), body, log: log).Result;
        }

        public ResponseMuDto<bool> AtualizarEventoControleRoteirizadorNotaFiscal(ControleRoteirizadorNotaFiscalAtualizarEventoDto controleRoteirizadorNotaFiscalAtualizarEvento)
        {
            return JsonHttpClient.PostAsync<dynamic, ResponseMuDto<bool>>(new Uri(_urlBase + "ControleRoteirizadorNotaFiscal/atualizarEvento?token=" + _token.Token), JsonConvert.SerializeObject(controleRoteirizadorNotaFiscalAtualizarEvento)).Result;
        }

        public ResponseMuDto<bool> AtualizarStatusPorNotaControleRoteirizadorNotaFiscal(ControleRoteirizadorNotaFiscalAtualizarStatusPorNotaDto controleRoteirizadorNotaFiscalAtualizarStatusPorNota)
        {
            return JsonHttpClient.PostAsync<dynamic, ResponseMuDto<bool>>(new Uri(_urlBase + "ControleRoteirizadorNotaFiscal/AtualizarStatusPorNota?token=" + _token.Token), JsonConvert.SerializeObject(controleRoteirizadorNotaFiscalAtualizarStatusPorNota)).Result;
        }

        /// <summary>
        /// The endpoint segment is supplied by the caller. The URL is built as base + endPoint +
        /// "/gravar", so one method serves several integration-control resources.
        /// </summary>
        public ResponseMuDto<bool> GravarDadosIntegracao(ControleIntegracaoBaseDto controleIntegracao, string endPoint)
        {
            return JsonHttpClient.PostAsync<dynamic, ResponseMuDto<bool>>(new Uri(_urlBase + endPoint + "/gravar?token=" + _token.Token), JsonConvert.SerializeObject(controleIntegracao)).Result;
        }

        public ResponseMuDto<string> GravarDadosElmahError(ElmahErrorDto elmahError)
        {
            return JsonHttpClient.PostAsync<dynamic, ResponseMuDto<string>>(new Uri(_urlBase + "/ElmahError?token=" + _token.Token), JsonConvert.SerializeObject(elmahError)).Result;
        }


        /// <summary>
        /// Paged GET through GetComResponse, which retries once on an unauthorized response and
        /// fills StringChamadaApi and JsonRetornoApi.
        /// </summary>
        public ResponseMuDto<PageMessageDto<CargasAguardandoRoteirizacaoDto>> ObterCargasAguardandoRoteirizacao(int numeroPagina, int oidIntegracao, Logger log = null)
        {
            var request = _urlBase + "OrcamentoIntegracao/CargasAguardandoRoteirizacao?" +
                "token=" + _token.Token +
                "&oidIntegracao=" + oidIntegracao +
                "&numeroPagina=" + numeroPagina +
                "&tamanhoPagina=" + ConfigurationManager.AppSettings["pageSize"];

            return GetComResponse<PageMessageDto<CargasAguardandoRoteirizacaoDto>>(request, log);
        }

        /// <summary>
        /// Direct GET with no retry; the result is the envelope holding the last event id.
        /// </summary>
        public ResponseMuDto<int> ObterIdUltimoEventoRoteirizador()
        {
            string url = _urlBase + "EventoRoteirizador/obterIdUltimoEvento?token=" + _token.Token;

            return JsonHttpClient.GetAsync<ResponseMuDto<int>>(new Uri(url)).Result;

        }
        

        /// <summary>
        /// oidFilial is sent under the query name oidItem and only when supplied. The result is
        /// read through GetSemResponse, because this endpoint may return a bare string.
        /// </summary>
        public ResponseMuDto<string> ObterParametro(string nomeInterno, int? oidFilial = null, Logger log = null)
        {
            string parametros = _urlBase
                + "comum/parametro?token="
                + _token.Token
                + (oidFilial != null ? "&oidItem=" + oidFilial : String.Empty)
                + "&nomeInterno="
                + nomeInterno;

            if(log != null)
                log.Information("Chamada API Mu: " + parametros);

            return GetSemResponse<string>(parametros, log);
        }

        /// <summary>
        /// Uses PostSemResponse, so a bare bool response is wrapped in the envelope and an error
        /// object is reported through HasError.
        /// </summary>
        public ResponseMuDto<bool> ConfirmarEntregaExpedicao(ConfirmarEntregaExpedicaoDto confirmarEntregaExpedicaoDto)
        {
            return PostSemResponse<bool, ConfirmarEntregaExpedicaoDto>("fiscal/confirmarEntregaExpedicao", confirmarEntregaExpedicaoDto);
        }

        /// <summary>
        /// Direct POST with no retry; the optional logger is forwarded to the HTTP client.
        /// </summary>
        public ResponseMuDto<bool> GravarEventoRoteirizador(EventoRoteirizadorDto evento, Logger log = null)
        {
            return JsonHttpClient.PostAsync<dynamic, ResponseMuDto<bool>>(new Uri(_urlBase + "EventoRoteirizador/EventoRoteirizador?token=" + _token.Token), JsonConvert.SerializeObject(evento), log: log).Result;
        }

        /// <summary>
        /// Goes through GetComResponse for the single unauthorized retry and the raw JSON copy.
        /// </summary>
        public ResponseMuDto<IList<EventoRoteirizadorDto>> ObterListaEventosNaoProcessados(Logger log = null)
        {
            string url = _urlBase + "EventoRoteirizador/ListarEventosNaoProcessados?token=" + _token.Token;

            return GetComResponse<IList<EventoRoteirizadorDto>>(url, log);
        }
        /// <summary>
        /// Returns the server-side date and time through GetComResponse; no logger is passed.
        /// </summary>
        public ResponseMuDto<DateTime> ObterDataHoraBancoDeDados()
        {
            string url = _urlBase + "comum/ObterDataHoraBancoDeDados?token=" + _token.Token;

            return GetComResponse<DateTime>(url);
        }

        /// <summary>
        /// The version endpoint is called without a token. Every failure is converted into an error
        /// envelope, so this method returns instead of throwing.
        /// </summary>
        public ResponseMuDto<VersaoMuApiDto> ObterVersaoApi(Serilog.ILogger log)
        {
            VersaoMuApiDto muResult = null;

            string uriChamadaGet = _urlBase + "comum/obterversoes";

            try
            {
                log.Information("Obtendo versão API MU.");
                muResult = JsonHttpClient.GetAsync<VersaoMuApiDto>(new Uri(uriChamadaGet)).Result;
            }
            catch (AggregateException ex)
            {
                // The inner try exists so that the exception rethrown from the Handle predicate,
                // or a failure during the retry, is caught here and reported as an error response.
                try
                {
                    ex.Handle(inner =>
                    {
                        if (inner is UnauthorizedAccessException)
                        {
                            // GetToken authenticates only when no usable token is held, then the
                            // same tokenless URL is requested again.
                            GetToken();

                            muResult = JsonHttpClient.GetAsync<VersaoMuApiDto>(new Uri(uriChamadaGet)).Result;

                            return true;
                        }

                        // Any other inner exception rethrows the whole AggregateException, which
                        // the surrounding catch turns into an error response.
                        throw ex;
                    });
                }
                catch (Exception exAggregateException)
                {
                    // Message and stack trace are joined into one string, which is both logged and
                    // returned as UserMessage.
                    string mensagemDecodificada = $"Erro: {exAggregateException.Message} | " +
                        $"Stack: {exAggregateException.StackTrace}";
                    log.Error(mensagemDecodificada);

                    return new ResponseMuDto<VersaoMuApiDto>()
                    {
                        HasError = true,
                        Error = new Error()
                        {
                            UserMessage = mensagemDecodificada
                        },
                        Data = null,
                        StringChamadaApi = uriChamadaGet
                    };
                }

                // Reached only after a successful unauthorized retry, so the version details are
                // logged on that path alone.
                log.Information("Versão API: " + muResult.VersaoAplicacao + " | Versão DLL: " + muResult.VersaoDll);
            }

            // Reached after a first-try success or a successful retry; Data holds the deserialized
            // versions.
            return new ResponseMuDto<VersaoMuApiDto>()
            {
                HasError = false,
                Error = null,
                Data = muResult,
                StringChamadaApi = uriChamadaGet
            };
        }

        /// <summary>
        /// Direct POST with no retry; the conference items are serialized as the request body.
        /// </summary>
        public ResponseMuDto<bool> EnviarItemConferencia(EnviarItensConferenciaPedidoDto itensConf)
        {
            return JsonHttpClient.PostAsync<dynamic, ResponseMuDto<bool>>(new Uri(_urlBase + "venda/orcamento/EnviarItemConferencia?token=" + _token.Token), JsonConvert.SerializeObject(itensConf)).Result;
        }
    }
}
