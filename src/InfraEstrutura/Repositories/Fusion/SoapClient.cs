/*
 * Posts SOAP envelopes to the routing web service and returns the text of the first resParam
 * element in the reply. Endpoint, login, password and page size are read from appSettings into
 * static fields. ChamarWebServiceComJson wraps a JSON payload in a CDATA array_dados element next
 * to limite_padrao, while ChamarWebServiceSemJson adds one child element per dictionary entry.
 * Both put the method name in the body and in the SOAPAction header, block on the async calls, and
 * throw on a non-success status.
 */
using MonitorIntegracaoFusion.Infrastructure.Fusion.DTO.BuscarDados;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace GalraRo.MonitorIntegracaoFusion.InfraEstrutura.Repositories.Fusion
{
    public class SoapClient
    {
        /// <summary>
        /// These values are read once, when the type is first used. A missing
        /// webServiceRoteirizacao key makes new Uri throw on every call.
        /// </summary>
        private static readonly string webServiceRoteirizacao = ConfigurationManager.AppSettings["webServiceRoteirizacao"];
        private static readonly string loginWebServiceRoteirizacao = ConfigurationManager.AppSettings["loginWebServiceRoteirizacao"];
        private static readonly string senhaWebServiceRoteirizacao = ConfigurationManager.AppSettings["senhaWebServiceRoteirizacao"];
        /// <summary>
        /// This is sent as limite_padrao in JSON calls only. A missing key converts to 0, while a
        /// non-numeric value throws during type initialization and leaves every member unusable.
        /// </summary>
        private static readonly int limiteItens = Convert.ToInt32(ConfigurationManager.AppSettings["pageSize"]);
        /// <summary>
        /// When buscarCargasDto is given, its RetornoApi also receives the whole reply XML, not
        /// just the extracted resParam text.
        /// </summary>
        public static string ChamarWebServiceComJson(string metodo, string dadosJson, BuscarCargasDto buscarCargasDto = null)
        {
            try
            {
                var httpClientHandler = new HttpClientHandler
                {
                    AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
                };

                // A new client is created for each call, and disposing it also disposes the
                // handler created above.
                using (var httpClient = new HttpClient(httpClientHandler))
                {
                    var httpRequestMessage = new HttpRequestMessage
                    {
                        RequestUri = new Uri(webServiceRoteirizacao),
                        Method = HttpMethod.Post,
                        Content = new StringContent(MontarXmlSoap(metodo, loginWebServiceRoteirizacao, senhaWebServiceRoteirizacao, dadosJson), Encoding.UTF8, "text/xml")
                    };

                    // This clears only request headers; the text/xml content type set by
                    // StringContent stays on the content.
                    httpRequestMessage.Headers.Clear();
                    // For metodo "Metodo" the header is urn:myInputNamespace/Metodo, matching the
                    // namespace of the body element.
                    httpRequestMessage.Headers.Add("SOAPAction", "urn:myInputNamespace/" + metodo);

                    // Blocking on Result wraps failures in an AggregateException, which the catch
                    // blocks below handle.
                    var httpResponse = httpClient.SendAsync(httpRequestMessage).Result;
                    if (!httpResponse.IsSuccessStatusCode)
                    {
                        // Example message: Erro ao obter resposta API: [StatusCode: NotFound] -
                        // Not Found. An empty reason phrase is replaced by "Erro não definido."
                        throw new Exception($"Erro ao obter resposta API: [StatusCode: {httpResponse.StatusCode}]"
                                                + " - " + (!string.IsNullOrEmpty(httpResponse.ReasonPhrase) ? httpResponse.ReasonPhrase : "Erro não definido."));
                    }

                    // XDocument.Load throws on a reply body that is not XML. The parsed document
                    // is turned back into a string and parsed again by DeserializarXml.
                    var xml = XDocument.Load(new StreamReader(httpResponse.Content.ReadAsStreamAsync().Result));
                    var responseString = DeserializarXml(xml.ToString());

                    if (buscarCargasDto != null)
                        buscarCargasDto.RetornoApi = xml.ToString();

                    return responseString;
                }
            }
            catch (AggregateException ex)
            {
                // A timed-out HttpClient request surfaces as TaskCanceledException inside the
                // aggregate. Throwing the inner exception lets callers catch it directly.
                if (ex.InnerException is TaskCanceledException)
                {
                    throw ex.InnerException;
                }

                throw;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// This follows the same request flow as ChamarWebServiceComJson. The body holds one
        /// element per dictionary entry, has no limite_padrao, and the raw reply is not handed
        /// back.
        /// </summary>
        public static string ChamarWebServiceSemJson(string metodo, Dictionary<string, string> dadosXml)
        {
            try
            {
                var httpClientHandler = new HttpClientHandler
                {
                    AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
                };

                using (var httpClient = new HttpClient(httpClientHandler))
                {
                    var httpRequestMessage = new HttpRequestMessage
                    {
                        RequestUri = new Uri(webServiceRoteirizacao),
                        Method = HttpMethod.Post,
                        Content = new StringContent(MontarXmlSoapDados(metodo, loginWebServiceRoteirizacao, senhaWebServiceRoteirizacao, dadosXml), Encoding.UTF8, "text/xml")
                    };

                    httpRequestMessage.Headers.Clear();
                    httpRequestMessage.Headers.Add("SOAPAction", "urn:myInputNamespace/" + metodo);

                    var httpResponse = httpClient.SendAsync(httpRequestMessage).Result;
                    if (!httpResponse.IsSuccessStatusCode)
                    {
                        throw new Exception($"Erro ao obter resposta API: [StatusCode: {httpResponse.StatusCode}]"
                                                + " - " + (!string.IsNullOrEmpty(httpResponse.ReasonPhrase) ? httpResponse.ReasonPhrase : "Erro não definido."));
                    }

                    var xml = XDocument.Load(new StreamReader(httpResponse.Content.ReadAsStreamAsync().Result));
                    return DeserializarXml(xml.ToString());
                }
            }
            catch (AggregateException ex)
            {
                if (ex.InnerException is TaskCanceledException)
                {
                    throw ex.InnerException;
                }

                throw ex;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private static string MontarXmlSoap(string metodo, string usuario, string senha, string dadosJson)
        {
            XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
            XNamespace xmlns = "urn:myInputNamespace";
            XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";
            XNamespace xsd = "http://www.w3.org/2001/XMLSchema";

            // Builds Envelope/Body/metodo with login, senha, limite_padrao and array_dados. Each
            // backslash-quote pair in the JSON becomes the characters &#34 before it goes into
            // CDATA, where XML parsers do not decode entities, so those characters arrive as
            // written. A null dadosJson throws here.
            var doc = new XDocument(
                            new XDeclaration("1.0", "UTF-8", "no"),
                            new XElement(soap + "Envelope",
                                    new XAttribute(XNamespace.Xmlns + "xsi", xsi),
                                    new XAttribute(XNamespace.Xmlns + "xsd", xsd),
                                    new XAttribute(XNamespace.Xmlns + "soap", soap),
                                    new XElement(soap + "Body",
                                        new XElement(xmlns + metodo,
                                            new XElement(xmlns + "login", usuario),
                                            new XElement(xmlns + "senha", senha),
                                            new XElement(xmlns + "limite_padrao", limiteItens),
                                            new XElement(xmlns + "array_dados", new XCData(dadosJson.Replace("\\\"", "&#34")))))));

            return doc.ToString();
        }

        /// <summary>
        /// A null or empty dadosXml yields a body with only login and senha. Otherwise entries are
        /// appended in dictionary enumeration order, and a key that is not a valid XML name throws.
        /// </summary>
        private static string MontarXmlSoapDados(string metodo, string usuario, string senha, Dictionary<string, string> dadosXml)
        {
            XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
            XNamespace xmlns = "urn:myInputNamespace";
            XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";
            XNamespace xsd = "http://www.w3.org/2001/XMLSchema";

            var doc = new XDocument(
                            new XDeclaration("1.0", "UTF-8", "no"),
                            new XElement(soap + "Envelope",
                                    new XAttribute(XNamespace.Xmlns + "xsi", xsi),
                                    new XAttribute(XNamespace.Xmlns + "xsd", xsd),
                                    new XAttribute(XNamespace.Xmlns + "soap", soap),
                                    new XElement(soap + "Body",
                                        new XElement(xmlns + metodo,
                                            new XElement(xmlns + "login", usuario),
                                            new XElement(xmlns + "senha", senha)))));

            // Descendants is lazy, so First() re-runs the search on each pass; it finds the method
            // element built just above.
            var body = doc.Descendants(xmlns + metodo);

            if (dadosXml != null && dadosXml.Count > 0)
            {
                foreach (var nodeXml in dadosXml)
                {
                    // A null value adds an empty element, since XElement ignores null content.
                    body.First().Add(new XElement(xmlns + nodeXml.Key, nodeXml.Value));
                }
            }

            return doc.ToString();
        }

        /// <summary>
        /// Picks the first element named resParam at any depth, whatever its namespace prefix.
        /// Value joins all its descendant text, so &lt;ns:resParam&gt;abc&lt;/ns:resParam&gt;
        /// yields abc, and a reply without the element yields an empty string.
        /// </summary>
        private static string DeserializarXml(string xml)
        {
            var resParam = XDocument.Parse(xml).Descendants().FirstOrDefault(elemento => elemento.Name.LocalName == "resParam");

            return resParam?.Value ?? string.Empty;
        }
    }
}
