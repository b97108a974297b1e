/*
 * Depending on its arguments, either runs a record search from a parameter file or sends selection
 * and bring-to-front messages through a message queue. A single argument naming an existing file
 * selects the first path: Main finds the install directory in the registry, routes loading of the
 * SDK assembly to the dll there, and lets DisplayTrim read the file and pass its contents to
 * Sender, then deletes the file. With two or more arguments, a request is built from them instead.
 * Each outcome ends the process with its own exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using ElroZo.Api;

using Microsoft.Win32;


namespace TrimWeave
{
    class Program
    {
        static public void Main(string[] args)
        {

            // The outer handler also covers logger creation; anything reaching it is shown in a
            // message box and exits with 5, while failures after the logger exists are logged by
            // the inner handler and exit with 4.
            try
            {
                Logger log = LoggerFactory.Create("TrimWeave");
                log.Message("Created TrimWeave " + Assembly.GetExecutingAssembly().GetName().Version.ToString(4));

            try
            {

                // Check if we've been given an argument, i.e. the name of a parameter file.
                if (args.Length == 1)
                {
                    string inputName = args[0];
                    // A single argument that is not an existing file falls through to the
                    // parameter count check below and ends with exit code 3.
                    if (File.Exists(inputName))
                    {
                        try
                        {
                            log.Message("Displaying search in Trim from " + inputName);
                            string installPath = FindInstalledTRIMPath();
                            if (installPath != null)
                            {
                                string pathToSdkDll = Path.Combine(installPath, "HP.HPTRIM.SDK.dll");

                                if (File.Exists(pathToSdkDll))
                                {
                                    // The resolve handler is attached before DisplayTrim runs
                                    // because Sender, reached through it, uses the SDK types that
                                    // must be loaded from this directory.
                                    log.Message("Trim binary directory found at " + installPath);

                                    // Assign the handler to the event. This will allow us to specify a hard path to the SDK
                                    AppDomain.CurrentDomain.AssemblyResolve += (sender, e) => AssemblyResolveEventHandler(sender, e, pathToSdkDll);

                                    // The finally block below deletes the parameter file; the
                                    // exit code is set here and taken after it.
                                    DisplayTrim(inputName, installPath, log);
                                }
                                else
                                {
                                    log.Message("Unable to locate HP.HPTRIM.SDK.dll at " + installPath);
                                    Environment.ExitCode = 1;
                                }
                            }
                            else
                            {
                                log.Message("Unable to locate Trim install directory");
                                Environment.ExitCode = 2;
                            }
                        }
                        finally
                        {
                            log.Message("Removing parameter file " + inputName);
                            // DisplayTrim's reader has been disposed by this point, so the file is
                            // no longer open when it is deleted. This also runs when DisplayTrim
                            // throws, before the inner catch exits with 4.
                            File.Delete(inputName);
                        }
                        // ExitCode is still 0 after a successful display, or 1 or 2 when the SDK
                        // dll or the install directory was not found.
                        Environment.Exit(Environment.ExitCode);
                    }
                }

                // Check we have the correct number of parameters before continuing.
                if (args.Length < 2)
                {
                    MessageBox.Show("Incorrect number of parameters\nRequire 'entity' 'id' ['startupurl']", "TrimWeave", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    log.Message("Incorrect number of parameters");
                    log.Message("Require 'entity' 'id' ['startupurl']");
                    Environment.Exit(3);
                }

                // Collect parameters.
                string layer = args[0];
                string id = FixId(args[1]);
                string url = null;
                // The URL comes from a position chosen by the argument count: three arguments use
                // args[2], four use args[3], and five or more use args[4], so any sixth argument
                // is ignored.
                if (args.Length == 3)
                {
                    url = args[2];
                }
                else if (args.Length == 4)
                {
                    url = args[3];
                }
                else if (args.Length > 4)
                {
                    url = args[4];
                }

                // Log them.
                log.Message("Layer [" + layer + "]");
                log.Message("Id [" + id + "]");

                // Create a request.
                WeaveRequest wr = new WeaveRequest("trim");
                if (url != null)
                {
                    log.Message("URL [" + url + "]");
                    wr.Url = url;
                }
                MessageQueue mq = new MessageQueue("");

                // Set any current selection.
                if (id == "")
                {
                    // An id that FixId reduced to empty, such as a lone quote character, clears
                    // the layer's selection instead of setting one.
                    log.Message("Clearing selection");
                    mq.Send(wr.ClearSelection(layer));
                }
                else
                {
                    log.Message("Updating selection");
                    // The cleaned id string is sent unchanged as ids, together with the layer as
                    // entity.
                    Dictionary<string, object> payload = new Dictionary<string, object>(2) {
                        { "entity", layer },
                        { "ids", id },
                    };
                    mq.Send(wr.Custom("com.renvotor.trim.SetSelection", payload));
                }

                // Raise the Trim main window.
                log.Message("Bringing to front");
                mq.Send(wr.BringToFront());

                Environment.Exit(0);
            }
            catch (Exception e)
            {
                log.Message(e.Message, e);
                Environment.Exit(4);
            }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "TrimWeave", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                Environment.Exit(5);
            }
        }

        /// <summary>
        /// Strips matching outer quote pairs while at least two characters remain, then any
        /// leftover leading and trailing quotes. For example, two quotes followed by 42 and one
        /// closing quote lose one pair, leaving a quote before 42, which the second loop then drops
        /// to give 42. A lone quote becomes an empty string.
        /// </summary>
        private static string FixId(string id)
        {
            // Sometimes extra quotes get added, so filter them out.
            while (id.Length > 1 && id.StartsWith("\"") && id.EndsWith("\""))
            {
                id = id.Substring(1, id.Length - 2);
            }
            while (id.StartsWith("\""))
            {
                id = id.Substring(1);
            }
            while (id.EndsWith("\""))
            {
                id = id.Substring(0, id.Length - 1);
            }
            return id;
        }


        /// <summary>
        /// Expects the database id on the first line, the field specification on the second, and
        /// one id per line after that; the reader is disposed before returning, which the caller's
        /// deletion of the file relies on.
        /// </summary>
        private static void DisplayTrim(string filename, string installPath, Logger log)
        {
            using (System.IO.StreamReader file = new System.IO.StreamReader(filename))
            {
                string dbid = file.ReadLine();
                log.Message("Read db " + dbid);

                string field = file.ReadLine();
                log.Message("Read field " + field);

                List<string> ids = new List<string>();
                // The body runs once before the end-of-stream check, so at least one entry is
                // always added, and that entry is null when the file has only two lines; blank
                // lines become empty ids.
                do
                {
                    string id = file.ReadLine();
                    ids.Add(id);
                }while(file.Peek() != -1);
                log.Message(String.Format("Read {0} ids", ids.Count));

                Sender sender = new Sender(installPath, log);
                sender.Send(dbid, field, ids);
            }
        }

        /// <summary>
        /// Matches any requested name containing the SDK name, including full names with version
        /// parts, and returns null for everything else so other assemblies resolve normally.
        /// </summary>
        private static Assembly AssemblyResolveEventHandler(object sender, ResolveEventArgs args, string pathToSdkDll)
        {
            if (args.Name.Contains("HP.HPTRIM.SDK"))
            {
                return Assembly.LoadFrom(pathToSdkDll);
            }

            return null;
        }

        /// <summary>
        /// Searches LocalMachine before CurrentUser and, within each hive, the Content Manager key
        /// before the HP TRIM key; the first non-empty INSTALLDIR wins, and null means none was
        /// found.
        /// </summary>
        private static string FindInstalledTRIMPath()
        {
            RegistryKey[] hives = new RegistryKey[] { Registry.LocalMachine, Registry.CurrentUser };
            string[] locations = new string[] { 
                "SOFTWARE\\Micro Focus\\Content Manager\\MSISettings",
                "SOFTWARE\\Hewlett-Packard\\HP TRIM\\MSISettings" 
            };
            string key = "INSTALLDIR";

            foreach (RegistryKey hive in hives)
            {
                foreach (string location in locations)
                {
                    using (RegistryKey ccmInstallKey = hive.OpenSubKey(location))
                    {
                        // A missing key yields null through the conditional access, and a value
                        // that is not a string fails the pattern, so both move on to the next
                        // location.
                        if (ccmInstallKey?.GetValue(key) is string ccmBinaryDirectory)
                        {
                            if (ccmBinaryDirectory.Length > 0)
                            {
                                return ccmBinaryDirectory;
                            }
                        }
                    }
                }

            }
            return null;
        }
    }
}
