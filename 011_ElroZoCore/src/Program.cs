using System;
using System.Threading;
using System.Windows.Forms;
using ElroZo.Api;

namespace ElroZo.Core
{
    class Program
    {
        static Mutex mutex;

        [STAThread]
        static void Main()
        {
            var userName = SessionInfo.UserName;
            var mutexName = $"ElroZo_{userName}";
            // A named mutex allows one instance per user. Keeping it in a static field keeps it
            // referenced for the whole life of the process. A second instance exits right away.
            mutex = new Mutex(true, mutexName, out bool createdNew);
            if (!createdNew)
                return;

            Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(Application_ThreadException);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);


            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Setup hub logic
            var hub = new Hub();
            var context = new AppContext(hub);
            // Start hub processing
            hub.Startup();
            // Closing the application by any route runs the context's shutdown.
            Application.ApplicationExit += (sender, e) =>
            {
                context.Shutdown();
            };
            Application.Run(context);
        }

        static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            // The message is formatted but never written anywhere, so UI-thread exceptions are
            // discarded.
            var log = $"Weave(ElroZo): {e.Exception.Message}";
        }

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject may not be an Exception, in which case the "as" cast gives null and
            // reading .Message throws.
            var log = $"Weave(ElroZo): {(e.ExceptionObject as Exception).Message}";
        }
    }
}
