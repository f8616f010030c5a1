/*
 * Keeps an XML settings file for scheduled integration jobs: a root element with one Integracao
 * element per job, keyed by its Nome attribute and carrying the CamposXML attributes. Check
 * creates the file when it is absent and fills in any missing job or attribute with defaults. The
 * Get and Update methods then read or change one attribute of one job. Each of those reloads the
 * file from disk inside a lock on this instance, and each save writes the main file and then a BKP
 * copy. CarregarArquivoXml restores the BKP copy when the main file has no root element.
 */
using MonitorIntegracaoFusion.Enums;
using Serilog;
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Collections.Generic;

namespace MonitorIntegracaoFusion.Application
{
    public class XmlMonitorIntegracaoFusionWriter
    {
        /// <summary>
        /// Folder prefix that file names are joined to by plain concatenation, so it must end with
        /// a path separator; with the default it yields
        /// c:\MonitorIntegracaoFusion\xml\MonitorIntegracaoFusion.xml.
        /// </summary>
        private readonly string xmlPath;
        private readonly string xmlName;
        private readonly string xmlExtension;
        private ILogger _logger;

        /// <summary>
        /// Attributes every Integracao element must carry. AddIntegration writes them in this
        /// order, and VerifyAndUpdate adds any that are missing, taking their values from
        /// ObterValorDefaultCampo.
        /// </summary>
        private readonly List<string> CamposXML = new List<string>
        {
            "Nome",
            "Habilitado",
            "Tempo",
            "UltimaExecucao",
            "UltimaExecucaoComSucesso",
            "UUID"

        };

        /// <summary>
        /// Serializes the load-change-save sequences of this instance so threads sharing it do not
        /// overwrite each other's edits; it does not coordinate separate instances or processes.
        /// </summary>
        private object thisLock = new Object();

        public XmlMonitorIntegracaoFusionWriter()
        {
            // The folder is resolved once here, while Create reads the xmlFolderPath setting again
            // on its own when it makes the folder.
            xmlPath = CarregarCaminhoXML();
            xmlName = "MonitorIntegracaoFusion";
            xmlExtension = ".xml";
        }

        public void SetLogger(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Returns the xmlFolderPath app setting, or the fixed default folder when the setting is
        /// missing, empty or whitespace.
        /// </summary>
        public string CarregarCaminhoXML()
        {
            string xmlFolderPath = ConfigurationManager.AppSettings["xmlFolderPath"];

            if (string.IsNullOrWhiteSpace(xmlFolderPath))
            {
                return "c:\\MonitorIntegracaoFusion\\xml\\";
            }
            else
            {
                return xmlFolderPath;
            }
        }

        public string CarregarCaminhoCompletoArquivoXML()
        {
            return xmlPath + xmlName + xmlExtension;
        }

        /// <summary>
        /// The backup sits beside the main file with BKP before the extension, giving
        /// MonitorIntegracaoFusionBKP.xml.
        /// </summary>
        public string CarregarCaminhoCompletoArquivoBackupXML()
        {
            return xmlPath + xmlName + "BKP" + xmlExtension;
        }

        /// <summary>
        /// Creates the folder if needed and writes a file holding only an XML declaration and an
        /// empty MonitorIntegracaoFusion root, replacing any file already at that path.
        /// </summary>
        public void Create()
        {

            string xmlFolderPath = ConfigurationManager.AppSettings["xmlFolderPath"];
            xmlFolderPath = !string.IsNullOrWhiteSpace(xmlFolderPath) ? xmlFolderPath : "c:\\MonitorIntegracaoFusion\\xml\\";

            if (!Directory.Exists(xmlFolderPath))
            {
                Directory.CreateDirectory(xmlFolderPath);
            }

            XmlTextWriter textWriter = new XmlTextWriter(CarregarCaminhoCompletoArquivoXML(), null);

            textWriter.WriteStartDocument();
            textWriter.Formatting = Formatting.Indented;
            textWriter.WriteStartElement("MonitorIntegracaoFusion");
            // WriteFullEndElement emits a separate closing tag instead of a self-closing one, so
            // the empty root is written as an open and close pair.
            textWriter.WriteFullEndElement();
            textWriter.Close();
        }

        /// <summary>
        /// Makes sure the file exists, then loads it once so that a rootless file is restored from
        /// backup before any job is checked. It then ensures each of the eight listed job types has
        /// a complete element. An exception from VerifyAndUpdate propagates, so the types after it
        /// in the list are not checked.
        /// </summary>
        public void Check()
        {
            if (!File.Exists(CarregarCaminhoCompletoArquivoXML()))
            {
                Create();
            }

            CarregarArquivoXml();

            VerifyAndUpdate(TipoIntegracao.EnviarTransportadoras);
            VerifyAndUpdate(TipoIntegracao.EnviarPedidos);
            VerifyAndUpdate(TipoIntegracao.ExcluirPedidoCarga);
            VerifyAndUpdate(TipoIntegracao.EnviarNotasFiscais);
            VerifyAndUpdate(TipoIntegracao.ExcluirNotaCarga);
            VerifyAndUpdate(TipoIntegracao.BuscarCargasRoteirizadas);
            VerifyAndUpdate(TipoIntegracao.ObterEventosRoteirizador);
            VerifyAndUpdate(TipoIntegracao.ProcessarEventosRoteirizador);
        }

        /// <summary>
        /// Finds the element whose Nome equals the enum name, for example Nome="EnviarPedidos".
        /// When there is none, it appends a new element with all defaults; otherwise it adds only
        /// the missing attributes, keeps existing values, and saves. Any error, including a
        /// duplicate Nome (SingleOrDefault throws) or a non-numeric defaultTime, is logged and
        /// rethrown as a plain Exception with that message.
        /// </summary>
        private void VerifyAndUpdate(TipoIntegracao tipoIntegracao)
        {
            if (!File.Exists(CarregarCaminhoCompletoArquivoXML()))
            {
                Create();
            }

            try
            {
                XElement integracaoXml;
                string xmlDefaultTime = ConfigurationManager.AppSettings["defaultTime"];
                // Interval for newly added jobs: the defaultTime setting parsed as an int, or 5000
                // when it is blank.
                var defaultTime = !string.IsNullOrWhiteSpace(xmlDefaultTime) ? int.Parse(xmlDefaultTime) : 5000;

                lock (thisLock)
                {
                    XElement xml = CarregarArquivoXml();

                    integracaoXml = xml.Elements()
                        .SingleOrDefault(x =>
                        {
                            var atributo = x.Attribute("Nome");
                            return atributo != null && atributo.Value.Equals(tipoIntegracao.ToString());
                        });

                    if (integracaoXml == null)
                    {
                        // AddIntegration reloads and saves the file itself while this lock is
                        // still held, so the xml loaded above is discarded.
                        AddIntegration(tipoIntegracao.ToString(), defaultTime);
                        return;
                    }

                    CamposXML.ForEach(atributo =>
                    {
                        if (integracaoXml.Attribute(atributo) == null)
                        {
                            integracaoXml.Add(new XAttribute(atributo, ObterValorDefaultCampo(atributo, tipoIntegracao.ToString(), defaultTime)));
                        }
                    });

                    // Saves even when no attribute was added, which also rewrites the backup.
                    SaveXML(xml);
                }
            }
            catch (Exception ex)
            {
                string mensagemErro = $"[{tipoIntegracao}] - Erro ao verificar e atualizar arquivo XML: { ex.Message }";
                _logger.Error(mensagemErro);
                throw new Exception(mensagemErro);
            }
        }

        /// <summary>
        /// Writes the main file first and the backup second, so the backup is refreshed only after
        /// the main save succeeded; if the main save throws, the previous backup is left unchanged.
        /// </summary>
        private void SaveXML(XElement xml)
        {
            xml.Save(CarregarCaminhoCompletoArquivoXML());
            if (File.Exists(CarregarCaminhoCompletoArquivoBackupXML()))
            {
                File.Delete(CarregarCaminhoCompletoArquivoBackupXML());
            }
            xml.Save(CarregarCaminhoCompletoArquivoBackupXML());
        }

        private void CopyXmlDocument(string oldfile, string newfile, XElement xml)
        {

            var documento = new System.Xml.XmlDocument();
            documento.Load(oldfile);

            if (File.Exists(newfile))
            {
                File.Delete(newfile);
            }
            documento.Save(newfile);

        }

        /// <summary>
        /// Loads the backup, overwrites the main file with it, and returns it. If the backup itself
        /// cannot be loaded, the main file is not touched, and the error is logged and rethrown
        /// wrapped.
        /// </summary>
        private XElement RecuperarBackupArquivoXML()
        {
            try
            {
                XElement xml = XElement.Load(CarregarCaminhoCompletoArquivoBackupXML());

                if (File.Exists(CarregarCaminhoCompletoArquivoXML()))
                {
                    File.Delete(CarregarCaminhoCompletoArquivoXML());
                }

                xml.Save(CarregarCaminhoCompletoArquivoXML());

                _logger.Warning("Arquivo backup do arquivo XML de configuração de Threads restaurado com SUCESSO!");
                _logger.Warning("");
                _logger.Warning("");
                return xml;
            }
            catch (Exception e)
            {
                var errorString = "Erro ao carregar arquivo de configuração das threads (XML): " + e.Message + " Verifique se o arquivo não está vazio ou corrompido.";
                _logger.Error(errorString);
                throw new Exception(errorString, e);
            }
        }

        /// <summary>
        /// Loads the main file. Only an exception whose message is exactly "Root element is
        /// missing.", as loading an empty file gives, switches to restoring the backup. Any other
        /// load error is logged and rethrown wrapped, with the original as the inner exception.
        /// </summary>
        private XElement CarregarArquivoXml()
        {
            try
            {
                return XElement.Load(CarregarCaminhoCompletoArquivoXML());
            }
            catch (Exception e)
            {
                if (e.Message.Equals("Root element is missing."))
                {
                    _logger.Warning("");
                    _logger.Warning("");
                    _logger.Warning("Arquivo XML de configuração de Threads vazio ou corrompido!");
                    _logger.Warning("");
                    _logger.Warning("");
                    _logger.Warning("Restaurando backup do arquivo XML de configuração de Threads automáticamente.");
                    _logger.Warning("");
                    _logger.Warning("");
                    return RecuperarBackupArquivoXML();
                }
                else
                {
                    var errorString = "Erro ao carregar arquivo de configuração das threads (XML): " + e.Message + " Verifique se o arquivo não está vazio ou corrompido.";
                    _logger.Error(errorString);
                    throw new Exception(errorString, e);
                }
            }
        }

        /// <summary>
        /// Builds an Integracao element with every CamposXML attribute at its default, appends it
        /// to a freshly loaded file, and saves. For example, nome EnviarPedidos and tempo 5000 give
        /// Nome="EnviarPedidos" Habilitado="0" Tempo="5000" with empty UltimaExecucao,
        /// UltimaExecucaoComSucesso and UUID. It does not look for an existing element with the
        /// same Nome.
        /// </summary>
        private void AddIntegration(string nome, int tempo)
        {
            if (!File.Exists(CarregarCaminhoCompletoArquivoXML()))
            {
                Create();
            }

            XElement integracaoXml = new XElement("Integracao");

            CamposXML.ForEach(atributo =>
            {
                integracaoXml.Add(new XAttribute(atributo, ObterValorDefaultCampo(atributo, nome, tempo)));
            });

            XElement xml = CarregarArquivoXml();
            xml.Add(integracaoXml);

            SaveXML(xml);
        }

        /// <summary>
        /// Default text for one attribute: a new job starts disabled ("0") with the given interval
        /// and with empty timestamps and UUID. The getters read those empty values as
        /// DateTime.MinValue, null and Guid.Empty.
        /// </summary>
        private string ObterValorDefaultCampo(string campo, string nome, int tempo)
        {
            switch (campo)
            {
                case "Nome":
                    return nome;
                case "Habilitado":
                    return "0";
                case "Tempo":
                    return tempo.ToString();
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Returns Tempo from the first element named nome, or 0 when that element or attribute is
        /// absent. A Tempo that is not an integer throws FormatException, which is logged and
        /// rethrown.
        /// </summary>
        public int GetMilliseconds(string nome)
        {
            if (!File.Exists(CarregarCaminhoCompletoArquivoXML()))
            {
                Create();
            }

            try
            {
                lock (thisLock)
                {
                    XElement xml = CarregarArquivoXml();
                    var integracaoXml = xml.Elements()
                        .FirstOrDefault(x =>
                        {
                            var atributo = x.Attribute("Nome");
                            return atributo != null && atributo.Value.Equals(nome);
                        })?.Attribute("Tempo");

                    return integracaoXml == null ? 0 : int.Parse(integracaoXml.Value);
                }
            }
            catch (Exception e)
            {
                _logger.Error($"[{nome}] - Erro ao obter intervalo de execução da thread: [{e.Message}]");
                throw e;
            }
        }

        /// <summary>
        /// True only when Habilitado is exactly "1"; any other text, including the default "0",
        /// means disabled. An unknown nome or a missing Habilitado leaves habilitado null, so
        /// reading Value throws, and that error is logged and rethrown.
        /// </summary>
        public bool IsToBeExecuted(string nome)
        {
            if (!File.Exists(CarregarCaminhoCompletoArquivoXML()))
            {
                Create();
            }

            try
            {
                lock (thisLock)
                {
                    XElement xml = CarregarArquivoXml();
                    var habilitado = xml.Elements()
                        .FirstOrDefault(x =>
                        {
                            var atributo = x.Attribute("Nome");
                            return atributo != null && atributo.Value.Equals(nome);
                        })?.Attribute("Habilitado");

                    return habilitado.Value.Equals("1");
                }
            }
            catch (Exception e)
            {
                _logger.Error($"[{nome}] - Erro ao verificar se a thread está habilitada para execução: [{e.Message}]");
                throw e;
            }
        }

        /// <summary>
        /// Reads UltimaExecucao with DateTime.Parse and gives DateTime.MinValue when the attribute
        /// is absent or empty. Each failure is logged and the whole read is repeated with no limit
        /// or pause, so a value that never parses keeps this call looping.
        /// </summary>
        public DateTime GetLastExecution(string nome)
        {
            if (!File.Exists(CarregarCaminhoCompletoArquivoXML()))
            {
                Create();
            }

            while (true)
            {
                try
                {
                    lock (thisLock)
                    {
                        XElement xml = CarregarArquivoXml();
                        var ultimaExecucaoAttr = xml.Elements()
                            .FirstOrDefault(x =>
                            {
                                var atributo = x.Attribute("Nome");
                                return atributo != null && atributo.Value.Equals(nome);
                            })?.Attribute("UltimaExecucao");

                        return string.IsNullOrEmpty(ultimaExecucaoAttr?.Value) ? DateTime.MinValue : DateTime.Parse(ultimaExecucaoAttr.Value);
                    }
                }
                catch (Exception e)
                {
                    _logger.Error($"[{nome}] - Erro ao obter ultima execução: [{e.Message}]");
                }
            }
        }

        /// <summary>
        /// Follows the same retry pattern as GetLastExecution for the UUID attribute. An absent or
        /// empty value gives Guid.Empty, and text that Guid.Parse rejects is retried indefinitely.
        /// </summary>
        public Guid GetUuid(string nome)
        {
            if (!File.Exists(CarregarCaminhoCompletoArquivoXML()))
            {
                Create();
            }

            while (true)
            {
                try
                {
                    lock (thisLock)
                    {
                        XElement xml = CarregarArquivoXml();
                        var uuidAttr = xml.Elements()
                            .FirstOrDefault(x =>
                            {
                                var atributo = x.Attribute("Nome");
                                return atributo != null && atributo.Value.Equals(nome);
                            })?.Attribute("UUID");

                        return string.IsNullOrEmpty(uuidAttr?.Value) ? Guid.Empty : Guid.Parse(uuidAttr.Value);
                    }
                }
                catch (Exception e)
                {
                    _logger.Error($"[{nome}] - Erro ao obter ultima UUID: [{e.Message}]");
                }
            }
        }

        /// <summary>
        /// Returns null when UltimaExecucaoComSucesso is absent or empty. Otherwise it tries the
        /// exact pattern yyyy-MM-dd HH:mm:ss.fff in the defaultCulture setting, then a general
        /// parse in the current culture. If both fail, it logs and returns DateTime.MinValue, the
        /// value TryParse leaves, instead of null. A missing or invalid defaultCulture throws
        /// inside the try, and that is logged and retried.
        /// </summary>
        public DateTime? GetLastSuccessfulExecution(string nome)
        {
            if (!File.Exists(CarregarCaminhoCompletoArquivoXML()))
            {
                Create();
            }

            while (true)
            {
                try
                {
                    lock (thisLock)
                    {
                        XElement xml = CarregarArquivoXml();
                        var ultimaExecucaoComSucesso = xml.Elements()
                            .FirstOrDefault(x =>
                            {
                                var atributo = x.Attribute("Nome");
                                return atributo != null && atributo.Value.Equals(nome);
                            })?.Attribute("UltimaExecucaoComSucesso");

                        if (string.IsNullOrEmpty(ultimaExecucaoComSucesso?.Value))
                            return null;

                        DateTime dataComSucesso;

                        if (!DateTime.TryParseExact(
                            ultimaExecucaoComSucesso.Value,
                            "yyyy-MM-dd HH:mm:ss.fff",
                            new CultureInfo(ConfigurationManager.AppSettings["defaultCulture"]),
                            DateTimeStyles.None,
                            out dataComSucesso))
                        {
                            // UpdateLastSuccessfulExecution stores yyyy-MM-dd HH:mm:ss with no
                            // milliseconds, so its values fail the exact pattern above and are
                            // read by this general parse.
                            if (!DateTime.TryParse(ultimaExecucaoComSucesso.Value, out dataComSucesso))
                                _logger.Error($"[{nome}] - Erro na conversao da data [{ultimaExecucaoComSucesso.Value}]");
                        }

                        return dataComSucesso;
                    }
                }
                catch (Exception e)
                {
                    _logger.Error($"[{nome}] - Erro ao obter ultima execução com sucesso: [{e.Message}]");
                }
            }
        }

        /// <summary>
        /// Sets UltimaExecucao on the named element in the XML date-time form that
        /// XAttribute.SetValue produces, then saves. An unknown nome changes nothing, but the file
        /// and the backup are still saved. Errors are logged and the whole load-change-save is
        /// repeated until it succeeds.
        /// </summary>
        public void UpdateLastExecution(string nome, DateTime ultimaExecucao)
        {
            if (!File.Exists(CarregarCaminhoCompletoArquivoXML()))
            {
                Create();
            }

            bool valorAtualizado = false;

            while (!valorAtualizado)
            {
                try
                {
                    lock (thisLock)
                    {
                        XElement xml = CarregarArquivoXml();

                        var integracaoXml = xml.Elements()
                            .FirstOrDefault(x =>
                            {
                                var atributo = x.Attribute("Nome");
                                return atributo != null && atributo.Value.Equals(nome);
                            })?.Attribute("UltimaExecucao");

                        integracaoXml?.SetValue(ultimaExecucao);

                        SaveXML(xml);
                        valorAtualizado = true;
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error($"[{nome}] - Erro ao atualizar ultima execução: [{ex.Message}]");
                }
            }
        }

        /// <summary>
        /// Follows the same pattern as UpdateLastExecution for the UUID attribute. The Guid is
        /// written in its default hyphenated form, which GetUuid reads back with Guid.Parse.
        /// </summary>
        public void UpdateUuid(string nome, Guid guid)
        {
            if (!File.Exists(CarregarCaminhoCompletoArquivoXML()))
            {
                Create();
            }

            bool valorAtualizado = false;

            while (!valorAtualizado)
            {
                try
                {
                    lock (thisLock)
                    {
                        XElement xml = CarregarArquivoXml();

                        var integracaoXml = xml.Elements()
                            .FirstOrDefault(x =>
                            {
                                var atributo = x.Attribute("Nome");
                                return atributo != null && atributo.Value.Equals(nome);
                            })?.Attribute("UUID");

                        integracaoXml?.SetValue(guid);

                        SaveXML(xml);
                        valorAtualizado = true;
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error($"[{nome}] - Erro ao atualizar UUID: [{ex.Message}]");
                }
            }
        }

        /// <summary>
        /// Stores the time as text in the pattern yyyy-MM-dd HH:mm:ss, dropping milliseconds, then
        /// saves. Retry and unknown-name behaviour match UpdateLastExecution.
        /// </summary>
        public void UpdateLastSuccessfulExecution(string nome, DateTime ultimaExecucaoComSucesso)
        {
            if (!File.Exists(CarregarCaminhoCompletoArquivoXML()))
            {
                Create();
            }

            bool valorAtualizado = false;

            while (!valorAtualizado)
            {
                try
                {
                    lock (thisLock)
                    {
                        XElement xml = CarregarArquivoXml();

                        var integracaoXml = xml.Elements()
                            .FirstOrDefault(x =>
                            {
                                var atributo = x.Attribute("Nome");
                                return atributo != null && atributo.Value.Equals(nome);
                            })?.Attribute("UltimaExecucaoComSucesso");

                        integracaoXml?.SetValue(ultimaExecucaoComSucesso.ToString("yyyy-MM-dd HH:mm:ss"));

                        SaveXML(xml);
                        valorAtualizado = true;
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error($"[{nome}] - Erro ao atualizar ultima execução com sucesso: [{ex.Message}]");
                }
            }
        }
    }
}
