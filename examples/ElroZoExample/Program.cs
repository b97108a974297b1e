using System;
using System.IO;
using System.Linq;
using ElroZo.Api;
using ElroZoProclaim;
using Newtonsoft.Json;
using Pathway;

namespace ElroZoExample
{
    /// <summary>
    /// Does the part of the programs that create ElroZo's COM components (there is no COM under
    /// Mono), and makes the ElroZo.Api calls that no program here makes.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            switch (args.FirstOrDefault())
            {
                case "pathway" when args.Length == 13 || args.Length == 14:
                    // Pathway: Parameters from the arguments, then Display(level, data) or Return.
                    using (var gis = new COMGIS0())
                    {
                        gis.Parameters(args[1], args[2], args[3], args[4], args[5], args[6], args[7], args[8], args[9], args[10], args[11]);
                        if (args[12] == "return")
                        {
                            gis.Return();
                        }
                        else
                        {
                            gis.Display(args[12], args[13]);
                        }
                    }
                    return 0;

                case "proclaim" when args.Length == 2:
                    // Proclaim: Link with the xml of a file.
                    using (var map = new MapAutomation())
                    {
                        var linked = map.Link(File.ReadAllText(args[1]));
                        Console.WriteLine(linked);
                        return linked ? 0 : 1;
                    }

                case "send" when args.Length == 3 || args.Length == 4:
                    // A request to an add-in, and the payload of its response.
                    using (var queue = MessageQueue.GetCurrentUserQueue())
                    {
                        var request = new Message
                        {
                            Target = args[1],
                            Content = new ClientMessage { Command = args[2], Payload = args.Length == 4 ? args[3] : null }
                        };
                        try
                        {
                            var payload = queue.SendAsync(request).Result;
                            Console.WriteLine(JsonConvert.SerializeObject(payload));
                            return 0;
                        }
                        catch (AggregateException e)
                        {
                            Console.WriteLine("Error: " + e.InnerException.Message);
                            return 1;
                        }
                    }

                case "start" when args.Length == 1:
                    // Starts ElroZo.Core from the registry's Core Location.
                    var started = new HubControl().Startup();
                    Console.WriteLine(started);
                    return started ? 0 : 1;

                default:
                    Console.Error.WriteLine("Usage: ElroZoExample.exe pathway GISPATH PROPLAYER PROPFLD TITLLAYER TITLFLD PARCLAYER PARCFLD STRTLAYER STRTFLD DELIMITER GISPARAMS (LEVEL DATA | return)");
                    Console.Error.WriteLine("       ElroZoExample.exe proclaim XMLFILE");
                    Console.Error.WriteLine("       ElroZoExample.exe send TARGET COMMAND [JSON]");
                    Console.Error.WriteLine("       ElroZoExample.exe start");
                    return 2;
            }
        }
    }
}
