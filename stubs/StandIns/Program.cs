// Substitutos (stand-ins) da API MU e do web service do Fusion para rodar o monitor nesta máquina.
// Uso: dotnet run --project stubs/StandIns [-- URL_MU URL_FUSION PASTA_ESTADO]
using MonitorIntegracaoFusion.Stubs;
using System;
using System.Runtime.InteropServices;
using System.Threading;

var urlMU = args.Length > 0 ? args[0] : "http://127.0.0.1:5081/api/";
var urlFusion = args.Length > 1 ? args[1] : "http://127.0.0.1:5082/fusion/webservice.php";
var pastaEstado = args.Length > 2 ? args[2] : "estado";

await using var servidores = await Servidores.IniciarAsync(urlMU, urlFusion, pastaEstado);
Console.WriteLine($"API MU (substituto) em {urlMU}");
Console.WriteLine($"Fusion (substituto) em {urlFusion}");
Console.WriteLine($"Estado gravado em {System.IO.Path.GetFullPath(pastaEstado)}. Ctrl+C encerra.");

using var parar = new ManualResetEventSlim();
Action<PosixSignalContext> aoSinal = contexto => { contexto.Cancel = true; parar.Set(); };
using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, aoSinal);
using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, aoSinal);
parar.Wait();
