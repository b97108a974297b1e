/*
 * Registers, through RunInstaller, an installer that tells the hub to reload after installation
 * and before uninstallation.
 */
using System.ComponentModel;
using System.Configuration.Install;
using ElroZo.Api;

namespace ElroZo.Addin.Authority
{
	[RunInstaller(true)]	
	public class Installer : System.Configuration.Install.Installer
	{
		private System.ComponentModel.IContainer components;

		public Installer()
		{
			InitializeComponent();
			AfterInstall += (sender, args) => ReloadHub();
			BeforeUninstall += (sender, args) => ReloadHub();
		}

		private static void ReloadHub()
		{
			var control = new HubControl();
			control.Reload();
		}

		/// <summary>
		/// Disposes the component container only when disposing is true, as on an explicit Dispose
		/// call.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
		}
	}
}
