/*
 * Installer component that asks the hub to reload through HubControl.Reload after this add-in is
 * installed and again before it is uninstalled. RunInstaller(true) marks it for installation tools
 * that look for that attribute, and the component container it creates is disposed with the
 * installer.
 */
using System.ComponentModel;
using System.Configuration.Install;
using ElroZo.Api;

namespace ElroZo.Addin.Weave
{
    [RunInstaller(true)]
    public class Installer : System.Configuration.Install.Installer
    {
        private IContainer components;

        public Installer()
        {
            InitializeComponent();
        
            base.AfterInstall += (sender, args) =>
            {
                ReloadHub();
            };
            base.BeforeUninstall += (sender, args) =>
            {
                ReloadHub();
            };
        }

        private static void ReloadHub()
        {
            var control = new HubControl();
            control.Reload();
        }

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
