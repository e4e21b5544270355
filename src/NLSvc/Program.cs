/*
 * Hosts a Windows service and sends all its logging to NLog. Main points two logging abstractions
 * at NLog adapters, then configures the service with start, stop and after-install callbacks.
 * OnStart runs an async body on its own STA thread: it starts the message loop and the service
 * control, then waits on a shared stop event. OnStop sets that event and joins the thread, so
 * teardown runs on that thread in the reverse order of startup. OnStop expects OnStart to have
 * assigned _mainThread first.
 */
using CoreLib;
using CoreLib.Process;
using Netlimiter;
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using CoreLib.WindowsService;
using NetLimiter.Runtime;
using System.Threading.Tasks;
using Shaman.Runtime;

namespace NLSvc
{
    /// <summary>
    /// Adapts CoreLib.ILogger to one named NLog logger, passing format and arguments through
    /// unchanged; Critical maps to Fatal, Information to Info and Warning to Warn.
    /// </summary>
    internal class CppLogger : CoreLib.ILogger
    {
        private NLog.Logger _logger;
        public CppLogger(string name)
        {
            _logger = NLog.LogManager.GetLogger(name);
        }

        public void LogCritical(Exception ex, string format, params object[] args)
        {
            _logger.Fatal(ex, format, args);
        }

        public void LogCritical(string format, params object[] args)
        {
            _logger.Fatal(format, args);
        }

        public void LogDebug(Exception ex, string format, params object[] args)
        {
            _logger.Debug(ex, format, args);
        }

        public void LogDebug(string format, params object[] args)
        {
            _logger.Debug(format, args);
        }

        public void LogError(Exception ex, string format, params object[] args)
        {
            _logger.Error(ex, format, args);
        }

        public void LogError(string format, params object[] args)
        {
            _logger.Error(format, args);
        }

        public void LogInformation(Exception ex, string format, params object[] args)
        {
            _logger.Info(ex, format, args);
        }

        public void LogInformation(string format, params object[] args)
        {
            _logger.Info(format, args);
        }

        public void LogTrace(Exception ex, string format, params object[] args)
        {
            _logger.Trace(ex, format, args);
        }

        public void LogTrace(string format, params object[] args)
        {
            _logger.Trace(format, args);
        }

        public void LogWarning(Exception ex, string format, params object[] args)
        {
            _logger.Warn(ex, format, args);
        }

        public void LogWarning(string format, params object[] args)
        {
            _logger.Warn(format, args);
        }
    }

    /// <summary>
    /// Each call builds a new adapter, so two calls with the same name give two wrapper objects
    /// over NLog's logger for that name.
    /// </summary>
    internal class CppLogManager : CoreLib.ILogManager
    {
        public CoreLib.ILogger GetLogger(string loggerName)
        {
            return new CppLogger(loggerName);
        }
    }

    class Program
    {
        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Created unsignaled, set once by OnStop and never reset, so any later wait on it would
        /// return at once.
        /// </summary>
        private static ManualResetEvent _stopEvent = new ManualResetEvent(false);


        private static void Main(string[] args)
        {
            _logger.Trace(">>");
            // Both logger hooks are set before any service work starts, so the logging from the
            // startup steps reaches NLog.
            CoreLib.LogManager.Instance = new CppLogManager();

            NetLimiter.Logging.LoggerFactory = new NLogFactory();

            _logger.Info("System: version={0}, x64={1}", Environment.OSVersion, Environment.Is64BitOperatingSystem);
            _logger.Info("Rikka version: {0}", "1.5.0.0");
            _logger.Info("Is admin: {0}", ProcessHelper.IsAdmin());

            ServiceFactory.Create(config =>
            {
                config.WithName("Rja");
                config.WithDescription("Rikka");
                config.WithDisplayName("Rikka");

                config.WithStartAction(OnStart);
                config.WithStopAction(OnStop);

                config.OnAfterInstall(OnAfterInstall);
                config.WithServiceStartMode(ServiceStartMode.Automatic);
            });

            _logger.Trace("<<");
        }

        private static void OnAfterInstall(ServiceConfig config)
        {
            _logger.Info("After install");
            NLServiceControl.Install();
        }

        private static Thread _mainThread;
        private static void OnStart()
        {
            _logger.Info("Starting service main thread");
            _mainThread = new Thread(MainThreadProc);
            // The apartment state is set before Start because .NET rejects changing it once the
            // thread is running.
            _mainThread.SetApartmentState(ApartmentState.STA);
            _mainThread.Start();
            _logger.Info("Service started");
        }

        private static void MainThreadProc()
        {
            _logger.Info("Main thread running");
            
            SingleThreadSynchronizationContext.Run(async () => 
            {
                try
                {
                    MessageLoop.Start();
                    NLServiceControl.Create();
                    NLServiceControl.Start();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "OnStart failed");
                    // Rethrowing lets the failure leave the async body, which skips the stop wait
                    // and every teardown step below.
                    throw;
                }

                // WaitOne blocks a thread-pool thread rather than the main thread's context. The
                // await captures the current synchronization context, so teardown resumes through
                // it once OnStop sets the event.
                await Task.Run(async () =>
                {            
                    _stopEvent.WaitOne();
                    await Task.CompletedTask;
                });

                
                try
                {
                    // Teardown runs in the reverse order of startup. Each step has its own try, so
                    // a failure is logged and the later steps still run.
                    NLServiceControl.Stop();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "OnStop: NLServiceControl.Stop failed");
                }

                try
                {
                    NLServiceControl.Destroy();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "OnStop: NLServiceControl.Destroy failed");
                }

                try
                {
                    // The message loop stops last because it was started before the service
                    // control was created.
                    MessageLoop.Stop();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "OnStop: MessageLoop.Stop failed");
                }
            });

        }

        private static void OnStop()
        {
            _logger.Info("Stopping service");
            // Setting the event releases the wait in MainThreadProc, which then runs the teardown
            // steps.
            _stopEvent.Set();

            _logger.Info("Waiting for the main thread to stop...");
            // Blocks until teardown has finished, so OnStop returns only after the service control
            // has been stopped and destroyed.
            _mainThread.Join();

            _logger.Info("Main thread stopped");
            _logger.Info("Service stopped");
        }
    }
}
