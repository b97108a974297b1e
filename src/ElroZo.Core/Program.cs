/*
 * Entry point that allows one instance per session user through a named mutex, logs unhandled
 * exceptions, creates the hub and its application context, starts the hub, and then runs the
 * WinForms message loop until it exits and shuts the context down.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using ElroZo.Api;

namespace ElroZo.Core
{
    class Program
    {
        private static readonly Logger _log = LoggerFactory.Create("ElroZo.Core");
        /// <summary>
        /// Kept in a static field so the owned mutex stays referenced for the life of the process.
        /// </summary>
        static Mutex mutex;

        [STAThread]
        static void Main()
        {
            var userName = SessionInfo.UserName;
            var mutexName = $"ElroZo_{userName}";
            // Named per user, as in "ElroZo_ann". A second launch for the same user gets
            // createdNew false and returns before any hub is created.
            mutex = new Mutex(true, mutexName, out bool createdNew);
            if (!createdNew)
                return;

            // Both handlers only log, so UI-thread exceptions are logged instead of ending the
            // loop.
            Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(Application_ThreadException);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);


            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Setup hub logic
            var hub = new Hub();
            var context = new AppContext(hub);
            // Start hub processing
            hub.Startup();
            // Raised when Application.Exit ends the message loop, so the context can shut down.
            Application.ApplicationExit += (sender, e) =>
            {
                context.Shutdown();
            };
            Application.Run(context);
        }

        static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            _log.Message("Weave(ElroZo)", e.Exception);
        }

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception; in that case the object itself is logged.
            _log.Message($"Weave(ElroZo): {(e.ExceptionObject as Exception)?.Message ?? e.ExceptionObject}");
        }
    }
}
