using System.Drawing;
using System.Globalization;
using System.Resources;

namespace ElroZo.Core.Properties
{
    /// <summary>
    /// Strongly typed access to the tray icons in Resources.resx.
    /// </summary>
    internal class Resources
    {
        private static ResourceManager _resourceManager;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (_resourceManager == null)
                {
                    _resourceManager = new ResourceManager("ElroZo.Core.Properties.Resources", typeof(Resources).Assembly);
                }
                return _resourceManager;
            }
        }

        internal static CultureInfo Culture { get; set; }

        /// <summary>The icon shown while the hub is registered with the service.</summary>
        internal static Icon AppIcon => (Icon)ResourceManager.GetObject("AppIcon", Culture);

        /// <summary>The icon shown while the hub is not registered with the service.</summary>
        internal static Icon UnregisteredAppIcon => (Icon)ResourceManager.GetObject("UnregisteredAppIcon", Culture);
    }
}
