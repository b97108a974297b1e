/*
 * Runs the single Service instance either under the Windows service control manager or, when a
 * debugger is attached or the process is interactive, as a console program. In console mode it
 * calls the protected OnStart and OnStop through reflection and waits for a key press in between.
 * Shutdown uses the same test to choose how to end: in console mode it exits the process, and as a
 * service it stops the shared static instance. Service calls Program.Shutdown when it handles an
 * "exit" request.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;

using ElroZo.Api;

namespace ElroZo.Service
{
    class Program
    {
        private static readonly Logger _log = LoggerFactory.Create("ElroZo.Service.Starter");
        /// <summary>
        /// Static so that Shutdown stops the same instance that Main handed to the service runner.
        /// </summary>
        private static readonly Service _svc = new Service();

        static void Main(string[] args)
        {
            ServiceBase[] ServicesToRun = new ServiceBase[]{ _svc };
            if (Debugger.IsAttached || Environment.UserInteractive)
            {
                _log.Message("Interactive startup");
                RunInteractive(ServicesToRun);
            }
            else
            {
                _log.Message("Service startup");
                ServiceBase.Run(ServicesToRun);
            }
        }

        public static void Shutdown()
        {
            if (Debugger.IsAttached || Environment.UserInteractive)
            {
                _log.Message("Interactive shutdown");
                // The process ends here, so the stop loop in RunInteractive never runs and OnStop
                // is not called on this path.
                Environment.Exit(0);
            }
            else
            {
                try
                {
                    _log.Message("Service shutdown");
                    // Any failure to stop is logged and swallowed, so a caller such as the exit
                    // handler in Service never receives an exception.
                    _svc.Stop();
                }
                catch (Exception ex)
                {
                    _log.Message("Unable to stop service", ex);
                }
            }
        }

        private static void RunInteractive(ServiceBase[] servicesToRun)
        {
            Console.WriteLine("Services running in interactive mode.");
            Console.WriteLine();

            // OnStart is protected on ServiceBase, so it can only be reached through reflection
            // with NonPublic. Invoking the base method dispatches to the Service override, which
            // receives an empty argument array.
            MethodInfo onStartMethod = typeof(ServiceBase).GetMethod("OnStart", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (ServiceBase service in servicesToRun)
            {
                Console.Write("Starting {0}...", service.ServiceName);
                // If the lookup returned null, the ?. skips the call silently and the service is
                // reported as started anyway.
                onStartMethod?.Invoke(service, new object[] { new string[] { } });
                Console.Write("Started");
            }

            Console.WriteLine();
            Console.WriteLine();
            Console.WriteLine("Press any key to stop the services and end the process...");
            Console.ReadKey();
            Console.WriteLine();

            MethodInfo onStopMethod = typeof(ServiceBase).GetMethod("OnStop", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (ServiceBase service in servicesToRun)
            {
                Console.Write("Stopping {0}...", service.ServiceName);
                // OnStop takes no parameters, so null is passed as the argument list.
                onStopMethod?.Invoke(service, null);
                Console.WriteLine("Stopped");
            }

            Console.WriteLine("All services stopped.");
            Thread.Sleep(1000);
        }
    }
}
