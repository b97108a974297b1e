/*
 * Opens a content manager database through the HPTRIM SDK and shows a record search for a batch of
 * ids in the SDK's result window. Send first points the SDK at its binaries and checks that the
 * major version is at least 9. It then forces a desktop runtime with a user interface and
 * initialises the application once per process. Next it splits the field spec into a field name
 * with an optional prefix and suffix, connects to the database, and builds one OR-ed search. The
 * connection is always closed after the search is shown.
 */
using HP.HPTRIM.SDK;
using System;
using ElroZo.Api;

namespace ElroZo.Addin.Trim {

    internal class SenderDirect : ISender {
        private readonly string _path;
        private readonly Logger _log;

        /// <summary>
        /// The path is the folder the SDK loads its binaries from; the logger receives every step
        /// of Send.
        /// </summary>
        public SenderDirect(string path, Logger log) {
            _path = path;
            _log = log;
        }

        /// <summary>
        /// dbId and field are read through their Value members, and ids must offer Count and an
        /// indexer; all three are dynamic, so a missing member fails only at run time.
        /// </summary>
        public void Send(dynamic dbId, dynamic field, dynamic ids) {
            dynamic databaseId = dbId.Value;
            dynamic fieldName = field.Value;
            _log.Message($"Setting Trim binary search path to {_path}");
            // This is set before any TrimApplication member is read, so the SDK can find its
            // binaries before the version is queried.
            TrimApplicationBase.TrimBinariesLoadPath = _path;
            _log.Message("Obtaining Trim software version");
            string software = TrimApplication.SoftwareVersion;
            // Only the major part is compared: "9.1.0" gives 9 and passes, "8.3" gives 8 and
            // throws; a non-numeric major part makes int.Parse throw before the logging catch
            // below.
            int version = int.Parse(software.Split('.')[0]);
            if (version < 9) {
                _log.Message($"This version of Weave Trim Link only supports version 9.x of HPE Content Manager");
                _log.Message($"It will not work with version {software}");
                throw new Exception("HPE Content Manager 9.x or later required");
            } else {
                _log.Message($"Application software version {software}");
            }
            _log.Message(string.Format("Application SDK version {0}", TrimApplication.SDKVersion));
            _log.Message($"Application binary path {TrimApplication.BinaryPath}");
            _log.Message(string.Format("Application service type {0}", TrimApplication.ServiceType));
            _log.Message(string.Format("Application has user interface {0}", TrimApplication.HasUserInterface));
            // Both settings are changed before Initialize runs further down, so the application
            // starts as a desktop client that can show the result window.
            if (!TrimApplication.HasUserInterface) {
                _log.Message("Changing has user interface to true");
                TrimApplication.HasUserInterface = true;
                _log.Message(string.Format("Application has user interface {0}", TrimApplication.HasUserInterface));
            }
            _log.Message(string.Format("Application runtime {0}", TrimApplication.RuntimeEnvironment));
            if (!TrimApplication.RuntimeEnvironment.Equals(Environments.TrimDesktop)) {
                _log.Message($"Changing application runtime to TrimDesktop");
                TrimApplication.RuntimeEnvironment = Environments.TrimDesktop;
                _log.Message(string.Format("Application runtime {0}", TrimApplication.RuntimeEnvironment));
            }
            try {
                string prefix = "";
                string suffix = "";
                // The spec has the form name|prefix|suffix: "Ref|DOC-|-A" gives field "Ref",
                // prefix "DOC-", suffix "-A", and "#|REC/" gives field "#" with prefix "REC/". A
                // '|' at position 0 does not satisfy index > 0, so the whole string stays the
                // field name.
                dynamic index = fieldName.IndexOf('|');
                if (index > 0) {
                    string prefixAndSuffix = fieldName.Substring(index + 1);
                    fieldName = fieldName.Substring(0, index);
                    index = prefixAndSuffix.IndexOf('|');
                    if (index < 0) {
                        prefix = prefixAndSuffix;
                    } else {
                        prefix = prefixAndSuffix.Substring(0, index);
                        suffix = prefixAndSuffix.Substring(index + 1);
                    }
                }
                _log.Message($"Field '{fieldName}'");
                _log.Message($"Prefix '{prefix}'");
                _log.Message($"Suffix '{suffix}'");

                // A field name of "#" selects the built-in record number clause instead of a
                // user-defined field.
                bool isRecordNumber = fieldName == "#";
                if (!TrimApplicationBase.HasBeenInitialized) {
                    _log.Message("Initializing application");
                    TrimApplicationBase.Initialize();
                } else {
                    _log.Message("Application already initialized");
                }
                _log.Message("Creating database");
                using (var db = new Database()) {
                    _log.Message($"Setting database id to {databaseId}");
                    db.Id = Convert.ToString(databaseId);
                    // An invalid id is logged with the database's own error message and the method
                    // throws before Connect is called.
                    if (!db.IsValid) {
                        _log.Message("Database is not valid");
                        _log.Message(db.ErrorMessage);
                        throw new Exception("HPE CM database is not valid");
                    } else {
                        _log.Message("Database is valid");
                        _log.Message($"Connecting database");
                        db.Connect();
                        if (!db.IsConnected) {
                            _log.Message($"Unable to connect to {databaseId}");
                            throw new Exception("Unable to connect to HPE CM database");
                        } else {
                            _log.Message($"Database is connected");
                            try {
                                _log.Message($"Have {ids.Count} ids");
                                _log.Message("Creating search");
                                var search = new TrimMainObjectSearch(db, BaseObjectTypes.Record);
                                if (isRecordNumber) {
                                    _log.Message("Building record number search");
                                    for (int i = 0; i < ids.Count; i++) {
                                        TrimSearchClause clause = new TrimSearchClause(db, BaseObjectTypes.Record, SearchClauseIds.RecordNumber);
                                        // Each id becomes one criterion wrapped in the prefix and
                                        // suffix, for example "REC/" + "12" + "" gives "REC/12".
                                        clause.SetCriteriaFromString(prefix + ids[i] + suffix);
                                        search.AddSearchClause(clause);
                                        // Or is called only from the second clause on, so ids A,
                                        // B, C are added as A, B, Or, C, Or, which joins every
                                        // clause into one disjunction.
                                        if (i > 0) {
                                            search.Or();
                                        }
                                    }
                                } else {
                                    _log.Message("Building user field search");
                                    // The name is looked up as a field definition; if that returns
                                    // anything other than a FieldDefinition, no clauses are added.
                                    TrimObject trimObject = db.FindTrimObjectByName(BaseObjectTypes.FieldDefinition, fieldName);
                                    if (trimObject is FieldDefinition) {
                                        var fd = (FieldDefinition)trimObject;
                                        _log.Message($"udf {trimObject}");

                                        for (int i = 0; i < ids.Count; i++) {
                                            TrimSearchClause clause = new TrimSearchClause(db, BaseObjectTypes.Record, fd);
                                            clause.SetCriteriaFromString(prefix + ids[i] + suffix);
                                            search.AddSearchClause(clause);
                                            if (i > 0) {
                                                search.Or();
                                            }
                                        }
                                    } else {
                                        _log.Message($"User field {fieldName} not found");
                                    }
                                }
                                _log.Message("Search string " + search.SearchString);
                                _log.Message("Displaying search results");
                                // A zero handle gives the result window no owner window.
                                ObjectSelector.DisplayResults((Hwnd)IntPtr.Zero, search);
                                _log.Message("Displayed search results");
                            } finally {
                                _log.Message("Disconnecting");
                                // The disconnect is in finally, so a failed search or display
                                // still closes the connection before the database is disposed.
                                db.Disconnect();
                            }
                        }
                    }
                }
            } catch (Exception exception) {
                // The error is logged and then rethrown unchanged, so the caller still sees the
                // original exception.
                _log.Message($"Error {exception.Message}");
                throw;
            }
        }
    }
}
