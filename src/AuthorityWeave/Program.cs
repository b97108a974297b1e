/*
 * Asks the Weave application to refresh its selection from Authority and then brings its window to
 * the front. The startup URL comes from the first argument or, failing that, a registry value.
 * Anything not starting with http: or https: is dropped, so the request goes out without a URL and
 * only works if Weave is already running. A failed first send exits with code 1.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using Microsoft.Win32;

using ElroZo.Api;

namespace AuthorityWeave
{
    class Program
    {
        public static void Main(string[] args)
        {
            // Logging
            var log = LoggerFactory.Create("AuthorityWeave");
            log.Message($"Created AuthorityWeave {Assembly.GetExecutingAssembly().GetName().Version.ToString(4)}");

            // Get Startup URL
            var startupUrl = GetStartupUrl(args);

            // Check URL is valid
            if (startupUrl != null && !startupUrl.StartsWith("http:") && !startupUrl.StartsWith("https:"))
            {
                log.Message("Startup url must be http or https");
                // Clearing the URL instead of exiting makes a bad URL take the same path as a
                // missing one.
                startupUrl = null;
            }
            
            // Setup request
            var req = new WeaveRequest("authority");
            if (startupUrl != null)
            {
                log.Message($"URL [{startupUrl}]");
                req.Url = startupUrl;
            }
            else
            {
                log.Message("Startup URL not provided, Weave must already be running for this to work");
                log.Message("Either provide the URL as the first parameter or set the registry String HKLM\\SOFTWARE\\Renvotor\\ElroZo\\Authority\\StartupURL");
            }

            using (var queue = new MessageQueue(""))
            {
                log.Message("Asking Weave to update selection from Authority");
                var msg = req.Custom("com.renvotor.authority.Get", null);
                if (queue.Send(msg))
                {
                    log.Message("Bringing Weave to front");
                    // This send's result is not checked, so the process still ends normally
                    // whatever it returns.
                    queue.Send(req.BringToFront());
                }
                else
                {
                    log.Message("Failed to send command to Weave");
                    Environment.Exit(1);
                }
            }
        }

        static string GetStartupUrl(IReadOnlyList<string> args)
        {
            if (args.Count > 0)
            {
                return args[0];
            }

            // Any exception while reading the registry is swallowed and treated as no URL.
            try
            {
                const string keyName = @"SOFTWARE\Renvotor\ElroZo\Authority";
                using (var registryKey = Registry.LocalMachine.OpenSubKey(keyName))
                {
                    if (registryKey != null)
                    {
                        // Because of the `as string` cast, a value of a non-string registry type
                        // gives null.
                        return registryKey.GetValue("StartupURL", null) as string;
                    }
                }
            }
            catch
            {
            }
            return null;
        }
    }
}
