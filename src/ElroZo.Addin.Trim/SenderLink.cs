/*
 * Opens records in HPE Content Manager that match a list of ids, by building a search and
 * launching the reference file the SDK writes for it. Send first points the SDK at its binaries
 * and rejects versions below 9. It then forces desktop runtime settings and splits the field spec
 * into a field name, prefix and suffix. Next it connects to the database and ORs one clause per
 * id. Finally it starts the reference file as a process and polls up to about 30 seconds for the
 * Exited handler, which deletes the file through Cleanup and sets the shared exited flag.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;

using HP.HPTRIM.SDK;

using ElroZo.Api;

namespace ElroZo.Addin.Trim
{
    /// <summary>
    /// Link to HPE Content Manager
    /// </summary>
    internal class SenderLink
        : ISender
    {
        /// <summary>
        /// Folder of the Trim binaries, assigned to TrimBinariesLoadPath at the start of every Send
        /// call.
        /// </summary>
        private readonly string _path;
        private readonly Logger _log;

        /// <summary>
        /// Initializes a new <see cref="SenderLink"/> class.
        /// </summary>
        public SenderLink(string path, Logger log)
        {
            _path = path;
            _log = log;
        }

        /// <summary>
        /// Searches the database for the given ids and opens the result in Content Manager
        /// </summary>
        public void Send(dynamic dbId, dynamic field, dynamic ids)
        {
            // The arguments are dynamic: dbId and field must expose Value, and ids must expose
            // Count and an indexer.
            var databaseId = dbId.Value;
            var dbField = field.Value;

            _log.Message("Setting Trim binary search path to " + _path);
            // Set before the first TrimApplication query, which follows on the next line.
            TrimApplicationBase.TrimBinariesLoadPath = _path;
            _log.Message("Obtaining Trim software version");
            string version = TrimApplication.SoftwareVersion;
            // Only the major part of the version is compared. Any major number below 9 is rejected
            // here, before the try block, so this exception reaches the caller.
            if (int.Parse(version.Split('.')[0]) < 9)
            {
                _log.Message("This version of Weave Trim Link only supports version 9.x of HPE Content Manager");
                _log.Message("It will not work with version " + version);
                throw new Exception("HPE Content Manager 9.x or later required");
            }

            _log.Message("Application software version " + version);
            _log.Message($"Application SDK version {TrimApplication.SDKVersion}");
            _log.Message("Application binary path " + TrimApplication.BinaryPath);
            _log.Message($"Application service type {TrimApplication.ServiceType}");
            _log.Message($"Application has user interface {TrimApplication.HasUserInterface}");
            // Both the user interface flag and the runtime are forced to the desktop values, and
            // each change is logged before and after.
            if (!TrimApplication.HasUserInterface)
            {
                _log.Message("Changing has user interface to true");
                TrimApplication.HasUserInterface = true;
                _log.Message($"Application has user interface {TrimApplication.HasUserInterface}");
            }

            _log.Message($"Application runtime {TrimApplication.RuntimeEnvironment}");
            if (!TrimApplication.RuntimeEnvironment.Equals(Environments.TrimDesktop))
            {
                _log.Message("Changing application runtime to TrimDesktop");
                TrimApplication.RuntimeEnvironment = Environments.TrimDesktop;
                _log.Message($"Application runtime {TrimApplication.RuntimeEnvironment}");
            }

            try
            {
                string prefix = "";
                string suffix = "";
                // The field spec has the form "field|prefix|suffix": "Ref|ABC-|/2" gives field
                // "Ref", prefix "ABC-" and suffix "/2". An index of 0 (a leading '|') is not
                // split, so the whole string stays the field name.
                var index = dbField.IndexOf('|');
                if (index > 0)
                {
                    var prefixAndSuffix = dbField.Substring(index + 1);
                    dbField = dbField.Substring(0, index);

                    index = prefixAndSuffix.IndexOf('|');
                    // With only one '|', as in "Ref|ABC-", everything after it is the prefix and
                    // the suffix stays empty; any further '|' characters end up in the suffix.
                    if (index < 0)
                    {
                        prefix = prefixAndSuffix;
                    }
                    else
                    {
                        prefix = prefixAndSuffix.Substring(0, index);
                        suffix = prefixAndSuffix.Substring(index + 1);
                    }
                }
                _log.Message($"Field '{dbField}'");
                _log.Message($"Prefix '{prefix}'");
                _log.Message($"Suffix '{suffix}'");

                // The literal field "#" selects a search on record numbers rather than on a named
                // field definition.
                var isRecordNumber = dbField == "#";

                // Initialization happens once per process, so later calls skip it.
                if (!TrimApplicationBase.HasBeenInitialized)
                {
                    _log.Message("Initializing application");
                    TrimApplicationBase.Initialize();
                }
                else
                {
                    _log.Message("Application already initialized");
                }

                _log.Message("Creating database");
                using (var db = new Database())
                {
                    _log.Message($"Setting database id to {databaseId}");
                    // The dynamic id is converted to a string for the SDK's Id property.
                    db.Id = Convert.ToString(databaseId);
                    if (!db.IsValid)
                    {
                        _log.Message("Database is not valid");
                        _log.Message(db.ErrorMessage);
                        // This exception, like every other failure inside the outer try, is logged
                        // by the outer catch and rethrown.
                        throw new Exception("HPE CM database is not valid");
                    }

                    _log.Message("Database is valid");
                    _log.Message("Connecting database");
                    db.Connect();
                    if (!db.IsConnected)
                    {
                        _log.Message($"Unable to connect to {databaseId}");
                        throw new Exception("Unable to connect to HPE CM database");
                    }

                    _log.Message("Database is connected");

                    // The finally disconnects the database even when building the search or
                    // launching fails; the using block then disposes it.
                    try
                    {
                        _log.Message($"Have {ids.Count} ids");

                        _log.Message("Creating search");
                        var search = new TrimMainObjectSearch(db, BaseObjectTypes.Record);

                        if (isRecordNumber)
                        {
                            _log.Message("Building record number search");
                            var i = 0;
                            // Each id is wrapped as prefix + id + suffix. Or is called once for
                            // every clause after the first, so three ids give A, B, Or, C, Or. An
                            // empty ids list adds no clauses.
                            while (i < ids.Count)
                            {
                                var clause = new TrimSearchClause(db, BaseObjectTypes.Record, SearchClauseIds.BaseNumber);
                                clause.SetCriteriaFromString(prefix + ids[i] + suffix);
                                search.AddSearchClause(clause);
                                if (i > 0)
                                {
                                    search.Or();
                                }

                                i += 1;
                            }
                        }
                        else
                        {
                            _log.Message("Building user field search");
                            TrimObject currentField = db.FindTrimObjectByName(BaseObjectTypes.FieldDefinition, dbField);
                            // If no field definition has that name, only a log line is written,
                            // and a search with no clauses is still made and launched.
                            if (currentField is FieldDefinition fd)
                            {
                                _log.Message($"udf {currentField}");
                                var i = 0;
                                while (i < ids.Count)
                                {
                                    var clause = new TrimSearchClause(db, BaseObjectTypes.Record, fd);
                                    clause.SetCriteriaFromString(prefix + ids[i] + suffix);
                                    search.AddSearchClause(clause);
                                    if (i > 0)
                                    {
                                        search.Or();
                                    }

                                    i += 1;
                                }
                            }
                            else
                            {
                                _log.Message($"User field {dbField} not found");
                            }
                        }

                        _log.Message($"Search string {search.SearchString}");

                        // The extension of the random name is dropped; the reference file is
                        // created in the user's temp folder.
                        var fileName = Path.GetFileNameWithoutExtension(Path.GetRandomFileName());
                        var path = Path.Combine(Path.GetTempPath(), fileName);
                        // The returned reference, not path, is the file that is launched and later
                        // deleted.
                        var reference = search.MakeReference(path);
                        _log.Message($"Launching Trim from {reference}");

                        using (var process = new Process())
                        {
                            bool exited = false;
                            try
                            {
                                process.StartInfo.FileName = reference;
                                process.EnableRaisingEvents = true;
                                // The handler runs when the process exits; it deletes the
                                // reference file and sets the captured exited flag, which ends the
                                // polling loop below.
                                process.Exited += (sender, e) =>
                                {
                                    Cleanup(reference, _log, out exited);
                                };
                                _log.Message($"Starting Trim process from {reference}");
                                process.Start();
                            }
                            catch (Exception ex)
                            {
                                // A start failure is only logged. exited then stays false, so the
                                // loop waits for the full timeout and the file is deleted in the
                                // timeout branch.
                                _log.Message("Unable to start trim", ex);
                            }

                            _log.Message("Waiting for Trim to finish launching");
                            var i = 0;
                            // i grows by 100 before each check, so the loop sleeps 300 times and
                            // breaks at i = 30100, about 30 seconds. The logged launch time is
                            // therefore the poll count times 100, not a measured time.
                            while (!exited)
                            {
                                i += 100;
                                if (i > 30000)
                                {
                                    break;
                                }

                                Thread.Sleep(100);
                            }

                            if (exited)
                            {
                                _log.Message($"Trim launched in {i}ms");
                            }
                            else
                            {
                                _log.Message("Trim launch timed out");
                                // On timeout the file is deleted here instead; if the process
                                // exits later, Cleanup finds no file and only sets the flag.
                                if (File.Exists(reference))
                                {
                                    _log.Message($"Deleting Trim reference file {reference}");
                                    File.Delete(reference);
                                }
                            }
                        }
                    }
                    finally
                    {
                        _log.Message("Disconnecting");
                        db.Disconnect();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure after the version checks is logged and reaches the caller.
                _log.Message("Error " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Called from the Exited handler; the out parameter writes straight into the exited
        /// variable that the polling loop in Send reads.
        /// </summary>
        static void Cleanup(string reference, Logger log, out bool exited)
        {
            if (File.Exists(reference))
            {
                log.Message("Deleting Trim reference file " + reference);
                File.Delete(reference);
            }
            exited = true;
        }
    }
}
