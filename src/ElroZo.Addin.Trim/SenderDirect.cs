using HP.HPTRIM.SDK;
using System;
using ElroZo.Api;

namespace ElroZo.Addin.Trim {

    internal class SenderDirect : ISender {
        private readonly string _path;
        private readonly Logger _log;

        public SenderDirect(string path, Logger log) {
            _path = path;
            _log = log;
        }

        public void Send(dynamic dbId, dynamic field, dynamic ids) {
            dynamic id = dbId.Value;                                        // Database Id
            dynamic f = field.Value;                                        // Field Name
            _log.Message($"Setting Trim binary search path to {_path}");
            // This is set before the first TrimApplication call below, so the SDK binaries are
            // loaded from this path.
            TrimApplicationBase.TrimBinariesLoadPath = _path;
            _log.Message("Obtaining Trim software version");
            string software = TrimApplication.SoftwareVersion;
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
            if (!TrimApplication.HasUserInterface) {
                _log.Message("Changing has user interface to true");
                // This and the runtime change below are both made before Initialize runs further
                // down.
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
                string pfx = "";                                            // Prefix to field
                string sfx = "";                                            // Suffix to field
                // Field spec is "Field|Prefix|Suffix". For example "Ref|AB-|/X" gives field "Ref",
                // prefix "AB-" and suffix "/X". Only the first two bars split. Any further bar
                // stays inside the suffix.
                dynamic i = f.IndexOf('|');
                // A bar at index 0 is not split, so "|x" is used whole as the field name.
                if (i > 0) {
                    string _f = f.Substring(i + 1);
                    f = f.Substring(0, i);
                    i = _f.IndexOf('|');
                    if (i < 0) {
                        pfx = _f;
                    } else {
                        pfx = _f.Substring(0, i);
                        sfx = _f.Substring(i + 1);
                    }
                }
                _log.Message($"Field '{f}'");
                _log.Message($"Prefix '{pfx}'");
                _log.Message($"Suffix '{sfx}'");

                // The field name "#" means match on record number instead of a user field.
                bool isRecordNumber = f == "#";
                if (!TrimApplicationBase.HasBeenInitialized) {
                    _log.Message("Initializing application");
                    TrimApplicationBase.Initialize();
                } else {
                    _log.Message("Application already initialized");
                }
                _log.Message("Creating database");
                using (var db = new Database()) {
                    _log.Message($"Setting database id to {id}");
                    db.Id = Convert.ToString(id);
                    if (!db.IsValid) {
                        _log.Message("Database is not valid");
                        _log.Message(db.ErrorMessage);
                        throw new Exception("HPE CM database is not valid");
                    } else {
                        _log.Message("Database is valid");
                        _log.Message($"Connecting database");
                        db.Connect();
                        if (!db.IsConnected) {
                            _log.Message($"Unable to connect to {id}");
                            throw new Exception("Unable to connect to HPE CM database");
                        } else {
                            _log.Message($"Database is connected");
                            try {
                                _log.Message($"Have {ids.Count} ids");
                                _log.Message("Creating search");
                                var search = new TrimMainObjectSearch(db, BaseObjectTypes.Record);
                                if (isRecordNumber) {
                                    _log.Message("Building record number search");
                                    for (int i1 = 0; i1 < ids.Count; i1++) {
                                        TrimSearchClause clause = new TrimSearchClause(db, BaseObjectTypes.Record, SearchClauseIds.RecordNumber);
                                        clause.SetCriteriaFromString(pfx + ids[i1] + sfx);
                                        search.AddSearchClause(clause);
                                        // The first clause stands alone. Each later clause is
                                        // combined with the ones before it by Or, so three ids
                                        // give c0 c1 Or c2 Or. With no ids, no clause is added.
                                        if (i1 > 0) {
                                            search.Or();
                                        }
                                    }
                                } else {
                                    _log.Message("Building user field search");
                                    // If no field definition has this name, no clause is added.
                                    // The search is still displayed below.
                                    TrimObject o = db.FindTrimObjectByName(BaseObjectTypes.FieldDefinition, f);
                                    if (o is FieldDefinition) {
                                        var fd = (FieldDefinition)o;
                                        _log.Message($"udf {o}");

                                        for (int i1 = 0; i1 < ids.Count; i1++) {
                                            TrimSearchClause clause = new TrimSearchClause(db, BaseObjectTypes.Record, fd);
                                            clause.SetCriteriaFromString(pfx + ids[i1] + sfx);
                                            search.AddSearchClause(clause);
                                            if (i1 > 0) {
                                                search.Or();
                                            }
                                        }
                                    } else {
                                        _log.Message($"User field {f} not found");
                                    }
                                }
                                _log.Message("Search string " + search.SearchString);
                                _log.Message("Displaying search results");
                                // A zero handle gives the results window no owner window.
                                ObjectSelector.DisplayResults((Hwnd)IntPtr.Zero, search);
                                _log.Message("Displayed search results");
                            } finally {
                                _log.Message("Disconnecting");
                                db.Disconnect();
                            }
                        }
                    }
                }
            } catch (Exception exception) {
                _log.Message($"Error {exception.Message}");
                throw;
            }
        }
    }
}
