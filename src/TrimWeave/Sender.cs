/*
 * Runs a record search from a database id, a field specification and a list of ids, then shows the
 * results. Send first sets static SDK state: the binaries path, a version check requiring major
 * version 9 or later, the user-interface flag and the desktop runtime. It then splits the field
 * specification, initializes the SDK if needed, and validates and connects the database. Next it
 * builds an OR of one clause per id, on record number or a user-defined field, and displays the
 * results before disconnecting. Failures surface as exceptions to the caller.
 */
using System;
using System.Collections.Generic;
using ElroZo.Api;

using HP.HPTRIM.SDK;

namespace TrimWeave
{
    public class Sender
    {
        /// <summary>
        /// Install directory from Program, set once in the constructor and used as the SDK binaries
        /// load path.
        /// </summary>
        private readonly string Path;
        private readonly Logger Log;

        public Sender(string Path, Logger Log)
        {
            this.Path = Path;
            this.Log = Log;
        }

        /// <summary>
        /// Failures inside the inner try are logged and reach the caller, as does the version
        /// check's exception above it.
        /// </summary>
        public void Send(string dbid, string field, List<string> ids)
        {
            Log.Message("Setting Trim binary search path to " + Path);
            // Assigned before any TrimApplication property is read below.
            TrimApplicationBase.TrimBinariesLoadPath = Path;

            Log.Message("Obtaining Trim software version");
            String versionNumber = TrimApplication.SoftwareVersion;
            // Only the major version is compared: 9.x or later passes.
            // A version string without a numeric first part throws FormatException.
            if (Int32.Parse(versionNumber.Split('.')[0]) < 9)
            {
                Log.Message("This version of Weave Trim Link only supports version 9.x of HPE Content Manager");
                Log.Message("It will not work with version " + versionNumber);
                throw new Exception("HPE Content Manager 9.x or later required");
            }

            Log.Message("Application software version " + versionNumber);
            Log.Message(String.Format("Application SDK version {0}", TrimApplication.SDKVersion));
            Log.Message("Application binary path " + TrimApplication.BinaryPath);
            Log.Message("Application service type " + TrimApplication.ServiceType);
            Log.Message(String.Format("Application has user interface {0}", TrimApplication.HasUserInterface));
            // Both the user-interface flag and the runtime are changed only when they differ, and
            // each is logged again after the change to record the resulting value.
            if (!TrimApplication.HasUserInterface)
            {
                Log.Message("Changing has user interface to true");
                TrimApplication.HasUserInterface = true;
                Log.Message(String.Format("Application has user interface {0}", TrimApplication.HasUserInterface));
            }

            Log.Message(String.Format("Application runtime {0}", TrimApplication.RuntimeEnvironment));
            if (!TrimApplication.RuntimeEnvironment.Equals(Environments.TrimDesktopApp))
            {
                Log.Message("Changing application runtime to TrimDesktop");
                TrimApplication.RuntimeEnvironment = Environments.TrimDesktopApp;
                Log.Message(String.Format("Application runtime {0}", TrimApplication.RuntimeEnvironment));
            }

            try
            {
                string prefix = "";
                string suffix = "";

                // The specification has the form field|prefix|suffix. For example, Ref|AB-|-X
                // gives field Ref, prefix AB- and suffix -X, so id 17 is searched as AB-17-X. A
                // bar at position 0 is not treated as a separator, and any bars after the second
                // stay in the suffix.
                int index = field.IndexOf('|');      
                if(index > 0)
                {
                    string prefixAndSuffix = field.Substring(index+1);
                    field = field.Substring(0, index);
                    index = prefixAndSuffix.IndexOf('|');
                    if(index < 0)
                    {
                        prefix = prefixAndSuffix;
                    }
                    else
                    {
                        prefix = prefixAndSuffix.Substring(0, index);
                        suffix = prefixAndSuffix.Substring(index+1);
                    }
                }

                Log.Message("Field '" + field + "'");
                Log.Message("Prefix '" + prefix + "'");
                Log.Message("Suffix '" + suffix + "'");

                // A field of # selects the record number search; any other name is looked up as a
                // field definition.
                bool isRecordNumber = field == "#";

                // Initialize is called only once per process, so repeated calls to Send in the
                // same process reuse the existing initialization.
                if(!TrimApplicationBase.HasBeenInitialized)
                {
                    Log.Message("Initializing application");
                    TrimApplicationBase.Initialize();
                }
                else
                {
                    Log.Message("Application already initialized");
                }
                
                Log.Message("Creating database");
                using (Database db = new Database())
                {
                    Log.Message("Setting database id to " + dbid);
                    db.Id = Convert.ToString(dbid);
                    if (!db.IsValid)
                    {
                        Log.Message("Database is not valid");
                        Log.Message(db.ErrorMessage);
                        throw new Exception("HPE CM database is not valid");
                    }
                    Log.Message("Database is valid");

                    Log.Message("Connecting database");
                    db.Connect();
                    if (!db.IsConnected)
                    {
                        Log.Message("Unable to connect to " + dbid);
                        throw new Exception("Unable to connect to HPE CM database");
                    }
                    Log.Message("Database is connected");

                    // The finally block disconnects whether the search succeeds, throws, or
                    // returns early for an unknown field, before the using block disposes the
                    // database.
                    try
                    {
                        Log.Message(String.Format("Have {0} ids", ids.Count));

                        Log.Message("Creating search");
                        TrimMainObjectSearch search = new TrimMainObjectSearch(db, BaseObjectTypes.Record);

                        if (isRecordNumber)
                        {
                            Log.Message("Building record number search");
                            // Or is called after each clause from the second onward, so every new
                            // clause joins the running expression: ids a, b, c give a, then a OR
                            // b, then (a OR b) OR c. A single id adds one clause and no Or.
                            for (int i = 0; i < ids.Count; i++)
                            {
                                TrimSearchClause clause = new TrimSearchClause(db, BaseObjectTypes.Record, SearchClauseIds.NumberU);
                                clause.SetCriteriaFromString(prefix + ids[i] + suffix);
                                search.AddSearchClause(clause);

                                if (i > 0)
                                {
                                    search.Or();
                                }
                            }
                        }
                        else
                        {
                            Log.Message("Building user field search");

                            TrimObject trimObject = db.FindTrimObjectByName(BaseObjectTypes.FieldDefinition, field);
                            // The type test also rejects a null result, so a missing name ends up
                            // in the not-found branch.
                            if ((trimObject is FieldDefinition))
                            {
                                Log.Message("udf " + trimObject);
                                for (int i = 0; i < ids.Count; i++)
                                {
                                    TrimSearchClause clause = new TrimSearchClause(db, BaseObjectTypes.Record, (FieldDefinition)trimObject);
                                    clause.SetCriteriaFromString(prefix + ids[i] + suffix);
                                    search.AddSearchClause(clause);

                                    if (i > 0)
                                    {
                                        search.Or();
                                    }
                                }
                            }
                            else
                            {
                                Log.Message("User field " + field + " not found");
                                // Returning here throws nothing, so Program still treats the run
                                // as a success and exits with 0.
                                return;
                            }
                        }

                        Log.Message("Search string " + search.SearchString);

                        // Display results.
                        Log.Message("Displaying search results");
                        // A zero handle passes no owner window for the results display.
                        ObjectSelector.DisplayResults((Hwnd)IntPtr.Zero, search);
                        Log.Message("Displayed search results");
                    }
                    finally
                    {
                        Log.Message("Disconnecting");
                        db.Disconnect();
                    }
                }
            }
            catch (Exception e)
            {
                Log.Message("Error " + e.Message);
                // A bare throw rethrows the exception with its original stack trace after it is
                // logged here.
                throw;
            }
        }
    }
}
