// Stand-in for the Weave web page in the user's browser, which can't be had here: a console
// program that links to the hub as the page does. It asks the weave service (port 51270) which
// port its user's hub listens on, registers there with its URL and title, prints every message
// it receives as one line and sends each line of its standard input as a message.
using System;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using WebSocketSharp;

namespace WeaveBrowser
{
    class Program
    {
        static int Main(string[] args)
        {
            // Options that the add-in passes to a browser, such as --new-window, are ignored.
            var words = args.Where(a => !a.StartsWith("-")).ToArray();
            if (words.Length == 0)
            {
                Console.Error.WriteLine("Usage: WeaveBrowser.exe URL [TITLE]");
                return 2;
            }

            var clientId = Guid.NewGuid().ToString("N");
            var port = -1;
            using (var answered = new ManualResetEvent(false))
            using (var service = new WebSocket($"ws://127.0.0.1:51270/elrozo?clientid={clientId}&userid=anonymous"))
            {
                service.OnMessage += (sender, e) =>
                {
                    Console.WriteLine(e.Data);
                    var message = JObject.Parse(e.Data);
                    if ((string)message["command"] == "switch")
                    {
                        port = (int)message["payload"]["port"];
                    }
                    answered.Set();
                };
                service.Connect();
                if (!answered.WaitOne(10000) || port < 0)
                {
                    return 1;
                }
            }

            var query = $"clientid={clientId}&url={Uri.EscapeDataString(words[0])}";
            if (words.Length > 1)
            {
                query += "&title=" + Uri.EscapeDataString(words[1]);
            }

            using (var closed = new ManualResetEvent(false))
            using (var page = new WebSocket($"ws://127.0.0.1:{port}/elrozo?{query}"))
            {
                page.OnMessage += (sender, e) => Console.WriteLine(e.Data);
                page.OnClose += (sender, e) => closed.Set();
                page.Connect();
                if (page.ReadyState != WebSocketState.Open)
                {
                    return 1;
                }
                new Thread(() =>
                {
                    string line;
                    while ((line = Console.ReadLine()) != null)
                    {
                        page.Send(line);
                    }
                }) { IsBackground = true }.Start();
                // The page stays open until the hub goes.
                closed.WaitOne();
            }
            return 0;
        }
    }
}
