/*
 * Sends JSON HTTP requests through one shared client and turns the response body into typed
 * objects with Newtonsoft.Json. Each public method builds a GET or POST message and hands it to
 * EnviarAsync, which sets the Accept header, logs the request and the status with the body when a
 * logger is given, and returns the body as text. The body is returned even for an error status if
 * it is not blank, so error JSON reaches the caller. The Dynamic variants try the success type
 * first and fall back to the error type.
 */
using Newtonsoft.Json;
using MonitorIntegracaoFusion.Helpers;
using Serilog.Core;
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace MonitorIntegracaoFusion.Infrastructure.Helpers
{
    public static class JsonHttpClient
    {
        /// <summary>
        /// One static instance serves every call, so per-request settings such as Accept go on each
        /// message, never on the client.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();

        public static async Task<T> GetAsync<T>(Uri uri, string contentType = "application/json", DadosRetorno retornoApi = null, Logger log = null)
        {
            var json = await EnviarAsync(new HttpRequestMessage(HttpMethod.Get, uri), contentType, log);
            // Copies the raw body into the caller's object so it can log or inspect the text as
            // well as the deserialized value.
            if (retornoApi != null)
                retornoApi.Json = json;

            return JsonConvert.DeserializeObject<T>(json);
        }

        public static async Task<object> GetAsyncDynamic<TSucesso, TErro>(Uri uri, string contentType = "application/json", Logger log = null)
        {
            var json = await EnviarAsync(new HttpRequestMessage(HttpMethod.Get, uri), contentType, log);
            return DesserializarSucessoOuErro<TSucesso, TErro>(json);
        }

        public static async Task<TRetorno> PostAsync<TEnvio, TRetorno>(Uri uri, TEnvio corpo, Logger log = null)
        {
            var json = await EnviarAsync(MontarPost(uri, corpo), "application/json", log);
            return JsonConvert.DeserializeObject<TRetorno>(json);
        }

        public static async Task<object> PostAsyncDynamic<TEnvio, TSucesso, TErro>(Uri uri, TEnvio corpo)
        {
            var json = await EnviarAsync(MontarPost(uri, corpo), "application/json", null);
            return DesserializarSucessoOuErro<TSucesso, TErro>(json);
        }

        private static HttpRequestMessage MontarPost<TEnvio>(Uri uri, TEnvio corpo)
        {
            // A string body is sent as it is; serializing it again would wrap it in quotes,
            // turning {"a":1} into "{\"a\":1}".
            var texto = corpo as string ?? JsonConvert.SerializeObject(corpo);
            return new HttpRequestMessage(HttpMethod.Post, uri) { Content = new StringContent(texto, Encoding.UTF8, "application/json") };
        }

        private static async Task<string> EnviarAsync(HttpRequestMessage requisicao, string contentType, Logger log)
        {
            // ParseAdd appends to the Accept header, so GET callers can ask for a type other than
            // application/json.
            requisicao.Headers.Accept.ParseAdd(contentType);
            log?.Information($"[{requisicao.Method}] {requisicao.RequestUri}");

            using (var resposta = await _httpClient.SendAsync(requisicao))
            {
                var json = await resposta.Content.ReadAsStringAsync();
                log?.Information($"[{(int)resposta.StatusCode}] {json}");

                // A 401 always throws, even if the body has content, so callers can tell an
                // authorization failure apart from other errors.
                if (resposta.StatusCode == HttpStatusCode.Unauthorized)
                    throw new UnauthorizedAccessException($"Acesso não autorizado à API: {requisicao.RequestUri.GetLeftPart(UriPartial.Path)}");

                // A failing status with text in its body, such as a 500 carrying error JSON, is
                // returned instead; only a blank body throws here.
                if (!resposta.IsSuccessStatusCode && string.IsNullOrWhiteSpace(json))
                    throw new HttpRequestException($"Erro ao chamar a API [StatusCode: {resposta.StatusCode}]: {requisicao.RequestUri.GetLeftPart(UriPartial.Path)}");

                return json;
            }
        }

        /// <summary>
        /// The return type is object, so callers must check whether the result is TSucesso or
        /// TErro. The fallback runs only when the first attempt throws JsonException. Error JSON
        /// that still fits TSucesso comes back as TSucesso with its unmatched members left at their
        /// defaults.
        /// </summary>
        private static object DesserializarSucessoOuErro<TSucesso, TErro>(string json)
        {
            try
            {
                return JsonConvert.DeserializeObject<TSucesso>(json);
            }
            catch (JsonException)
            {
                return JsonConvert.DeserializeObject<TErro>(json);
            }
        }
    }
}
