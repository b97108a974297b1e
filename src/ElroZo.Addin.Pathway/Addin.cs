/*
 * Forwards client commands to a COM automation server registered under the ProgID
 * "Pathway.Sessions". Process dispatches on the command name. "init" stores the database name in a
 * field that every other command reads, so it must arrive first. Each other command goes through
 * ConnectToPathway, which reuses an open session whose database name matches exactly, or else adds
 * one, and hands that session to a callback. The callbacks build comma-separated GIS command
 * strings and submit them one at a time, polling each result every 100 ms and reporting errors
 * through the failure handler.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using ElroZo.Api;

namespace ElroZo.Addin.Pathway
{
    public class Addin : BaseAddin
    {
        /// <summary>
        /// Set only by the "init" command. While it is null or empty, every other command fails in
        /// ConnectToPathway with "Pathway database is not set".
        /// </summary>
        private string _databaseName;

        public Addin() : base("pathway")
        {
            // Availability only checks that the ProgID resolves to a registered type; no COM
            // instance is created until a command runs.
            IsAvailable = HavePathway();
        }

        private static bool HavePathway()
        {
            return Type.GetTypeFromProgID("Pathway.Sessions") != null;
        }

        protected override void Process(ClientMessage message, BaseAddin.HandleSuccess success,
            BaseAddin.HandleFailure failure)
        {
            // Command names match case-sensitively. A null command falls through to default
            // without being logged. No branch here calls the success handler.
            switch (message.Command)
            {
                case "init":
                    DoInit(message.Payload);
                    break;
                case "activate":
                    DoActivate(failure);
                    break;
                case "display":
                    DoDisplay(message.Payload, failure);
                    break;
                case "displayOther":
                    DoDisplayOther(message.Payload, failure);
                    break;
                case "query":
                    DoQuery(message.Payload, failure);
                    break;
                case "queryOther":
                    DoQueryOther(message.Payload, failure);
                    break;
                case "update":
                    DoUpdate(message.Payload, failure);
                    break;
                default:
                    if (message.Command != null)
                    {
                        Log.Message("Unknown command " + message.Command);
                    }

                    break;
            }
        }

        private void DoInit(dynamic payload)
        {
            // Overwrites any earlier value; later commands connect to whichever name was stored
            // last.
            _databaseName = payload.database;
        }

        private void DoActivate(HandleFailure failure)
        {
            ConnectToPathway(_databaseName, delegate(dynamic pathway)
                {
                    try
                    {
                        string windowHandle;
                        // The COM calls are asynchronous. Each returns a request id, and GetResult
                        // returns 0 until that request has a result. The loop therefore blocks the
                        // calling thread, polling every 100 ms with no upper limit.
                        int requestId = pathway.GetWindowHandle();
                        while (pathway.GetResult(ref requestId, out windowHandle) == 0)
                        {
                            System.Threading.Thread.Sleep(100);
                        }

                        // An empty handle means the request failed; if GetError is also empty,
                        // nothing is reported and no window is touched. Otherwise the handle text
                        // is parsed as a decimal int, so non-numeric text throws and is reported
                        // by the catch below.
                        if (string.IsNullOrEmpty(windowHandle))
                        {
                            var error = pathway.GetError(ref requestId);
                            if (!string.IsNullOrEmpty(error))
                                failure(error, null);
                        }
                        else
                            WindowHelper.BringWindowToFront(new IntPtr(int.Parse(windowHandle)));
                    }
                    catch (Exception e)
                    {
                        Log.Message("Unable to activate Pathway", e);
                        failure("Unable to display Pathway", e);
                    }
                },
                failure);
        }

        private void DoDisplay(dynamic payload, HandleFailure failure)
        {
            ConnectToPathway(_databaseName, delegate(dynamic pathway)
                {
                    // Produces one or more "DISP" id batches; see MakeIdsBatch for the ten-id
                    // split.
                    var ids = MakeIdsBatch("DISP", payload.level, payload.ids);

                    // Batches are sent in order, and sending stops at the first one whose error is
                    // reported.
                    Submit(pathway, ids, failure);
                },
                failure);
        }

        private void DoDisplayOther(dynamic payload, HandleFailure failure)
        {
            ConnectToPathway(_databaseName, delegate(dynamic pathway)
                {
                    // Identical to DoDisplay apart from the "DISO" command code.
                    var ids = MakeIdsBatch("DISO", payload.level, payload.ids);

                    Submit(pathway, ids, failure);
                },
                failure);
        }

        private void DoQuery(dynamic payload, HandleFailure failure)
        {
            ConnectToPathway(_databaseName, delegate(dynamic pathway)
                {
                    var ids = MakeIdsBatch("QURY", payload.level, payload.ids);

                    // The query command goes first, with its own "1" field and "Y" flag, followed,
                    // if it succeeded, by the id batches built above.
                    if (Submit(pathway,
                        $"GIS,WEAVE,QURY,1,{payload.level},,Y,{payload.query}",
                        failure))
                        Submit(pathway, ids, failure);
                },
                failure);
        }

        private void DoQueryOther(dynamic payload, HandleFailure failure)
        {
            ConnectToPathway(_databaseName, delegate(dynamic pathway)
                {
                    var ids = MakeIdsBatch("QRYO", payload.level, payload.ids);

                    // For example, level 3 and query "X" submit "GIS,WEAVE,QRYO,1,3,,Y,X". The id
                    // batches follow only if that returns true.
                    if (Submit(pathway,
                        $"GIS,WEAVE,QRYO,1,{payload.level},,Y,{payload.query}",
                        failure))
                        Submit(pathway, ids, failure);
                },
                failure);
        }

        private void DoUpdate(dynamic payload, HandleFailure failure)
        {
            ConnectToPathway(_databaseName, delegate(dynamic pathway)
                {
                    // Identical flow to DoDisplay with the "UPDT" command code.
                    var ids = MakeIdsBatch("UPDT", payload.level, payload.ids);

                    Submit(pathway, ids, failure);
                },
                failure);
        }

        private void Submit(dynamic pathway, IEnumerable<string> commands, HandleFailure failure)
        {
            // The bool overload returns false only when an error message was reported. In that
            // case the remaining commands are never sent, so the failure handler runs at most once
            // per call.
            foreach (string command in commands)
            {
                if (!Submit(pathway, command, failure))
                {
                    break;
                }
            }
        }

        private bool Submit(dynamic pathway, string command, HandleFailure failure)
        {
            string result;
            Log.Message("GISCommand: " + command);
            // Every command is logged before sending, then polled like DoActivate with no timeout.
            int requestId = pathway.GISCommand(command);
            while (pathway.GetResult(ref requestId, out result) == 0)
            {
                System.Threading.Thread.Sleep(100);
            }

            // An empty result with an empty error is only logged and still counts as success, so
            // later batches continue.
            if (string.IsNullOrEmpty(result))
            {
                var errorMessage = pathway.GetError(ref requestId);
                if (string.IsNullOrEmpty(errorMessage))
                {
                    Log.Message("GISCommand did not return anything");
                }
                else
                {
                    failure(errorMessage, null);
                    return false;
                }
            }
            else
            {
                Log.Message("GISCommand returned " + result);
            }

            return true;
        }

        /// <summary>
        /// Splits the ids into commands of at most ten ids each, shaped
        /// "GIS,WEAVE,&lt;cmd&gt;,0,&lt;level&gt;,,&lt;flag&gt;,id1,...". The flag is "Y" while
        /// more batches follow and "N" on the last one. For example, 23 ids give three commands
        /// carrying 10, 10 and 3 ids, with flags Y, Y, N.
        /// </summary>
        private static List<string> MakeIdsBatch(string cmd, dynamic level, dynamic ids)
        {
            var commands = new List<string>();

            // The ids must expose Count and an integer indexer. A count of zero or less returns an
            // empty list, so nothing is submitted.
            var count = ids.Count;
            if (count <= 0)
            {
                return commands;
            }

            string idList = "";
            // Ten or fewer ids always make a single command flagged "N". Exactly 10 ids takes this
            // branch, not the loop below.
            if (count <= 10)
            {
                for (int i = 0; i < count; i++)
                {
                    idList += "," + ids[i];
                }

                commands.Add("GIS,WEAVE," + cmd + ",0," + level + ",,N" + idList);
            }
            else
            {
                // Counts down the ids not yet added, so the batch holding the final id can be told
                // apart from full batches.
                dynamic left = count;
                for (int i = 0; i < count; i++)
                {
                    idList += "," + ids[i];
                    left--;
                    // Flushes after every tenth id and after the last. For 20 ids, i=9 leaves 10
                    // (flag Y) and i=19 leaves 0 (flag N), giving two commands.
                    if ((i + 1) % 10 == 0 || left == 0)
                    {
                        string finished = left == 0 ? "N" : "Y";
                        commands.Add("GIS,WEAVE," + cmd + ",0," + level + ",," + finished + idList);
                        // Resetting the list starts the next batch with no ids carried over.
                        idList = "";
                    }
                }
            }

            return commands;
        }

        private void ConnectToPathway(string pathwayDatabaseName, Connected callback, HandleFailure failure)
        {
            if (string.IsNullOrEmpty(pathwayDatabaseName))
            {
                failure("Pathway database is not set", null);
                return;
            }

            Log.Message("Trying to connect to " + pathwayDatabaseName);
            Log.Message("UserName = " + Environment.UserName);
            Log.Message("Name = " + WindowsIdentity.GetCurrent().Name);
            Log.Message("Creating Pathway.Sessions");
            // A fresh Sessions object is created on every command; nothing is cached between
            // calls.
            dynamic pathwaySessionsObject = Activator.CreateInstance(Type.GetTypeFromProgID("Pathway.Sessions"));
            Log.Message("Have Pathway.Sessions");

            bool found = false;
            dynamic pathway = null;

            try
            {
                dynamic count = pathwaySessionsObject.Count;

                Log.Message($"Pathway sessions count: {count}");

                if (count > 0)
                {
                    string name;
                    int requestId;

                    // The session collection is indexed from 1 to Count inclusive.
                    for (int i = 1; i <= count; i++)
                    {
                        Log.Message($"Retrieving Pathway session {i}");

                        try
                        {
                            // The variable keeps the last session examined even when no name
                            // matches. It is only handed on when found is true.
                            pathway = pathwaySessionsObject.Item(i);

                            Log.Message($"Retrieving database name for Pathway session {i}");

                            requestId = pathway.GetDatabaseName();

                            Log.Message($"Retrieving database name result for {requestId}");

                            while (pathway.GetResult(ref requestId, out name) == 0)
                            {
                                System.Threading.Thread.Sleep(100);
                            }

                            Log.Message($"Database name for session {i} is {name}");

                            // The match is ordinal and case-sensitive; the first matching session
                            // wins.
                            if (name.Equals(pathwayDatabaseName, StringComparison.Ordinal))
                            {
                                Log.Message($"Found matching session at {i}");
                                found = true;
                                break;
                            }
                        }
                        catch (Exception e)
                        {
                            // A session that throws is skipped, and the search moves on to the
                            // next index.
                            Log.Message($"There was a problem locating an existing session {i}", e);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // If Count itself fails, no session is found and a new one is created below.
                Log.Message("There was a problem locating an existing session", e);
            }

            // If nothing found, add a new session
            if (found)
            {
                // Exceptions thrown by the callback here propagate to the caller. In the branch
                // below, the try also wraps the callback.
                callback?.Invoke(pathway);
            }
            else
            {
                Log.Message("Creating new Pathway session for " + pathwayDatabaseName);
                try
                {
                    var sessionId = pathwaySessionsObject.Add("UNIFACE", pathwayDatabaseName, true);
                    Log.Message($"Created new Pathway session with id {sessionId}");
                    pathway = pathwaySessionsObject.ItemFromSessionID(sessionId);
                    // Because the callback runs inside this try, any exception it throws is
                    // reported as "Unable to create Pathway Session".
                    callback?.Invoke(pathway);
                }
                catch (TimeoutException e)
                {
                    Log.Message("Timeout trying to create Pathway Session");
                    failure("Timeout trying to create Pathway Session", e);
                }
                catch (Exception e)
                {
                    Log.Message("Unable to create Pathway Session", e);
                    failure("Unable to create Pathway Session", e);
                }
            }
        }

        /// <summary>
        /// Receives the connected session object as a dynamic COM reference.
        /// </summary>
        private delegate void Connected(dynamic pathway);
    }
}
