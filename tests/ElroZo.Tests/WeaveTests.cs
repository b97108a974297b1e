/*
 * Tests the weave web socket service, the hub's weave and authority add-ins and
 * AuthorityWeave.exe. Pages come from machine.Page, and messages go through named pipes, a
 * MessageQueue and xdotool. AskService connects as a page of a given user and returns the
 * service's first message, which is either a switch to a hub's port or an error. Registrations are
 * also written straight to the service's pipe, both from this process and from another Unix user
 * through a perl script, to show how the service picks a hub for each user. Page tests read each
 * page's output to see which page a message was addressed to.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ElroZo.Api;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using Xunit;

namespace ElroZo.Tests
{
    /// <summary>The weave service and add-in, the authority add-in and AuthorityWeave.</summary>
    public class WeaveTests
    {
        /// <summary>What the weave service first says to a page of the user.</summary>
        private static JObject AskService(string userid)
        {
            // The socket raises messages on its own thread; the blocking collection lets the test
            // thread wait up to 10 seconds for the first one.
            var received = new BlockingCollection<string>();
            // The client id is fixed; the user id is the one asked about, and "anonymous" asks the
            // service to pick a hub.
            using (var socket = new WebSocket("ws://127.0.0.1:51270/elrozo?clientid=testpage&userid=" + userid))
            {
                socket.OnMessage += (sender, e) => received.Add(e.Data);
                socket.Connect();
                Assert.True(received.TryTake(out var message, 10000), "no answer for " + userid);
                return JObject.Parse(message);
            }
        }

        [Fact]
        public void WeaveService_SwitchesPageToUsersHub_OrAnswersWithError()
        {
            using (var machine = new Machine())
            {
                var service = machine.Service();
                // With no hub registered, every user gets this error.
                Assert.Equal("ElroZo user component is not running", (string)AskService("anonymous")["message"]);
                // A request that is no JSON is refused and the service goes on.
                Assert.True(Machine.SendToPipe("elrozoservice", "not json"));
                Assert.True(service.WaitFor("Unable to handle named pipe message"), service.Output);

                machine.Hub();
                var anonymous = AskService("anonymous");
                Assert.Equal("switch", (string)anonymous["command"]);
                // With one hub registered, an anonymous page is switched to that hub's port 51271
                // and told its user.
                Assert.Equal(51271, (int)anonymous["payload"]["port"]);
                Assert.Equal(SessionInfo.UserName, (string)anonymous["payload"]["userid"]);
                // Upper-casing the user name must still find the same hub, so the match ignores
                // case.
                Assert.Equal(51271, (int)AskService(SessionInfo.UserName.ToUpper())["payload"]["port"]);
                // A user with no hub gets an error that names them.
                Assert.Equal("A ElroZo user component is not running for the user nobody", (string)AskService("nobody")["message"]);

                // A second user's hub registers as that user: an anonymous page can no longer be
                // placed. Windows lets every user reach the pipe; here its socket is opened to them.
                Assert.Equal(0, machine.Start("chmod", "a+w /tmp/CoreFxPipe_elrozoservice").WaitForExit());
                var register = Path.Combine(machine.Dir, "register.pl");
                // The script writes the JSON with a two-byte big-endian length prefix (pack 'n')
                // straight to the socket behind the pipe.
                File.WriteAllText(register, "use IO::Socket::UNIX; my $s = IO::Socket::UNIX->new(Peer => '/tmp/CoreFxPipe_elrozoservice') or die;\n" +
                    "my $m = '{\"type\":\"register\",\"userid\":\"nobody\",\"port\":51299}'; print $s pack('n', length $m) . $m;\n");
                // Running as nobody makes the registration come from another Unix user.
                Assert.Equal(0, machine.Start("runuser", "-u nobody -- perl " + register).WaitForExit());
                // No reply is read, so a fixed pause gives the service time to record the
                // registration.
                Thread.Sleep(500);
                // Once two users have hubs, an anonymous page must be refused, while nobody's page
                // goes to port 51299.
                Assert.Equal("User must be authenticated", (string)AskService("anonymous")["message"]);
                Assert.Equal(51299, (int)AskService("nobody")["payload"]["port"]);

                // A hub that comes again on another port without unregistering: pages go there.
                Assert.True(Machine.SendToPipe("elrozoservice", "{\"type\":\"register\",\"userid\":\"" + SessionInfo.UserName + "\",\"port\":51298}"));
                Thread.Sleep(500);
                Assert.Equal(51298, (int)AskService(SessionInfo.UserName)["payload"]["port"]);
            }
        }

        [Fact]
        public void WeavePage_IsConnected_AndHearsOfAddedAndRemovedAddins()
        {
            using (var machine = new Machine())
            {
                machine.Service();
                var hub = machine.Hub();
                // A page that has closed hears of no more add-ins, nor makes others hear twice.
                machine.Page("http://weave.test/closed").Dispose();
                Assert.True(hub.WaitFor("WeaveAddin.WebSocket: Client disconnected"), hub.Output);
                var page = machine.Page("http://weave.test/map?layer=1");
                // The connected message lists all five add-ins, the clients with their URLs
                // stripped of the query string, this page's weaveid as its client id, the user and
                // the version.
                var connected = page.Line("\"command\":\"connected\"");
                Assert.Equal(new[] { "authority", "pathway", "proclaim", "trim", "weave" },
                    connected["payload"]["addins"].Select(a => (string)a["name"]).OrderBy(n => n));
                Assert.Equal("http://weave.test/map", (string)connected["payload"]["clients"][0]["url"]);
                Assert.Equal(connected["header"]["weaveid"], connected["payload"]["clients"][0]["clientid"]);
                Assert.Equal(SessionInfo.UserName, (string)connected["payload"]["userid"]);
                Assert.Equal(1, (int)connected["payload"]["version"]["major"]);

                Directory.Delete(Path.Combine(machine.Addins, "trim"), true);
                // The reload goes to the hub's own control pipe after trim's folder has been
                // deleted.
                Assert.True(Machine.SendToPipe(Machine.ControlPipe, "reload"));
                Assert.Equal("trim", (string)page.Line("\"command\":\"addinremoved\"")["payload"]["name"]);
                Thread.Sleep(1000);
                // One second later there must still be exactly one addinremoved line, so the
                // closed page caused no second notice.
                Assert.Single(page.Output.Split('\n'), l => l.Contains("\"command\":\"addinremoved\""));
                machine.InstallRegistry();
                Assert.True(Machine.SendToPipe(Machine.ControlPipe, "reload"));
                // After InstallRegistry, a second reload must announce trim as added.
                Assert.Equal("trim", (string)page.Line("\"command\":\"addinadded\"")["payload"]["name"]);
            }
        }

        [Fact]
        public void WeaveAddin_MessageWithoutHeader_GoesToPageOfItsUrl_OrLaunchesOne()
        {
            using (var machine = new Machine())
            {
                machine.Service();
                var hub = machine.Hub();
                var page = machine.Page("http://weave.test/map");
                var weaveid = (string)page.Line("\"command\":\"connected\"")["header"]["weaveid"];
                var other = machine.Page("http://weave.test/other");
                // A page's message for another page's URL, with no header.
                string ForWeave(string url) =>
                    "{\"target\":\"weave\",\"source\":\"authority\",\"command\":\"com.renvotor.authority.Get\",\"url\":\"" + url + "\"}";

                // Sent from the other page with no header and the first page's URL, so it must
                // arrive with targetid set to the first page's weaveid.
                other.Send(ForWeave("http://weave.test/map"));
                Assert.Equal(weaveid, (string)page.Line("com.renvotor.authority.Get")["header"]["targetid"]);

                // No page has this URL, so the add-in starts a browser; the new page's weaveid is
                // its own target and differs from the first page's.
                other.Send(ForWeave("http://weave.test/launched"));
                Assert.True(hub.WaitFor("Browser has started"), hub.Output);
                var launched = hub.Line("{\"source\":\"authority\",\"header\":{\"weaveid\"");
                Assert.Equal((string)launched["header"]["weaveid"], (string)launched["header"]["targetid"]);
                Assert.NotEqual(weaveid, (string)launched["header"]["targetid"]);
            }
        }

        [Fact]
        public void WeavePage_CommandReachesTargetAddin_AndErrorComesBack()
        {
            using (var machine = new Machine())
            {
                machine.Service();
                machine.Hub();
                var page = machine.Page("http://weave.test/map");
                // An init with an empty payload must return the error that no launch application
                // is set.
                page.Send("{\"target\":\"authority\",\"source\":\"weave\",\"command\":\"init\",\"payload\":{}}");
                var error = page.Line("\"error\":true");
                Assert.Equal("ulaunch application has not been set", (string)error["message"]);
            }
        }

        [Fact]
        public void Authority_InitSendUpdate_StartLauncher()
        {
            using (var machine = new Machine())
            {
                machine.Service();
                var hub = machine.Hub();
                var page = machine.Page("http://weave.test/map");
                // Init with Machine.Launcher must answer with this session's id.
                page.Send("{\"target\":\"authority\",\"source\":\"weave\",\"command\":\"init\",\"payload\":{\"launch\":\"" + Machine.Launcher + "\"}}");
                var response = page.Line("\"type\":\"response\"");
                Assert.Equal(SessionInfo.SessionId, (int)response["payload"]["sessionid"]);

                page.Send("{\"target\":\"authority\",\"source\":\"weave\",\"command\":\"send\"}");
                // send and update run the launcher with /f GISREQ and /f PRBULK respectively.
                Assert.True(hub.WaitFor("ulaunch /f GISREQ"), hub.Output);
                page.Send("{\"target\":\"authority\",\"source\":\"weave\",\"command\":\"update\"}");
                Assert.True(hub.WaitFor("ulaunch /f PRBULK"), hub.Output);

                // A path that does not exist must be rejected with an error that names it.
                page.Send("{\"target\":\"authority\",\"source\":\"weave\",\"command\":\"init\",\"payload\":{\"launch\":\"/nonexistent/ulaunch\"}}");
                Assert.Equal("ulaunch application does not exist: /nonexistent/ulaunch", (string)page.Line("\"error\":true")["message"]);
            }
        }

        [Fact]
        public void AuthorityWeave_AsksPageOfItsUrl_OrExitsWithoutHub()
        {
            using (var machine = new Machine())
            {
                // Without a service and hub, AuthorityWeave must exit with 1.
                Assert.Equal(1, machine.Start("mono", Machine.Bin + "/AuthorityWeave.exe http://weave.test/map").WaitForExit());

                machine.Service();
                machine.Hub();
                var other = machine.Page("http://weave.test/other");
                var page = machine.Page("http://weave.test/map");
                var weaveid = (string)page.Line("\"command\":\"connected\"")["header"]["weaveid"];
                // The #here fragment still matches the map page, and both Get and BringToFront
                // must target that page.
                Assert.Equal(0, machine.Start("mono", Machine.Bin + "/AuthorityWeave.exe http://weave.test/map#here").WaitForExit());
                Assert.Equal(weaveid, (string)page.Line("com.renvotor.authority.Get")["header"]["targetid"]);
                Assert.Equal(weaveid, (string)page.Line("com.renvotor.BringToFront")["header"]["targetid"]);

                // Without an argument, the URL comes from the registry.
                var key = Path.Combine(machine.Registry, "LocalMachine", "software", "renvotor", "elrozo", "authority");
                // values.xml under the machine's registry folder supplies StartupURL, which
                // AuthorityWeave uses when it has no argument.
                Directory.CreateDirectory(key);
                File.WriteAllText(Path.Combine(key, "values.xml"),
                    "<values>\n<value name=\"StartupURL\"\ntype=\"string\">http://weave.test/other</value>\n</values>");
                Assert.Equal(0, machine.Start("mono", Machine.Bin + "/AuthorityWeave.exe").WaitForExit());
                var otherid = (string)other.Line("\"command\":\"connected\"")["header"]["weaveid"];
                // Every page hears every message; the one for this page names it.
                Assert.True(other.WaitFor("\"targetid\":\"" + otherid + "\"},\"command\":\"com.renvotor.authority.Get\""), other.Output);
            }
        }

        [Fact]
        public void WeaveAddin_LaunchesBrowserForUnknownUrl_AndRaisesWindowByTitle()
        {
            using (var machine = new Machine())
            {
                machine.Service();
                var hub = machine.Hub();
                using (var queue = new MessageQueue(""))
                {
                    var request = new WeaveRequest("authority") { Url = "http://weave.test/launched" };
                    // Custom builds the Get command for the request's URL; the send must succeed
                    // and the hub must then log that a browser started.
                    Assert.True(queue.Send(request.Custom("com.renvotor.authority.Get", null)));
                    // The browser stand-in, started by the add-in, registers and gets the message.
                    Assert.True(hub.WaitFor("Browser has started"), hub.Output);
                    Assert.True(hub.WaitFor("\"command\":\"com.renvotor.authority.Get\""), hub.Output);

                    // A page registered with a title: its window is raised and focused instead.
                    UiThread.Invoke(() =>
                    {
                        // The first form's title starts with the page title; focusing "cover"
                        // afterwards ensures the titled window is not already in front.
                        new Form { Text = "Weave Map - test browser" }.Show();
                        new Form { Text = "cover" }.Show();
                    });
                    // This page registers with the title "Weave Map".
                    machine.Page("http://weave.test/titled", "Weave Map");
                    Assert.Equal(0, machine.Start("xdotool", "search --sync --name ^cover$ windowfocus --sync").WaitForExit());
                    request.Url = "http://weave.test/titled";
                    // BringToFront for the titled URL must log the title and Done, and afterwards
                    // the focused window must be the matching form.
                    Assert.True(queue.Send(request.BringToFront()));
                    Assert.True(hub.WaitFor("Bring to Front: Weave Map"), hub.Output);
                    Assert.True(hub.WaitFor("Done"), hub.Output);
                    var focus = machine.Start("xdotool", "getwindowfocus getwindowname");
                    focus.WaitForExit();
                    Assert.Equal("Weave Map - test browser", focus.Output.Trim());
                    // ToList copies OpenForms first, because closing a form removes it from that
                    // collection.
                    UiThread.Invoke(() => Application.OpenForms.Cast<Form>().ToList().ForEach(f => f.Close()));
                }
            }
        }
    }
}
