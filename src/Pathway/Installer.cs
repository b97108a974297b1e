/*
 * Hooks COM registration into installation. After install, regasm registers the running assembly
 * with /codebase, and before uninstall it unregisters it with /unregister. Each direction runs the
 * 32-bit Framework regasm and then the 64-bit one from the Windows folder, waiting for each to
 * exit. Any exception is swallowed and exit codes are not read, so a failed registration does not
 * fail the install or uninstall.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.Reflection;

namespace Pathway
{
    [RunInstaller(true)]
    public class Installer : System.Configuration.Install.Installer
    {
        private IContainer components;

        public Installer()
        {
            InitializeComponent();
            // The handlers are attached once here, so registration happens after the files are in
            // place and unregistration happens before they are removed.
            AfterInstall += (sender, args) => RegisterWithRegAsm();
            BeforeUninstall += (sender, args) => UnregisterWithRegAsm();
        }

        /// <summary>
        /// Disposes the container when it exists, then the base installer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private static void RegisterWithRegAsm()
        {
            try
            {
                var assemblyPath = Assembly.GetExecutingAssembly().Location;
                var windowsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                // /codebase records the assembly's file path from Assembly.Location in the
                // registration.
                var process = new Process
                {
                    StartInfo =
                    {
                        FileName = windowsFolder + @"\Microsoft.NET\Framework\v4.0.30319\regasm.exe",
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardInput = false,
                        RedirectStandardOutput = false,
                        RedirectStandardError = false,
                        Arguments = "/codebase /nologo \"" + assemblyPath + "\""
                    }
                };
                // WaitForExit keeps the two regasm runs from overlapping.
                process.Start();
                process.WaitForExit();

                // The same Process object is reused for the 64-bit run. Only FileName changes, and
                // the other settings are set again to the same values. If the 64-bit regasm is
                // absent, Start throws after the 32-bit run has already finished, and the empty
                // catch hides it.
                process.StartInfo.FileName = windowsFolder + @"\Microsoft.NET\Framework64\v4.0.30319\regasm.exe";
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardInput = false;
                process.StartInfo.RedirectStandardOutput = false;
                process.StartInfo.RedirectStandardError = false;
                process.StartInfo.Arguments = "/codebase /nologo \"" + assemblyPath + "\"";
                process.Start();
                process.WaitForExit();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same steps as RegisterWithRegAsm, with /unregister added to the arguments for both runs.
        /// </summary>
        private static void UnregisterWithRegAsm()
        {
            try
            {
                var assemblyPath = Assembly.GetExecutingAssembly().Location;
                var windowsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                var process = new Process
                {
                    StartInfo =
                    {
                        FileName = windowsFolder + @"\Microsoft.NET\Framework\v4.0.30319\regasm.exe",
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardInput = false,
                        RedirectStandardOutput = false,
                        RedirectStandardError = false,
                        Arguments = "/codebase /nologo /unregister \"" + assemblyPath + "\""
                    }
                };
                process.Start();
                process.WaitForExit();

                process.StartInfo.FileName = windowsFolder + @"\Microsoft.NET\Framework64\v4.0.30319\regasm.exe";
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardInput = false;
                process.StartInfo.RedirectStandardOutput = false;
                process.StartInfo.RedirectStandardError = false;
                process.StartInfo.Arguments = "/codebase /nologo /unregister \"" + assemblyPath + "\"";
                process.Start();
                process.WaitForExit();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only creates the container that Dispose releases.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
        }
    }
}
