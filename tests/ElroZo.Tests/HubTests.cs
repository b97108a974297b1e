/*
 * Starts ElroZo.Core as a process and checks, from its logged output, which add-ins it loads and
 * how it registers with the service. It also checks how the hub routes user pipe messages to
 * add-ins and answers through MessageQueue, and how it handles reload, ping and exit on its
 * control pipe. The last test starts the hub through HubControl from this process, with
 * Machine.Local's registry, then stops it over the control pipe.
 */
using System;
using System.IO;
using System.Threading;
using ElroZo.Api;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ElroZo.Tests
{
    /// <summary>ElroZo.Core's hub: start, routing, its control pipe; and ElroZo.Api's calls into it.</summary>
    public class HubTests
    {
        [Fact]
        public void Hub_LoadsRegisteredAddins_AndRegistersOnceServiceRuns()
        {
            using (var machine = new Machine())
            {
                // The hub starts before any service runs, so it must come up unregistered and
                // register only once the service appears.
                var hub = machine.Hub(registered: false);
                Assert.Contains("Starting addin processor weave", hub.Output);
                Assert.Contains("Starting addin processor authority", hub.Output);
                Assert.Contains("Starting addin processor trim", hub.Output);
                Assert.Contains("Unable to load addin processor for pathway", hub.Output);
                Assert.DoesNotContain("Successfully registered", hub.Output);

                var service = machine.Service();
                Assert.True(hub.WaitFor("Successfully registered with ElroZo Service"), hub.Output);
                Assert.True(service.WaitFor("Registering hub controller " + Machine.ControlPipe), service.Output);
            }
        }

        [Fact]
        public void Hub_RoutesToTargetAddin_AndRepliesOrErrs()
        {
            using (var machine = new Machine())
            using (var queue = MessageQueue.GetCurrentUserQueue())
            {
                var hub = machine.Hub(registered: false);
                // An empty or unparsable message on the user pipe is dropped and the hub goes on.
                Assert.True(Machine.SendToPipe(MessageQueue.GetCurrentUserQueueName(), ""));
                Assert.True(Machine.SendToPipe(MessageQueue.GetCurrentUserQueueName(), "not json"));
                // Waiting for the log line keeps the bad messages ahead of the request below,
                // whose answer then shows the loop went on.
                Assert.True(hub.WaitFor("Unable to handle user pipe message"), hub.Output);
                var init = new Message
                {
                    Target = "authority",
                    Content = new ClientMessage { Command = "init", Payload = new JObject { ["launch"] = Machine.Launcher } }
                };
                // Result blocks for the reply payload, read dynamically; the authority add-in
                // answers init with this process's session id.
                dynamic reply = queue.SendAsync(init).Result;
                Assert.Equal(SessionInfo.SessionId, (int)reply.sessionid);

                var pathway = new Message { Target = "pathway", Content = new ClientMessage { Command = "init" } };
                // A target whose handler cannot run makes the task fault, so Wait throws an
                // AggregateException wrapping the hub's error text.
                var error = Assert.Throws<AggregateException>(() => queue.SendAsync(pathway).Wait());
                Assert.Equal("ElroZo.Core.BadHandler is not currently available", error.InnerException.Message);
            }
        }

        [Fact]
        public void Hub_ControlPipe_ReloadPingExit()
        {
            using (var machine = new Machine())
            {
                var hub = machine.Hub(registered: false);
                // Deleting the add-in's registry directory makes the reload see trim as
                // uninstalled.
                Directory.Delete(Path.Combine(machine.Addins, "trim"), true);
                Assert.True(Machine.SendToPipe(Machine.ControlPipe, "reload"));
                Assert.True(hub.WaitFor("Un-registered addin elrozo.addin.trim"), hub.Output);

                machine.InstallRegistry();
                Assert.True(Machine.SendToPipe(Machine.ControlPipe, "reload"));
                // Rewriting the registry brings trim back, and the reload logs the new total of
                // five.
                Assert.True(hub.WaitFor("Installed addins changed, now 5 addins registered"), hub.Output);

                Assert.True(Machine.SendToPipe(Machine.ControlPipe, "ping"));
                Assert.True(hub.WaitFor("Application ping requested"), hub.Output);
                Assert.True(Machine.SendToPipe(Machine.ControlPipe, "exit"));
                hub.WaitForExit();
                // Shutdown waits for the pipe loops to end.
                var output = hub.Output;
                // IndexOf gives -1 for missing text, so the range check fails both when a stop
                // line is absent and when it comes after the shutting down line.
                Assert.InRange(output.IndexOf("Stopped hub user named pipe server"), 0, output.IndexOf("Application shutting down"));
                Assert.InRange(output.IndexOf("Stopped hub control named pipe server"), 0, output.IndexOf("Application shutting down"));
            }
        }

        [Fact]
        public void HubControl_StartsCoreFromRegistryLocation()
        {
            // Mono's named mutexes outlive their handles: a process sees ElroZo "running" from its
            // second IsRunning on, so Startup is called once here.
            Assert.Equal(Machine.Bin, Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Renvotor\ElroZo\Core").GetValue("Location"));
            Assert.True(new HubControl().Startup());
            // pgrep exits with 0 only when some process's command line matches
            // bin/ElroZo.Core.exe.
            bool HubRuns() => Machine.Local.Start("pgrep", "-f bin/ElroZo.Core.exe").WaitForExit() == 0;
            Assert.True(HubRuns());
            // The started hub answers on its control pipe, and exits when told to.
            var sent = false;
            // Up to 30 one-second rounds: exit is sent until one send succeeds, and the loop ends
            // early once pgrep finds no hub.
            for (var tries = 0; tries < 30 && HubRuns(); tries++)
            {
                sent = sent || Machine.SendToPipe(Machine.ControlPipe, "exit");
                Thread.Sleep(1000);
            }
            Assert.True(sent);
            Assert.False(HubRuns());
        }
    }
}
