/*
 * Windows service entry point that wires the integration services together and starts them. On
 * start it logs version and configuration values, requests an MU API token, verifies the API
 * version against the required minimum and checks the monitor's XML file. Only then does it launch
 * a single managing thread that hands the enabled services to GerenciadorThreads. Which services
 * run comes from static flags set through the constructor or SetRodarTodasThreads; each service is
 * enabled when its own flag or the run-all flag is true. Stopping asks the manager to halt its
 * threads and waits for the managing thread to finish.
 */
using MonitorIntegracaoFusion.Business.Interfaces;
using MonitorIntegracaoFusion.ThreadManager;
using Serilog;
using System;
using System.Configuration;
using System.Threading;

namespace MonitorIntegracaoFusion.Application
{
    public class Main : System.ServiceProcess.ServiceBase
    {
        private readonly ITokenService _tokenService;
        private readonly ITransportadorasService _transportadoraService;
        private readonly IPedidosService _pedidoService;
        private readonly IExcluirPedidoCargaService _excluirPedidoCargaService;
        private readonly IEnvioNotasService _envioNotasService;
        private readonly IExcluirNotaCargaService _excluirNotaCargaService;
        private readonly IBuscaCargasRoteirizadasService _buscaCargasRoteirizadasService;
        private readonly IObterEventosRoteirizadorService _obterEventosRoteirizadorService;
        private readonly IProcessarEventosRoteirizadorService _processarEventosRoteirizadorService;
        private readonly IVerificarVersaoApiService _verificarVersaoApiService;
        private readonly ILogger _logger;

        /// <summary>
        /// Static, so the thread handle and the run flags are shared by every Main instance in the
        /// process; OnStop joins this thread.
        /// </summary>
        private static Thread _threadGerenciadora;
        /// <summary>
        /// Flags only ever turn on: the constructor sets them to true when the matching argument is
        /// true and never resets them, so a flag set by an earlier instance stays set.
        /// </summary>
        private static bool _rodarTransportadora = false;
        private static bool _rodarPedidos = false;
        private static bool _rodarExcluirPedidos = false;
        private static bool _rodarEnviarNotas = false;
        private static bool _rodarExcluirNotas = false;
        private static bool _rodarBuscarCargas = false;
        private static bool _rodarObterEventos = false;
        private static bool _rodarProcessarEventos = false;
        /// <summary>
        /// When true, overrides every individual flag in IniciarThreads and enables all services.
        /// </summary>
        private static bool _rodarTodasThreads = false;
        private GerenciadorThreads gerenciadorThreads;
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Logged at start-up and passed to the API version check; being public and static, it is
        /// readable without an instance.
        /// </summary>
        public static readonly string _versaoMonitor = "1.11.0";
        private readonly string _dataVersao = "23/04/2025 00:00:00";
        /// <summary>
        /// Minimum MU API version; it must have three dot-separated parts for the version check to
        /// parse it.
        /// </summary>
        private readonly string _versaoMinimaApiMU = "5.64.3";

        public Main(bool rodarEnviarTransportadoras, bool rodarEnviarPedidos, bool rodarExcluirPedidos, bool rodarEnviarNotas, bool rodarExcluirNotas, bool rodarBuscarCargas, bool rodarObterEventos, bool rodarProcessarEventos, bool rodarTodasThreads,
            ITokenService tokenService,
            ITransportadorasService transportadoraService,
            IPedidosService pedidoService,
            IExcluirPedidoCargaService excluirPedidoCargaService,
            IEnvioNotasService envioNotasService,
            IExcluirNotaCargaService excluirNotaCargaService,
            IBuscaCargasRoteirizadasService buscaCargasRoteirizadasService,
            IObterEventosRoteirizadorService obterEventosRoteirizadorService,
            IProcessarEventosRoteirizadorService processarEventosRoteirizadorService,
            ILogger logger,
            IVerificarVersaoApiService verificarVersaoApiService)
        {
            InitializeComponent();
            // Created here rather than in StartUp, so OnStop reaches the same instance that runs
            // the threads.
            this.gerenciadorThreads = new GerenciadorThreads();
            _tokenService = tokenService;
            _pedidoService = pedidoService;
            _excluirPedidoCargaService = excluirPedidoCargaService;
            _transportadoraService = transportadoraService;
            _envioNotasService = envioNotasService;
            _excluirNotaCargaService = excluirNotaCargaService;
            _buscaCargasRoteirizadasService = buscaCargasRoteirizadasService;
            _obterEventosRoteirizadorService = obterEventosRoteirizadorService;
            _processarEventosRoteirizadorService = processarEventosRoteirizadorService;
            _logger = logger;
            _verificarVersaoApiService = verificarVersaoApiService;

            // A false argument leaves the static flag as it was rather than clearing it.
            if (rodarEnviarTransportadoras == true) _rodarTransportadora = true;
            if (rodarEnviarPedidos == true) _rodarPedidos = true;
            if (rodarExcluirPedidos == true) _rodarExcluirPedidos = true;
            if (rodarEnviarNotas == true) _rodarEnviarNotas = true;
            if (rodarExcluirNotas == true) _rodarExcluirNotas = true;
            if (rodarBuscarCargas == true) _rodarBuscarCargas = true;
            if (rodarObterEventos == true) _rodarObterEventos = true;
            if (rodarProcessarEventos == true) _rodarProcessarEventos = true;

            if (rodarTodasThreads == true) _rodarTodasThreads = true;
        }

        /// <summary>
        /// Enables all services for the next IniciarThreads call; it has no effect on threads
        /// already started.
        /// </summary>
        public void SetRodarTodasThreads()
        {
            _rodarTodasThreads = true;
        }

        /// <summary>
        /// Runs the whole start-up sequence synchronously; an exception from StartUp propagates out
        /// of OnStart, so the service fails to start.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            StartUp();
            base.OnStart(args);
        }

        /// <summary>
        /// The steps run in a fixed order, and each must succeed before the next: token, API
        /// version, XML file, threads. The version check throws on failure, which stops start-up
        /// before any thread is created.
        /// </summary>
        public void StartUp()
        {
            _logger.Information("MonitorIntegracaoFusion iniciado.");

            _logger.Information("");
            _logger.Information("#### - Versão Monitor: " + _versaoMonitor + " - ####");

            _logger.Information("");
            _logger.Information("#### - Data Versão: " + _dataVersao + " - ####");

            _logger.Information("");
            _logger.Information("#### - Versão Mínima API MU: " + _versaoMinimaApiMU + " - ####");

            _logger.Information("");
            // Logs raw configuration values; a missing key shows as empty text because
            // concatenating null yields an empty string.
            _logger.Information("ApiMU: " + ConfigurationManager.AppSettings["apiMU"]);
            _logger.Information("Login ApiMU: " + ConfigurationManager.AppSettings["loginApiMU"]);
            _logger.Information("WebServiceRoteirizacao: " + ConfigurationManager.AppSettings["webServiceRoteirizacao"]);
            _logger.Information("Login WebServiceRoteirizacao: " + ConfigurationManager.AppSettings["loginWebServiceRoteirizacao"]);
            _logger.Information("logsInfoFolderPath: " + ConfigurationManager.AppSettings["logsInfoFolderPath"]);
            _logger.Information("logsErrorFolderPath: " + ConfigurationManager.AppSettings["logsErrorFolderPath"]);
            _logger.Information("xmlFolderPath: " + ConfigurationManager.AppSettings["xmlFolderPath"]);
            _logger.Information("defaultTime: " + ConfigurationManager.AppSettings["defaultTime"]);
            _logger.Information("pageSize: " + ConfigurationManager.AppSettings["pageSize"]);
            _logger.Information("defaultCulture: " + ConfigurationManager.AppSettings["defaultCulture"]);
            _logger.Information("");
            _logger.Information("*** Configuração SAM ***");
            _logger.Information("integrarSAM: " + ConfigurationManager.AppSettings["integrarSAM"]);
            _logger.Information("oidUsuarioCriadoPorSAM: " + ConfigurationManager.AppSettings["oidUsuarioCriadoPorSAM"]);
            _logger.Information("oidGeracaoOcorrenciaSAM: " + ConfigurationManager.AppSettings["oidGeracaoOcorrenciaSAM"]);
            _logger.Information("oidTipoOcorrenciaSAM: " + ConfigurationManager.AppSettings["oidTipoOcorrenciaSAM"]);
            _logger.Information("");
            _logger.Information("");
            _logger.Information("");
            // Any exception escaping the token service is logged as both information and error,
            // then rethrown, aborting start-up.
            try
            {
                _logger.Information("Obtendo Token API MU");
                _logger.Information("");
                _logger.Information("");
                _tokenService.ObterTokenApiMU();
            }
            catch (Exception ex)
            {
                _logger.Information("Erro ao obter token API MU: " + ex.Message);
                _logger.Error("Erro ao obter token API MU: " + ex.Message);
                _logger.Information("");
                _logger.Information("");
                throw;
            }

            // Throws when the API reports an error, gives no version or is older than the minimum,
            // ending StartUp here.
            _verificarVersaoApiService.Executar(_logger, _versaoMinimaApiMU, _versaoMonitor);

            _logger.Information("Verificando e configurando arquivo XML do monitor.");
            // The same writer instance is passed on to the manager thread after Check has run, so
            // the threads share it.
            var xmlMonitorIntegracaoFusionWriter = new XmlMonitorIntegracaoFusionWriter();
            xmlMonitorIntegracaoFusionWriter.SetLogger(_logger);
            xmlMonitorIntegracaoFusionWriter.Check();
            _logger.Information("Arquivo XML verificado e configurado com sucesso.");
            _logger.Information("");
            _logger.Information("");
            _logger.Information("Iniciando Threads do Monitor.");
            _logger.Information("");
            _logger.Information("");
            IniciarThreads(xmlMonitorIntegracaoFusionWriter);
        }

        /// <summary>
        /// Each Executar flag is captured now as the run-all flag OR the service's own flag; later
        /// flag changes are not seen by the running manager.
        /// </summary>
        private void IniciarThreads(XmlMonitorIntegracaoFusionWriter xmlMonitorIntegracaoFusionWriter)
        {
            var gerenciadorThreadsInput = new GerenciadorThreadsInput
            {
                TransportadorasService = _transportadoraService,
                ExecutarTransportadorasService = _rodarTodasThreads || _rodarTransportadora,
                PedidosService = _pedidoService,
                ExecutarPedidosService = _rodarTodasThreads || _rodarPedidos,
                BuscarCargasRoteirizadasService = _buscaCargasRoteirizadasService,
                ExecutarBuscarCargasRoteirizadasService = _rodarTodasThreads || _rodarBuscarCargas,
                EnvioNotasService = _envioNotasService,
                ExecutarEnvioNotasService = _rodarTodasThreads || _rodarEnviarNotas,
                ExcluirNotaCargaService = _excluirNotaCargaService,
                ExecutarExcluirNotaCargaService = _rodarTodasThreads || _rodarExcluirNotas,
                ExcluirPedidoCargaService = _excluirPedidoCargaService,
                ExecutarExcluirPedidoCargaService = _rodarTodasThreads || _rodarExcluirPedidos,
                ObterEventosRoteirizadorService = _obterEventosRoteirizadorService,
                ExecutarObterEventosRoteirizadorService = _rodarTodasThreads || _rodarObterEventos,
                ProcessarEventosRoteirizadorService = _processarEventosRoteirizadorService,
                ExecutarProcessarEventosRoteirizadorService = _rodarTodasThreads || _rodarProcessarEventos
            };

            // Running the manager on a separate thread lets OnStart return while the services
            // work.
            _threadGerenciadora = new Thread(() =>
            {
                gerenciadorThreads.Executar(gerenciadorThreadsInput, xmlMonitorIntegracaoFusionWriter);
            });

            _threadGerenciadora.Start();
        }

        /// <summary>
        /// The order matters: the manager is signalled to stop first, then Join blocks until its
        /// Executar call returns, and only then does the base class finish stopping.
        /// </summary>
        protected override void OnStop()
        {
            gerenciadorThreads.PararThreadsMonitor();

            _threadGerenciadora.Join();
            base.OnStop();
        }

        /// <summary>
        /// Releases the designer container created in InitializeComponent when managed resources
        /// are being disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the container released in Dispose and names the service Main.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Main";
        }
    }
}
