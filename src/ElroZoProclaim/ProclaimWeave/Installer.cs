/*
 * Registers the assembly for COM after installation and unregisters it before uninstallation by
 * running regasm from both the 32-bit and 64-bit .NET 4 framework folders. Each run waits for the
 * previous one to exit. Any failure is swallowed, so installation and uninstallation continue
 * regardless.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.Reflection;

namespace ProclaimWeave
{
	/// <summary>
	/// RunInstaller(true) lets install tools find and run this installer class.
	/// </summary>
	[RunInstaller(true)]
	public class Installer : System.Configuration.Install.Installer
	{
		private IContainer components;

		public Installer()
		{
			InitializeComponent();

			// Registering after install and unregistering before uninstall means regasm is given a
			// file path that still exists.
			this.AfterInstall += (sender, args) => RegisterWithRegAsm();
			this.BeforeUninstall += (sender, args) => UnregisterWithRegAsm();
		}

		private static void RegisterWithRegAsm()
		{
			// If anything throws, for example Process.Start finding no Framework64 regasm on a
			// 32-bit system, the exception is swallowed and any remaining step is skipped.
			try
			{
				var dllPath = Assembly.GetExecutingAssembly().Location;
				var win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

				var p = new Process();

				p.StartInfo.FileName = win + @"\Microsoft.NET\Framework\v4.0.30319\regasm.exe";
				p.StartInfo.CreateNoWindow = true;
				p.StartInfo.UseShellExecute = false;
				p.StartInfo.RedirectStandardInput = false;
				p.StartInfo.RedirectStandardOutput = false;
				p.StartInfo.RedirectStandardError = false;
				// The /codebase option records the DLL path in the registry, so COM can load the
				// assembly from its install folder.
				p.StartInfo.Arguments = "/codebase /nologo \"" + dllPath + "\"";
				p.Start();
				// The exit code is never checked, so a failed registration goes unnoticed.
				p.WaitForExit();
							
				// The same Process object is reused, so its settings are assigned again before the
				// second start.
				p.StartInfo.FileName = win + @"\Microsoft.NET\Framework64\v4.0.30319\regasm.exe";
				p.StartInfo.CreateNoWindow = true;
				p.StartInfo.UseShellExecute = false;
				p.StartInfo.RedirectStandardInput = false;
				p.StartInfo.RedirectStandardOutput = false;
				p.StartInfo.RedirectStandardError = false;
				p.StartInfo.Arguments = "/codebase /nologo \"" + dllPath + "\"";
				p.Start();
				p.WaitForExit();
			}
			catch
			{
			}
		}

		private static void UnregisterWithRegAsm()
		{
			try
			{
				var dllPath = Assembly.GetExecutingAssembly().Location;
				var win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

				var p = new Process();

				p.StartInfo.FileName = win + @"\Microsoft.NET\Framework\v4.0.30319\regasm.exe";
				p.StartInfo.CreateNoWindow = true;
				p.StartInfo.UseShellExecute = false;
				p.StartInfo.RedirectStandardInput = false;
				p.StartInfo.RedirectStandardOutput = false;
				p.StartInfo.RedirectStandardError = false;
				// The /unregister option removes what the matching registration call added, for
				// both bitnesses.
				p.StartInfo.Arguments = "/codebase /nologo /unregister \"" + dllPath + "\"";
				p.Start();
				p.WaitForExit();

				p.StartInfo.FileName = win + @"\Microsoft.NET\Framework64\v4.0.30319\regasm.exe";
				p.StartInfo.CreateNoWindow = true;
				p.StartInfo.UseShellExecute = false;
				p.StartInfo.RedirectStandardInput = false;
				p.StartInfo.RedirectStandardOutput = false;
				p.StartInfo.RedirectStandardError = false;
				p.StartInfo.Arguments = "/codebase /nologo /unregister \"" + dllPath + "\"";
				p.Start();
				p.WaitForExit();
			}
			catch
			{
			}
		}

		protected override void Dispose(bool disposing)
		{
			// The components container is only disposed if InitializeComponent has created it.
			if (disposing && components != null)
				components.Dispose();
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			components = new Container();
		}
	}
}
