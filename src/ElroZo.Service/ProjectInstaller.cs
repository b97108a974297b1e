/*
 * Installer class picked up by install tooling through RunInstaller; the designer part registers
 * the service under LocalService with automatic start. Before install and before uninstall it
 * calls Shutdown on a new HubControl and then stops any running copy of the service. After install
 * it starts the service and runs CheckNetIsolation to add a loopback exemption for the package
 * named in its arguments. Start, stop and exemption failures are reported to the console or
 * ignored, so none of them aborts the install.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;

using Newtonsoft.Json;

using ElroZo.Api;

namespace ElroZo.Service
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();

            // The handlers read ServiceName from serviceInstaller1, which only exists once
            // InitializeComponent has run.
            this.BeforeInstall += ProjectInstaller_BeforeInstall;
            this.AfterInstall += ProjectInstaller_AfterInstall;
            this.BeforeUninstall += ProjectInstaller_BeforeUninstall;
        }

        private void ProjectInstaller_BeforeInstall(object sender, InstallEventArgs e)
        {
            new ElroZo.Api.HubControl().Shutdown();
            StopTheService();
        }

        private void ProjectInstaller_BeforeUninstall(object sender, InstallEventArgs e)
        {
            new ElroZo.Api.HubControl().Shutdown();
            StopTheService();
        }

        private void ProjectInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
            StartTheService();
            EnableWebSocketForEdge();
        }

        private void StartTheService()
        {
            using (var controller = new ServiceController(serviceInstaller1.ServiceName))
            {
                try
                {
                    Console.WriteLine("Starting the service");
                    // Start only sends the start request and does not wait for the Running state,
                    // so "Started" means the request was accepted.
                    controller.Start();
                    Console.WriteLine("Started the service");
                }
                catch
                {
                    Console.WriteLine("Unable to start the service");
                }
            }
        }

        private void StopTheService()
        {
            using (var controller = new ServiceController(serviceInstaller1.ServiceName))
            {
                try
                {
                    Console.WriteLine("Stopping the service");
                    // On a first install the service does not exist yet, so Stop throws
                    // InvalidOperationException. The catch turns this into a console message and
                    // the install carries on.
                    controller.Stop();
                    Console.WriteLine("Stopped the service");
                }
                catch
                {
                    Console.WriteLine("Unable to stop the service");
                }
            }
        }

        /// <summary>
        /// CheckNetIsolation LoopBackExempt -a -n adds the named app package to the loopback
        /// exemption list. WaitForExit holds the install step until the tool has finished. Any
        /// failure, such as the tool being absent, is swallowed.
        /// </summary>
        private void EnableWebSocketForEdge()
        {
            try
            {
                var process = new Process
                {
                    StartInfo =
                    {
                        FileName = "CheckNetIsolation.exe",
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardInput = false,
                        RedirectStandardOutput = false,
                        RedirectStandardError = false,
                        Arguments = @"LoopBackExempt -a -n=Microsoft.MicrosoftEdge_8wekyb3d8bbwe"
                    }
                };
                process.Start();
                process.WaitForExit();
            }
            catch
            {
            }
        }
   }
}
