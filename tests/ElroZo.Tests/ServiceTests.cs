/*
 * Drives a running service and hub, both made from a Machine, and checks what they log. The first
 * test registers a hub, pings it and unregisters it over HubControl. The second sends JSON
 * messages to the service's named pipe and reads the answer on a pipe the test itself serves. The
 * third deletes an add-in folder before a reload and then sends exit. Each test owns its Machine
 * in a using block, and outputs are passed as assertion messages so that a failed wait shows the
 * log.
 */
using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;
using ElroZo.Api;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ElroZo.Tests
{
    /// <summary>ElroZo.Service: its add-in services, hub registration, messages, reload and exit.</summary>
    public class ServiceTests
    {
        [Fact]
        public void Service_StartsAddinServices_AndTakesRegisterPingUnregister()
        {
            using (var machine = new Machine())
            {
                var service = machine.Service();
                Assert.Contains("Addin weave is a service, starting service handler", service.Output);
                Assert.Contains("Web socket server registered", service.Output);

                var hub = machine.Hub();
                // The hub registers under Machine.ControlPipe; this wait must pass before
                // unregister names that same pipe.
                Assert.True(service.WaitFor("Registering hub controller " + Machine.ControlPipe + " with service"), service.Output);
                Assert.True(HubControl.SendToService("ping"), "ping");

                Assert.True(HubControl.SendToService("unregister " + Machine.ControlPipe), "unregister");
                Assert.True(service.WaitFor("Un-registering hub controller " + Machine.ControlPipe));
                // An unregistered hub is no longer told to reload.
                Assert.True(HubControl.SendToService("reload"));
                Assert.True(service.WaitFor("Reloading hub service"));
                // The service must still log the reload, but the hub's output must show no reload
                // request reaching it.
                Assert.DoesNotContain("Application reload requested", hub.Output);
            }
        }

        [Fact]
        public void Service_PassesJsonMessageToHubOfUserInHeader()
        {
            // The reply pipe exists before anything is sent, because the message's source names
            // this pipe and the test then waits for a connection on it.
            using (var machine = new Machine())
            using (var reply = new NamedPipeServerStream("elrozo_resp_servicetest", PipeDirection.In))
            {
                var service = machine.Service();
                machine.Hub();
                // A message that is no JSON, or has no user in its header, is refused and the
                // service goes on.
                Assert.True(Machine.SendToPipe("elrozo.service", "not json"));
                // This one is valid JSON, but its header has only a session id and no userName.
                Assert.True(Machine.SendToPipe("elrozo.service", "{\"target\":\"authority\",\"header\":{\"sessionId\":0}}"));
                // Both bad messages must be refused and logged, and the service must still accept
                // the valid message sent next.
                Assert.True(service.WaitFor("Unable to handle named pipe message"), service.Output);
                var message = new JObject
                {
                    ["target"] = "authority",
                    ["source"] = "elrozo_resp_servicetest",
                    ["content"] = new JObject { ["command"] = "init", ["payload"] = new JObject { ["launch"] = Machine.Launcher } },
                    ["header"] = new JObject { ["userName"] = SessionInfo.UserName, ["sessionId"] = 0, ["messageid"] = "m1" }
                };
                Assert.True(Machine.SendToPipe("elrozo.service", message.ToString()));

                // The service gets up to 15 seconds to connect back; the whole answer is read as
                // one string through StreamString.
                Assert.True(reply.WaitForConnectionAsync().Wait(15000));
                var response = JObject.Parse(new StreamString(reply).ReadString());
                Assert.Equal("authority", (string)response["source"]);
                // The answer names authority as its source, carries the hub's session id in its
                // payload and echoes the request's message id, so it came back from this user's
                // hub.
                Assert.Equal(SessionInfo.SessionId, (int)response["content"]["payload"]["sessionid"]);
                Assert.Equal("m1", (string)response["header"]["messageid"]);
            }
        }

        [Fact]
        public void Service_ReloadRescansHubsAndAddins_ExitEndsHubAndService()
        {
            using (var machine = new Machine())
            {
                var service = machine.Service();
                var hub = machine.Hub();
                // With the authority add-in's folder gone, the reload must make both the hub and
                // the service log its unregistering.
                Directory.Delete(Path.Combine(machine.Addins, "authority"), true);

                Assert.True(HubControl.SendToService("reload"));
                Assert.True(hub.WaitFor("Un-registered addin elrozo.addin.authority"), hub.Output);
                Assert.True(service.WaitFor("Un-registered addin elrozo.addin.authority"), service.Output);

                Assert.True(HubControl.SendToService("exit"));
                // The hub process ends first, so the service has already logged notifying it
                // before Output is read.
                hub.WaitForExit();
                Assert.Contains("Notifing registered hub " + Machine.ControlPipe, service.Output);
                // Mono's service host keeps its process once the service has stopped.
                Assert.True(service.WaitFor("ElroZo.Service: Stopped"), service.Output);
                // 51270 is the web socket port that WeaveTests' AskService uses; once the service
                // has stopped, connecting must fail.
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 51270));
            }
        }
    }
}
