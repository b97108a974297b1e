using System.ComponentModel;
using System.Configuration.Install;
using ElroZo.Api;

namespace ElroZo.Addin.Trim
{
	// For some reason, you need these attributes to have the right flags
	// for the custom action to do anything when the addin is installed/uninstalled
	//
	// The weird interaction is that if you put these attributes on the Addin class,
	// installing the msi file does work but the installer plugin component stops working

	[RunInstaller(true)]
	public class Installer : System.Configuration.Install.Installer
	{
		private IContainer components;

		/// <summary>
		/// The hub is reloaded after install and before uninstall, so it picks up the add-in while
		/// its files exist and drops it before they go.
		/// </summary>
		public Installer()
		{
			InitializeComponent();
			AfterInstall += (sender, args) => ReloadHub();
			BeforeUninstall += (sender, args) => ReloadHub();
		}

		private static void ReloadHub()
		{
			new HubControl().Reload();
		}

		/// <summary>
		/// Disposes the designer container only on explicit disposal, not from a finaliser.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}

			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			components = new Container();
		}
	}
}
