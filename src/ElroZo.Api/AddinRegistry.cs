/*
 * Keeps a thread-safe map from addin id to registration, filled from the subkeys under the
 * machine-wide Addins registry key and kept in step with it. Startup registers everything found
 * once, Rescan compares a fresh scan with the map, and Shutdown unregisters every id. Each add or
 * remove that succeeds raises AddinRegistered or AddinUnregistered. GetInstalledAddins is the only
 * place the registry is read, and RegisterAddin and UnregisterAddin are the only places the map
 * changes, so the events always follow map changes. The cancellation token from the constructor
 * only affects Rescan.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace ElroZo.Api
{
    public class AddinRegistry
    {
        private static readonly Logger _log = LoggerFactory.Create("ElroZo.AddinRegistry");

        /// <summary>
        /// Keyed by AddinRegistration.Id. An id present here has had AddinRegistered raised for it
        /// and not yet AddinUnregistered.
        /// </summary>
        private readonly ConcurrentDictionary<string, AddinRegistration> _addins;
        private readonly CancellationToken _token;
        /// <summary>
        /// Handlers run synchronously on the thread that registers or unregisters, inside
        /// RegisterAddin and UnregisterAddin.
        /// </summary>
        public EventHandler<AddinEventArgs> AddinRegistered;
        public EventHandler<AddinEventArgs> AddinUnregistered;

        public AddinRegistry(CancellationToken token)
        {
            _token = token;
            _addins = new ConcurrentDictionary<string, AddinRegistration>();
        }

        public ICollection<AddinRegistration> Registrations { get { return _addins.Values; } }

        public void Startup()
        {
            _log.Message("Starting");

            RegisterInstalledAddins();

            _log.Message("Started");
        }

        public void Shutdown()
        {
            _log.Message("Stopping");
            // Works from a copy of the keys, so the set of ids visited is fixed before
            // UnregisterAddin starts removing entries.
            var ids = new List<string>(_addins.Keys);
            foreach (var id in ids)
            {
                UnregisterAddin(id);
            }
            _log.Message("Stopped");
        }

        /// <summary>
        /// Brings the map in line with the registry: ids newly found are registered and ids no
        /// longer found are unregistered. An id already registered is kept as it is, even if its
        /// name, version or location changed. If cancelled mid-scan it returns without logging a
        /// summary.
        /// </summary>
        public void Rescan()
        {
            _log.Message("Rescanning for changed addins");
            // Allows up to ten scans. After a scan that finds no change the loop sleeps one second
            // and tries again, so an unchanged registry costs about ten seconds.
            var tries = 10;
            _log.Message($"Currently {_addins.Count} addins registered");
            var changed = false;

            // testing reveals that it is not uncommon for addins to be installed using .Net code to 
            // update a registry entry and then exit, and client .Net code then seems to get a 
            // file system error of "This process cannot access the file because it is 
            // being used by another process."
            // so we loop a few times until we can get a complete list
            while (tries-- > 0 && !_token.IsCancellationRequested)
            {
                var keys = new List<string>(_addins.Keys);
                var addins = GetInstalledAddins();

                if (_token.IsCancellationRequested)
                {
                    return;
                }

                foreach (var addin in addins)
                {
                    // Whatever is left in keys after this loop was registered but not found in
                    // this scan.
                    keys.Remove(addin.Id);
                    if (!_addins.ContainsKey(addin.Id))
                    {
                        changed = true;
                        RegisterAddin(addin);
                    }
                }

                foreach (var key in keys)
                {
                    changed = true;
                    UnregisterAddin(key);
                }

                // Stops at the first scan that changed anything; later changes wait for the next
                // Rescan call.
                if (changed || _token.IsCancellationRequested)
                {
                    break;
                }

                Thread.Sleep(1000);
            }

            if (changed)
            {
                _log.Message($"Installed addins changed, now {_addins.Count} addins registered");
            }
        }

        /// <summary>
        /// TryAdd fails when the id is already in the map. In that case no event is raised and only
        /// a log line records it.
        /// </summary>
        private void RegisterAddin(AddinRegistration registration)
        {
            _log.Message($"Attempting to register addin {registration.Id}");
            if (_addins.TryAdd(registration.Id, registration))
            {
                OnAddinRegistered(new AddinEventArgs {Registration = registration});
                _log.Message($"Registered addin {registration.Id}: {registration.Name}/{registration.Version}");
            }
            else
            {
                _log.Message($"Unable to register addin {registration.Id}: {registration.Name}/{registration.Version}");
            }
        }

        /// <summary>
        /// An id not in the map is only logged, so calling this twice for one id raises
        /// AddinUnregistered once.
        /// </summary>
        private void UnregisterAddin(string id)
        {
            _log.Message($"Attempting to un-register addin {id}");
            AddinRegistration registration;
            if (_addins.TryRemove(id, out registration))
            {
                OnAddinUnregistered(new AddinEventArgs {Registration = registration});
                _log.Message($"Un-registered addin {id}: {registration.Name}/{registration.Version}");
            }
            else
            {
                _log.Message($"Unable to un-register addin {id}");
            }
        }

        protected virtual void OnAddinRegistered(AddinEventArgs e)
        {
            AddinRegistered?.Invoke(this, e);
        }

        protected virtual void OnAddinUnregistered(AddinEventArgs e)
        {
            AddinUnregistered?.Invoke(this, e);
        }

        /// <summary>
        /// Reads each subkey of the Addins key into a registration, skipping subkeys whose LOCATION
        /// is blank or names a file that does not exist. When two subkeys share a NAME, only the
        /// first in GetSubKeyNames order is kept. Returns an empty list when the Addins key is
        /// missing.
        /// </summary>
        private List<AddinRegistration> GetInstalledAddins()
        {
            _log.Message("Getting installed addins");
            var names = new List<string>();
            var addins = new List<AddinRegistration>();

            var key = @"SOFTWARE\Renvotor\ElroZo\Addins";
            using var addinsKey = Registry.LocalMachine.OpenSubKey(key);
            if (addinsKey != null)
            {
                var keyNames = addinsKey.GetSubKeyNames();
                foreach (var keyName in keyNames)
                {
                    using var addinKey = addinsKey.OpenSubKey(keyName);
                    if (addinKey != null)
                    {
                        var location = addinKey.GetValue("LOCATION") as string;
                        if (!string.IsNullOrWhiteSpace(location))
                        {
                            if (File.Exists(location))
                            {
                                var id = addinKey.GetValue("ID") as string;
                                var name = addinKey.GetValue("NAME") as string;

                                // For example, subkeys A and B that both carry NAME Foo yield one
                                // registration, built from A, whatever ids they hold.
                                if (names.Contains(name))
                                {
                                    _log.Message($"An addin for {name} is already registered");
                                    continue;
                                }

                                names.Add(name);
                                _log.Message($"Found addin for {name} at {location}");

                                var version = addinKey.GetValue("VERSION") as string;
                                var nameSpace = addinKey.GetValue("NAMESPACE") as string;
                                var item = new AddinRegistration
                                {
                                    Id = id,
                                    Location = location,
                                    Name = name,
                                    Version = version,
                                    Namespace = nameSpace
                                };
                                addins.Add(item);
                            }
                        }
                    }
                }
            }
            else
            {
                _log.Message($"Addins registry key {key} not available");
            }

            _log.Message($"Found {addins.Count} addins");
            return addins;
        }

        /// <summary>
        /// Registers a single scan with no retry loop, unlike Rescan. Ids already in the map are
        /// only logged by RegisterAddin.
        /// </summary>
        private void RegisterInstalledAddins()
        {
            var addins = GetInstalledAddins();
            foreach (var addin in addins)
            {
                RegisterAddin(addin);
            }
        }

        /// <summary>
        /// Carries the registration that was added or removed to AddinRegistered and
        /// AddinUnregistered handlers.
        /// </summary>
        public class AddinEventArgs : EventArgs
        {
            public AddinRegistration Registration { get; set; }
        }
    }
}
