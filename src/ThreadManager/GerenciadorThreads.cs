/*
 * Runs a set of integration services, each on its own thread, under one supervising loop. On each
 * pass, every 500 ms, Executar drains a queue of finish records into the
 * XmlMonitorIntegracaoFusionWriter and checks how long the route-event processing thread has run.
 * It then starts a new thread for each enabled service when the writer allows it, the interval has
 * passed, and the previous thread is neither alive nor still unrecorded. Services report
 * completion through OnFinalizar events, whose handlers only enqueue a GravacaoXmlInput, so writer
 * updates happen only on the loop thread. PararThreadsMonitor sets a flag that ends the loop;
 * Executar then joins the threads that are still running and drains the queue once more.
 */
using Microsoft.Extensions.DependencyInjection;
using MonitorIntegracaoFusion.Application;
using MonitorIntegracaoFusion.Business.Interfaces;
using MonitorIntegracaoFusion.Enums;
using Serilog;
using Serilog.Core;
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Diagnostics;
using System.Threading;

namespace MonitorIntegracaoFusion.ThreadManager
{
    public class GerenciadorThreads
    {
        /// <summary>
        /// Assigned by ConfigurarLog; every other method logs through it, so ConfigurarLog must run
        /// before them.
        /// </summary>
        private Logger _log;

        /// <summary>
        /// Read once per loop pass. Once it is true, no new thread is started, because the check
        /// comes before the ExecutarThreadService calls.
        /// </summary>
        private bool pararThreads;
        /// <summary>
        /// Producer/consumer link between the OnFinalizar handlers, which Add, and
        /// ProcessarFilaGravacoesXML, which Takes. It is recreated on each Executar call, before
        /// the handlers are subscribed.
        /// </summary>
        private BlockingCollection<GravacaoXmlInput> FilaGravacoesXML { get; set; }         

        /// <summary>
        /// Does not interrupt running services; Executar notices the flag on its next pass and then
        /// waits for the threads.
        /// </summary>
        public void PararThreadsMonitor()
        {
            pararThreads = true;
        }

        private void ConfigurarLog()
        {
            // In a custom format, "/" is the culture's date separator, so the replace yields
            // dd_MM_yyyy only where that separator is "/". The date is taken once here, so a long
            // run keeps writing to the file named for its start day.
            string dt = DateTime.Now.ToString("dd/MM/yyyy").Replace("/", "_");

            _log = new LoggerConfiguration()
              .WriteTo.File(ConfigurationManager.AppSettings["logsPath"] + "/LogGerenciadorThreads/" + dt + ".log", shared: true)
              .CreateLogger();
        }

        /// <summary>
        /// Blocks the calling thread until PararThreadsMonitor is called. Each local ThreadMonitor
        /// holds the last thread started for one service and is passed back into
        /// ExecutarThreadService on every pass, which is how a running or unrecorded thread stops a
        /// second one from starting.
        /// </summary>
        public void Executar(GerenciadorThreadsInput input, XmlMonitorIntegracaoFusionWriter xmlMonitorIntegracaoFusionWriter)
        {
            ThreadMonitor threadTransportadoraService = null;
            ThreadMonitor threadPedidosService = null;
            ThreadMonitor threadBuscarCargasRoteirizadasService = null;
            ThreadMonitor threadEnviarNotasService = null;            
            ThreadMonitor threadExcluirNotaCargaService = null;
            ThreadMonitor threadExcluirPedidoCargaService = null;
            ThreadMonitor threadObterEventosRoteirizadorService = null;
            ThreadMonitor threadProcessarEventosRoteirizadorService = null;

            FilaGravacoesXML = new BlockingCollection<GravacaoXmlInput>();

            // Must precede InscreverEventos, which logs through _log.
            ConfigurarLog();
            
            InscreverEventos(input);

            while (true)
            {                
                // Draining first means finish records from the previous pass already have their
                // new Guid and last-execution time written before this pass's checks read them.
                ProcessarFilaGravacoesXML(xmlMonitorIntegracaoFusionWriter);

                // Only this service is checked for long runs. A null result makes the loop forget
                // that thread, so the ExecutarThreadService call below may start a new one.
                threadProcessarEventosRoteirizadorService = threadProcessarEventosRoteirizadorService == null ? null : VerificarThreadTravada(threadProcessarEventosRoteirizadorService, TipoIntegracao.ProcessarEventosRoteirizador);

                if (pararThreads == true)
                {
                    break;
                }

                // A false flag resets the variable to null on every pass. The lambda reads the
                // last successful execution when the thread runs, so each run gets the date
                // recorded by the previous run.
                threadTransportadoraService = input.ExecutarTransportadorasService == false ? null : ExecutarThreadService(
                    () =>
                    {
                        input.TransportadorasService.EnviarTransportadorasFusion(ObterUltimaExecucaoSucesso(tipo: TipoIntegracao.EnviarTransportadoras, xmlMonitorIntegracaoFusionWriter));
                    },
                    threadTransportadoraService, TipoIntegracao.EnviarTransportadoras, xmlMonitorIntegracaoFusionWriter);

                threadPedidosService = input.ExecutarPedidosService == false ? null : ExecutarThreadService(
                    () =>
                    {
                        input.PedidosService.EnviarPedidos();
                    },
                    threadPedidosService, TipoIntegracao.EnviarPedidos, xmlMonitorIntegracaoFusionWriter);

                threadBuscarCargasRoteirizadasService = input.ExecutarBuscarCargasRoteirizadasService == false ? null : ExecutarThreadService(
                    () =>
                    {
                        input.BuscarCargasRoteirizadasService.BuscarCargasRoteirizadas();
                    },
                    threadBuscarCargasRoteirizadasService, TipoIntegracao.BuscarCargasRoteirizadas, xmlMonitorIntegracaoFusionWriter);

                threadEnviarNotasService = input.ExecutarEnvioNotasService == false ? null : ExecutarThreadService(
                    () =>
                    {
                        input.EnvioNotasService.EnviarNotas();
                    },
                    threadEnviarNotasService, TipoIntegracao.EnviarNotasFiscais, xmlMonitorIntegracaoFusionWriter
                );

                threadExcluirNotaCargaService = input.ExecutarExcluirNotaCargaService == false ? null : ExecutarThreadService(
                    () =>
                    {
                        input.ExcluirNotaCargaService.ExcluirNotasCarga();
                    },
                    threadExcluirNotaCargaService, TipoIntegracao.ExcluirNotaCarga, xmlMonitorIntegracaoFusionWriter);

                threadExcluirPedidoCargaService = input.ExecutarExcluirPedidoCargaService == false ? null : ExecutarThreadService(
                    () =>
                    {
                        input.ExcluirPedidoCargaService.ExcluirPedidosCarga();
                    },
                    threadExcluirPedidoCargaService, TipoIntegracao.ExcluirPedidoCarga, xmlMonitorIntegracaoFusionWriter);

                threadObterEventosRoteirizadorService = input.ExecutarObterEventosRoteirizadorService == false ? null : ExecutarThreadService(
                    () =>
                    {
                        input.ObterEventosRoteirizadorService.ObterEventosRoteirizador();
                    },
                    threadObterEventosRoteirizadorService, TipoIntegracao.ObterEventosRoteirizador, xmlMonitorIntegracaoFusionWriter);

                threadProcessarEventosRoteirizadorService = input.ExecutarProcessarEventosRoteirizadorService == false ? null : ExecutarThreadService(
                    () =>
                    {
                        input.ProcessarEventosRoteirizadorService.ProcessarEventosRoteirizador();
                    },
                    threadProcessarEventosRoteirizadorService, TipoIntegracao.ProcessarEventosRoteirizador, xmlMonitorIntegracaoFusionWriter);

                // Sets the pass period, which also limits how often finish records are written and
                // new threads can start.
                Thread.Sleep(500);
            }

            // A missing monitor counts as Stopped through ??. Join has no timeout, and the joins
            // run one after another, so shutdown lasts as long as the slowest running service.
            if ((threadTransportadoraService?.Thread.ThreadState ?? System.Threading.ThreadState.Stopped) != System.Threading.ThreadState.Stopped)
            {
                _log.Information("[Thread Join in] - threadTransportadoraService");
                threadTransportadoraService.Thread.Join();
                _log.Information("[Thread Join out] - threadTransportadoraService");
            }

            if ((threadPedidosService?.Thread.ThreadState ?? System.Threading.ThreadState.Stopped) != System.Threading.ThreadState.Stopped)
            {
                _log.Information("[Thread Join in] - threadPedidosService");
                threadPedidosService.Thread.Join();
                _log.Information("[Thread Join out] - threadPedidosService");
            }

            if ((threadBuscarCargasRoteirizadasService?.Thread.ThreadState ?? System.Threading.ThreadState.Stopped) != System.Threading.ThreadState.Stopped)
            {
                _log.Information("[Thread Join in] - threadBuscarCargasRoteirizadasService");
                threadBuscarCargasRoteirizadasService.Thread.Join();
                _log.Information("[Thread Join out] - threadBuscarCargasRoteirizadasService");
            }

            if ((threadEnviarNotasService?.Thread.ThreadState ?? System.Threading.ThreadState.Stopped) != System.Threading.ThreadState.Stopped)
            {
                _log.Information("[Thread Join in] - threadEnviarNotasService");
                threadEnviarNotasService.Thread.Join();
                _log.Information("[Thread Join out] - threadEnviarNotasService");
            }

            if ((threadExcluirNotaCargaService?.Thread.ThreadState ?? System.Threading.ThreadState.Stopped) != System.Threading.ThreadState.Stopped)
            {
                _log.Information("[Thread Join in] - threadExcluirNotaCargaService");
                threadExcluirNotaCargaService.Thread.Join();
                _log.Information("[Thread Join out] - threadExcluirNotaCargaService");
            }

            if ((threadExcluirPedidoCargaService?.Thread.ThreadState ?? System.Threading.ThreadState.Stopped) != System.Threading.ThreadState.Stopped)
            {
                _log.Information("[Thread Join in] - threadExcluirPedidoCargaService");
                threadExcluirPedidoCargaService.Thread.Join();
                _log.Information("[Thread Join out] - threadExcluirPedidoCargaService");
            }

            if ((threadObterEventosRoteirizadorService?.Thread.ThreadState ?? System.Threading.ThreadState.Stopped) != System.Threading.ThreadState.Stopped)
            {
                _log.Information("[Thread Join in] - threadObterEventosRoteirizadorService");
                threadObterEventosRoteirizadorService.Thread.Join();
                _log.Information("[Thread Join out] - threadObterEventosRoteirizadorService");
            }

            if ((threadProcessarEventosRoteirizadorService?.Thread.ThreadState ?? System.Threading.ThreadState.Stopped) != System.Threading.ThreadState.Stopped)
            {
                _log.Information("[Thread Join in] - threadProcessarEventosRoteirizadorService");
                threadProcessarEventosRoteirizadorService.Thread.Join();
                _log.Information("[Thread Join out] - threadProcessarEventosRoteirizadorService");
            }

            // Writes the finish records queued by threads that ended during the joins, which would
            // otherwise be lost with the queue.
            ProcessarFilaGravacoesXML(xmlMonitorIntegracaoFusionWriter);
        }

        /// <summary>
        /// Returns the same monitor unless the thread has run more than 120 minutes, in which case
        /// it returns null; the 90, 60 and 30 minute tiers only log. The Stopwatch runs from thread
        /// start until a new monitor replaces it, so it also counts time after the thread has
        /// finished.
        /// </summary>
        private ThreadMonitor VerificarThreadTravada(ThreadMonitor thread, TipoIntegracao tipo)
        {
            _log.Information($"Verificando se Thread [{tipo}]");
            // Truncates toward zero: 90.9 minutes gives 90, which is not above 90, so the
            // 60-minute message is logged.
            int minutosDuracaoThread = (int)thread.Stopwatch.Elapsed.TotalMinutes;

            _log.Information($"Tempo em execução da Thread [{tipo}]: [{minutosDuracaoThread}] minutos.");                        

            if (minutosDuracaoThread > 120)
            {
                _log.Information($"Tempo em execução da Thread [{tipo}] superior ao limite de 2 horas (120 minutos). Ela será reiniciada.");
                // Only the Stopwatch is stopped; the Thread object is neither aborted nor joined
                // here.
                thread.Stopwatch.Stop();
                return null;
            }

            if (minutosDuracaoThread > 90)
            {
                _log.Information($"Thread [{tipo}] rodando a mais de 90 minutos.");
                return thread;
            }

            if (minutosDuracaoThread > 60)
            {
                _log.Information($"Thread [{tipo}] rodando a mais de 60 minutos.");
                return thread;
            }

            if (minutosDuracaoThread > 30)
            {
                _log.Information($"Thread [{tipo}] rodando a mais de 30 minutos.");
                return thread;                
            }

            return thread;
        }

        /// <summary>
        /// Returns the monitor the caller should keep. The same one comes back when the writer
        /// disallows the run, the interval has not passed, its thread is still alive, or the
        /// writer's Guid still matches it. Only otherwise is a new thread started.
        /// </summary>
        private ThreadMonitor ExecutarThreadService(Action funcaoServico, ThreadMonitor threadMonitor, TipoIntegracao tipoIntegracao, XmlMonitorIntegracaoFusionWriter xmlMonitorIntegracaoFusionWriter)
        {
            // Read before the checks; a new monitor is tagged with this value so later passes can
            // tell whether a finish record has since been written.
            Guid uuid = xmlMonitorIntegracaoFusionWriter.GetUuid(tipoIntegracao.ToString());

            // When either check fails, the passed monitor comes back unchanged, including null.
            if (xmlMonitorIntegracaoFusionWriter.IsToBeExecuted(tipoIntegracao.ToString()) && VerificarIntervaloExecucao(tipoIntegracao, xmlMonitorIntegracaoFusionWriter))
            {
                if (threadMonitor?.Thread?.IsAlive == true)
                {
                    return threadMonitor;
                }

                // A matching Guid means no finish record with a new Guid has reached the writer
                // yet, so no restart happens. With no monitor, the comparison uses a new random
                // Guid, which does not match, so a thread is started.
                if ((threadMonitor?.Guid ?? Guid.NewGuid()) == uuid)
                {
                    return threadMonitor;
                }

                threadMonitor = new ThreadMonitor
                {
                    Thread = new Thread(() => { funcaoServico(); }),
                    Guid = uuid,
                    TipoIntegracao = tipoIntegracao,
                    Stopwatch = new Stopwatch()
                };
                // Started before the thread, so VerificarThreadTravada measures from launch.
                threadMonitor.Stopwatch.Start();
                threadMonitor.Thread.Start();
                _log.Information($"[Thread Iniciada] - {tipoIntegracao}");
            }

            return threadMonitor;
        }

        /// <summary>
        /// Subscribes handlers only for enabled services, matching the flags Executar uses. The
        /// services must be non-null whenever their flags are true.
        /// </summary>
        private void InscreverEventos(GerenciadorThreadsInput input)
        {
            if (input.ExecutarTransportadorasService)
            {
                input.TransportadorasService.OnFinalizar += TransportadorasService_OnFinalizar;
                _log.Information("[InscreverEventos] - ExecutarTransportadorasService");
            }

            if (input.ExecutarPedidosService)
            {
                input.PedidosService.OnFinalizar += PedidosService_OnFinalizar;
                _log.Information("[InscreverEventos] - ExecutarPedidosService");
            }

            if (input.ExecutarBuscarCargasRoteirizadasService)
            {
                input.BuscarCargasRoteirizadasService.OnFinalizar += BuscarCargasRoteirizadasService_OnFinalizar;
                _log.Information("[InscreverEventos] - BuscarCargasRoteirizadasService");
            }

            if (input.ExecutarEnvioNotasService)
            {
                input.EnvioNotasService.OnFinalizar += EnvioNotasService_OnFinalizar;
                _log.Information("[InscreverEventos] - EnvioNotasService");
            }

            if (input.ExecutarExcluirNotaCargaService)
            {
                input.ExcluirNotaCargaService.OnFinalizar += ExcluirNotaCargaService_OnFinalizar;
                _log.Information("[InscreverEventos] - ExcluirNotaCargaService");
            }

            if (input.ExecutarExcluirPedidoCargaService)
            {
                input.ExcluirPedidoCargaService.OnFinalizar += ExcluirPedidoCargaService_OnFinalizar;
                _log.Information("[InscreverEventos] - ExcluirPedidoCargaService");
            }

            if (input.ExecutarObterEventosRoteirizadorService)
            {
                input.ObterEventosRoteirizadorService.OnFinalizar += ObterEventosRoteirizadorService_OnFinalizar;
                _log.Information("[InscreverEventos] - ObterEventosRoteirizadorService");
            }

            if (input.ExecutarProcessarEventosRoteirizadorService)
            {
                input.ProcessarEventosRoteirizadorService.OnFinalizar += ProcessarEventosRoteirizadorService_OnFinalizar;
                _log.Information("[InscreverEventos] - ProcessarEventosRoteirizadorService");
            }
        }

        private void AdicionarFilaGravacaoXML(TipoIntegracao tipoIntegracao, bool atualizarExecucaoComSucesso, DateTime dataExecucaoComSucesso)
        {
            // The new Guid generated here is what ProcessarFilaGravacoesXML passes to UpdateUuid,
            // so it differs from the Guid held by the finished thread's monitor.
            FilaGravacoesXML.Add(new GravacaoXmlInput()
            {
                TipoIntegracao = tipoIntegracao,
                Guid = Guid.NewGuid(),
                AtualizarExecucaoComSucesso = atualizarExecucaoComSucesso,
                DataExecucaoComSucesso = dataExecucaoComSucesso
            });

            _log.Information($"[FilaGravacoesXML - Adicionado] - {tipoIntegracao}");
        }

        /// <summary>
        /// Like the other parameterless handlers below, this passes false, so the DateTime.Now
        /// given here is never written as a successful-execution date.
        /// </summary>
        private void ProcessarEventosRoteirizadorService_OnFinalizar()
        {
            AdicionarFilaGravacaoXML(tipoIntegracao: TipoIntegracao.ProcessarEventosRoteirizador, atualizarExecucaoComSucesso: false, dataExecucaoComSucesso: DateTime.Now);
        }

        private void ObterEventosRoteirizadorService_OnFinalizar()
        {
            AdicionarFilaGravacaoXML(tipoIntegracao: TipoIntegracao.ObterEventosRoteirizador, atualizarExecucaoComSucesso: false, dataExecucaoComSucesso: DateTime.Now);
        }

        private void ExcluirPedidoCargaService_OnFinalizar()
        {
            AdicionarFilaGravacaoXML(tipoIntegracao: TipoIntegracao.ExcluirPedidoCarga, atualizarExecucaoComSucesso: false, dataExecucaoComSucesso: DateTime.Now);
        }

        private void ExcluirNotaCargaService_OnFinalizar()
        {
            AdicionarFilaGravacaoXML(tipoIntegracao: TipoIntegracao.ExcluirNotaCarga, atualizarExecucaoComSucesso: false, dataExecucaoComSucesso: DateTime.Now);
        }

        private void EnvioNotasService_OnFinalizar()
        {
            AdicionarFilaGravacaoXML(tipoIntegracao: TipoIntegracao.EnviarNotasFiscais, atualizarExecucaoComSucesso: false, dataExecucaoComSucesso: DateTime.Now);
        }

        private void BuscarCargasRoteirizadasService_OnFinalizar()
        {
            AdicionarFilaGravacaoXML(tipoIntegracao: TipoIntegracao.BuscarCargasRoteirizadas, atualizarExecucaoComSucesso: false, dataExecucaoComSucesso: DateTime.Now);
        }

        private void PedidosService_OnFinalizar()
        {
            AdicionarFilaGravacaoXML(tipoIntegracao: TipoIntegracao.EnviarPedidos, atualizarExecucaoComSucesso: false, dataExecucaoComSucesso: DateTime.Now);
        }

        private void TransportadorasService_OnFinalizar(bool sucesso, DateTime data)
        {
            AdicionarFilaGravacaoXML(tipoIntegracao: TipoIntegracao.EnviarTransportadoras, atualizarExecucaoComSucesso: sucesso, dataExecucaoComSucesso: data);
        }

        private void ProcessarFilaGravacoesXML(XmlMonitorIntegracaoFusionWriter xmlMonitorIntegracaoFusionWriter)
        {
            // Take does not block here because Count is above zero and only this loop thread
            // removes items.
            while (FilaGravacoesXML.Count > 0)
            { 
                GravacaoXmlInput gravacao = FilaGravacoesXML.Take();

                // The success date is written only when flagged; otherwise that stored value is
                // left as it was.
                if (gravacao.AtualizarExecucaoComSucesso == true)
                {
                    xmlMonitorIntegracaoFusionWriter.UpdateLastSuccessfulExecution(gravacao.TipoIntegracao.ToString(), gravacao.DataExecucaoComSucesso);
                    _log.Information($"[UpdateLastSuccessfulExecution] - {gravacao.TipoIntegracao}: {gravacao.DataExecucaoComSucesso}");
                }

                xmlMonitorIntegracaoFusionWriter.UpdateUuid(gravacao.TipoIntegracao.ToString(), gravacao.Guid);
                _log.Information($"[UpdateUuid] - {gravacao.TipoIntegracao}: {gravacao.Guid}");

                // Uses the time the record is processed, not the time the service finished.
                // VerificarIntervaloExecucao measures from this value.
                xmlMonitorIntegracaoFusionWriter.UpdateLastExecution(gravacao.TipoIntegracao.ToString(), DateTime.Now);
                _log.Information($"[UpdateLastExecution] - {gravacao.TipoIntegracao}: { DateTime.Now}");
            }
        }

        /// <summary>
        /// True once the configured interval has passed since the last recorded run. For example,
        /// with the last run at 10:00:00 and 60000 ms, it becomes true just after 10:01:00.
        /// </summary>
        private bool VerificarIntervaloExecucao(TipoIntegracao tipo, XmlMonitorIntegracaoFusionWriter xmlMonitorIntegracaoFusionWriter)
        {
            int timesleepMilliseconds = xmlMonitorIntegracaoFusionWriter.GetMilliseconds(tipo.ToString());
            DateTime lastExecutionTime = xmlMonitorIntegracaoFusionWriter.GetLastExecution(tipo.ToString());
            return DateTime.Now > lastExecutionTime.AddMilliseconds(timesleepMilliseconds);
        }

        private string ObterUltimaExecucaoSucesso(TipoIntegracao tipo, XmlMonitorIntegracaoFusionWriter xmlMonitorIntegracaoFusionWriter)
        {
            string data;
            DateTime? lastExecution = xmlMonitorIntegracaoFusionWriter.GetLastSuccessfulExecution(tipo.ToString());
            // Formats without a time zone, so the value is local time as stored.
            data = lastExecution.HasValue ? lastExecution.GetValueOrDefault().ToString("yyyy-MM-dd'T'HH:mm:ss") : null;

            // DateTime.MinValue in the same format is treated as "never succeeded" and returned as
            // null, just like a missing value.
            return DateTime.MinValue.ToString("yyyy-MM-dd'T'HH:mm:ss").Equals(data) ? null : data;
        }
    }
}
