using System.Drawing;
using System.Resources;

namespace ElroZo.Core.Properties
{
    /// <summary>
    /// Strongly typed access to the tray icons in Resources.resx.
    /// </summary>
    internal class Resources
    {
        private static readonly ResourceManager ResourceManager =
            new ResourceManager("ElroZo.Core.Properties.Resources", typeof(Resources).Assembly);

        /// <summary>The icon shown while the hub is registered with the service.</summary>
        internal static Icon AppIcon => (Icon)ResourceManager.GetObject("AppIcon");

        /// <summary>The icon shown while the hub is not registered with the service.</summary>
        internal static Icon UnregisteredAppIcon => (Icon)ResourceManager.GetObject("UnregisteredAppIcon");
    }
}
