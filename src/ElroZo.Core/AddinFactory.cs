/*
 * Turns addin registrations into running addin instances. It listens to the registry's register
 * and unregister events, loads each addin's assembly by path, and creates its Addin type. If the
 * type implements IAddinLifecycle it is started, and then AddinCreated is raised. Unregistering
 * shuts the instance down before AddinDestroyed is raised. Two dictionaries keyed by addin name
 * hold the registrations and the instances, so a second registration with the same name is
 * refused.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using ElroZo.Api;

namespace ElroZo.Core
{
    internal class AddinFactory
    {
        public class AddinEventArgs : EventArgs
        {
            public IAddin Addin { get; set; }
            public AddinRegistration Registration { get; set; }
        }

        /// <summary>
        /// Static, so each new instance replaces the logger used by all of them.
        /// </summary>
        private static Logger _log;
        private readonly BlockingCollection<Message> _queue;
        private readonly AddinRegistry _registry;
        private readonly CancellationToken _token;
        private readonly ConcurrentDictionary<string, AddinRegistration> _registrations;
        private readonly ConcurrentDictionary<string, IAddin> _addins;

        public AddinFactory(BlockingCollection<Message> queue, AddinRegistry registry, CancellationToken token)
        {
            _log = LoggerFactory.Create("ElroZo.Core.AddinFactory(" + SessionInfo.UserName + ")");
            _queue = queue;
            _registry = registry;
            _token = token;
            _registrations = new ConcurrentDictionary<string, AddinRegistration>();
            _addins = new ConcurrentDictionary<string, IAddin>();
            _registry.AddinRegistered += OnAddinRegistered;
            _registry.AddinUnregistered += OnAddinUnregistered;
        }

        /// <summary>
        /// Public delegate fields rather than events; AddinControllerFactory subscribes to both.
        /// </summary>
        public EventHandler<AddinEventArgs> AddinCreated;

        protected virtual void OnAddinCreated(AddinEventArgs e)
        {
            // Copying to a local means a handler removed on another thread cannot cause a null
            // call between the check and the invoke.
            var handler = AddinCreated;
            handler?.Invoke(this, e);
        }
        public EventHandler<AddinEventArgs> AddinDestroyed;

        protected virtual void OnAddinDestroyed(AddinEventArgs e)
        {
            var handler = AddinDestroyed;
            handler?.Invoke(this, e);
        }

        private void OnAddinRegistered(object sender, AddinRegistry.AddinEventArgs e)
        {
            var registration = e.Registration;
            // The name is the key, so a duplicate name stops here and no second instance is
            // loaded.
            if (_registrations.TryAdd(registration.Name, registration))
            {
                _log.Message("Registered addin " + registration.Name);
                var processor = CreateAddin(registration);
                // Null comes from CreateAddin's type lookup. The registration then stays recorded
                // with no instance, and unregistering it later logs that the processor could not
                // be removed.
                if (processor != null)
                {
                    if (_addins.TryAdd(registration.Name, processor))
                    {
                        // if processor supports lifecycle then start up
                        if (processor is IAddinLifecycle lifecycle)
                        {
                            _log.Message("Starting addin processor " + registration.Name);
                            // The addin is started before AddinCreated is raised, so its
                            // controller only ever sees a started addin.
                            lifecycle.Startup(_queue, _registry, _token);
                        }

                        OnAddinCreated(new AddinEventArgs { Addin = processor, Registration = registration });
                    }
                    else
                    {
                        _log.Message("Unable to register addin processor " + registration.Name);
                    }
                }
                else
                {
                    _log.Message("Processor for " + registration.Name + " is not the correct type");
                }
            }
            else
            {
                _log.Message("Unable to register addin " + registration.Name);
            }
        }

        private void OnAddinUnregistered(object sender, AddinRegistry.AddinEventArgs e)
        {
            if (_registrations.TryRemove(e.Registration.Name, out var existing))
            {
                _log.Message("Un-registered addin " + existing.Name);
                if (_addins.TryRemove(existing.Name, out var processor))
                {
                    // if processor supports lifecycle then shut down
                    if (processor is IAddinLifecycle lifecycle)
                    {
                        _log.Message("Stopping addin processor " + existing.Name);
                        // Shut down before AddinDestroyed is raised, so the addin stops before its
                        // controller does.
                        lifecycle.Shutdown();
                    }

                    OnAddinDestroyed(new AddinEventArgs { Addin = processor, Registration = existing });
                }
                else
                {
                    _log.Message("Unable to un-register addin processor " + existing.Name);
                }
            }
            else
            {
                _log.Message("Unable to un-register addin " + e.Registration.Name);
            }
        }

        private IAddin CreateAddin(AddinRegistration addin)
        {
            // create addin instance
            IAddin processor;
            // A missing Location or file yields a BadHandler rather than null, so the addin still
            // gets a controller, which answers each message with an error.
            if (addin.Location != null && File.Exists(addin.Location))
            {
                try
                {
                    var assembly = Assembly.LoadFrom(addin.Location);
                    // Namespace plus ".Addin". Without a namespace, the invariant culture
                    // title-cases the name: "mail" gives "ElroZo.Addin.Mail.Addin", while an
                    // all-capitals name like "SMS" is left unchanged.
                    var typeName = (addin.Namespace ?? "ElroZo.Addin." + CultureInfo.InvariantCulture.TextInfo.ToTitleCase(addin.Name)) + ".Addin";
                    // CreateInstance returns null when the assembly has no such type, and the as
                    // cast gives null when the type does not implement IAddin.
                    processor = assembly.CreateInstance(typeName) as IAddin;
                }
                catch (Exception e)
                {
                    _log.Message("Unable to load addin processor for " + addin.Name, e);
                    processor = new BadHandler(addin.Name);
                }

            }
            else
            {
                _log.Message("Unable to find addin processor at " + addin.Location);
                return new BadHandler(addin.Name);
            }

            return processor;
        }
    }
}
