/*
 * Exposes the "proclaim" add-in, which drives a COM component registered under the ProgID
 * "ProAppLink.Linkages" entirely through late-bound reflection calls. An "init" message stores
 * connection settings in instance fields. Later "linkages" and "link" messages each create a fresh
 * Linkages object, open it with those settings plus the payload entity, and dispose it in a
 * finally block. "linkages" returns every linkage as a dictionary of its properties. "link" finds
 * one linkage by LinkID, writes the given ids into new filters and runs the link.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ElroZo.Api;

namespace ElroZo.Addin.Proclaim
{
    public class Addin : BaseAddin
    {
        /// <summary>
        /// Availability is decided once, at construction, by trying to create and dispose the COM
        /// object.
        /// </summary>
        public Addin() : base("proclaim")
        {
            IsAvailable = HaveProclaim();
        }
        /// <summary>
        /// GetTypeFromProgID returns null when the ProgID is not registered. Any exception from
        /// creation or disposal is caught and reported as unavailable.
        /// </summary>
        private static bool HaveProclaim()
        {
            Type linkagesType = Type.GetTypeFromProgID("ProAppLink.Linkages");
            if (linkagesType == null)
            {
                return false;
            }
            try
            {
                object linkages = Activator.CreateInstance(linkagesType);
                try
                {
                    // The finally block runs Dispose before this value is returned. If Dispose
                    // throws, the catch below turns the result into false.
                    return true;
                }
                finally
                {
                    linkagesType.InvokeMember("Dispose", BindingFlags.InvokeMethod, null, linkages, NoArgs);
                }
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Only "linkages" and "link" call success. "init" only stores settings and replies
        /// nothing. A null command is ignored without logging.
        /// </summary>
        protected override void Process(ClientMessage message, HandleSuccess success, HandleFailure failure)
        {
            switch (message.Command)
            {
                case "init":
                    DoInit(message.Payload);
                    break;
                case "linkages":
                    DoLinkages(message.Payload, success);
                    break;
                case "link":
                    DoLink(message.Payload, success);
                    break;
                default:
                    if (message.Command != null)
                    {
                        Log.Message("Unknown command " + message.Command);
                    }
                    break;
            }
        }
        /// <summary>
        /// Must arrive before "linkages" or "link", because those pass these fields to
        /// OpenLinkages. Without it they pass nulls. A later "init" overwrites the earlier values.
        /// </summary>
        private void DoInit(dynamic payload)
        {
            _sourceAppId = payload.SourceAppId;
            _destinationAppId = payload.DestinationAppId;
            _username = payload.Username;
            _password = payload.Password;
            _database = payload.Database;
            _server = payload.Server;
            _dataSourceName = payload.DataSourceName;
        }
        /// <summary>
        /// Builds the reply only after the COM object is disposed. Any exception from opening or
        /// reading propagates after Dispose has run, and success is then not called.
        /// </summary>
        private void DoLinkages(dynamic payload, HandleSuccess success)
        {
            object entity = payload.entity;
            List<dynamic> linkages = new List<dynamic>();
            Log.Message("Retrieving ProAppLink.Linkages type");
            Type linkagesType = Type.GetTypeFromProgID("ProAppLink.Linkages");
            Log.Message("Creating ProAppLink.Linkages instance");
            object linkagesObject = Activator.CreateInstance(linkagesType);
            try
            {
                Log.Message("Opening ProAppLink.Linkages");
                linkagesType.InvokeMember("OpenLinkages", BindingFlags.InvokeMethod, null, linkagesObject, new object[]{
                    _dataSourceName,
                    _server,
                    _database,
                    _username,
                    _password,
                    _sourceAppId,
                    _destinationAppId,
                    entity
                });
                Log.Message("Counting ProAppLink.Linkages");
                int count = (int)linkagesType.InvokeMember("Count", BindingFlags.InvokeMethod, null, linkagesObject, NoArgs);
                // The COM collection is indexed from 1 through Count inclusive. For a count of 3,
                // items 1, 2 and 3 are read. A count of 0 yields an empty "linkages" list.
                for (int linkId = 1; linkId <= count; ++linkId)
                {
                    Log.Message($"Retrieving ProAppLink.Linkages {linkId}");
                    object linkage = linkagesType.InvokeMember("Item", BindingFlags.InvokeMethod, null, linkagesObject, new object[] { linkId });
                    linkages.Add(MakeLinkage(linkage));
                }
            }
            finally
            {
                linkagesType.InvokeMember("Dispose", BindingFlags.InvokeMethod, null, linkagesObject, NoArgs);
            }
            Log.Message($"Found {linkages.Count} linkages");
            ClientResponse response = new ClientResponse();
            response.Add("linkages", linkages);
            success(response);
        }
        /// <summary>
        /// Copies 13 properties into a dictionary whose keys match the COM property names, so the
        /// client sees the same field names. A null string property is stored as null, while a
        /// value of another type makes its cast throw.
        /// </summary>
        private static object MakeLinkage(object linkage)
        {
            Type type = linkage.GetType();
            Dictionary<string, dynamic> dynlinkage = new Dictionary<string, dynamic>();
            int linkID = (int)type.InvokeMember("LinkID", BindingFlags.GetProperty, null, linkage, NoArgs);
            dynlinkage.Add("LinkID", linkID);
            string linkName = (string)type.InvokeMember("LinkName", BindingFlags.GetProperty, null, linkage, NoArgs);
            dynlinkage.Add("LinkName", linkName);
            string linkDesc = (string)type.InvokeMember("LinkDescription", BindingFlags.GetProperty, null, linkage, NoArgs);
            dynlinkage.Add("LinkDescription", linkDesc);
            string sourceId = (string)type.InvokeMember("SourceID", BindingFlags.GetProperty, null, linkage, NoArgs);
            dynlinkage.Add("SourceID", sourceId);
            string sourceDesc = (string)type.InvokeMember("SourceDesc", BindingFlags.GetProperty, null, linkage, NoArgs);
            dynlinkage.Add("SourceDesc", sourceDesc);
            string sourceEntity = (string)type.InvokeMember("SourceEntity", BindingFlags.GetProperty, null, linkage, NoArgs);
            dynlinkage.Add("SourceEntity", sourceEntity);
            string sourceEntityDesc = (string)type.InvokeMember("SourceEntityDesc", BindingFlags.GetProperty, null, linkage, NoArgs);
            dynlinkage.Add("SourceEntityDesc", sourceEntityDesc);
            string destinationId = (string)type.InvokeMember("DestinationID", BindingFlags.GetProperty, null, linkage, NoArgs);
            dynlinkage.Add("DestinationID", destinationId);
            string destinationAutomationClass = (string)type.InvokeMember("DestinationAutomationClass", BindingFlags.GetProperty, null, linkage, NoArgs);
            dynlinkage.Add("DestinationAutomationClass", destinationAutomationClass);
            string destinationAutomationComponent = (string)type.InvokeMember("DestinationAutomationComponent", BindingFlags.GetProperty, null, linkage, NoArgs);
            dynlinkage.Add("DestinationAutomationComponent", destinationAutomationComponent);
            string destinationDesc = (string)type.InvokeMember("DestinationDesc", BindingFlags.GetProperty, null, linkage, NoArgs);
            dynlinkage.Add("DestinationDesc", destinationDesc);
            string destinationEntity = (string)type.InvokeMember("DestinationEntity", BindingFlags.GetProperty, null, linkage, NoArgs);
            dynlinkage.Add("DestinationEntity", destinationEntity);
            string destinationEntityDesc = (string)type.InvokeMember("DestinationEntityDesc", BindingFlags.GetProperty, null, linkage, NoArgs);
            dynlinkage.Add("DestinationEntityDesc", destinationEntityDesc);
            return dynlinkage;
        }
        /// <summary>
        /// Performs a linear search for the requested link, and the first linkage whose LinkID
        /// matches wins. Returning from inside the try, or throwing when nothing matches, still
        /// disposes the Linkages object through the finally block.
        /// </summary>
        private void DoLink(dynamic payload, HandleSuccess success)
        {
            Log.Message("Retrieving ProAppLink.Linkages type");
            Type linkagesType = Type.GetTypeFromProgID("ProAppLink.Linkages");
            Log.Message("Creating ProAppLink.Linkages instance");
            object linkages = Activator.CreateInstance(linkagesType);
            try
            {
                Log.Message("Opening ProAppLink.Linkages");
                linkagesType.InvokeMember("OpenLinkages", BindingFlags.InvokeMethod, null, linkages, new object[]{
                    _dataSourceName,
                    _server,
                    _database,
                    _username,
                    _password,
                    _sourceAppId,
                    _destinationAppId,
                    payload.entity
                });
                // The payload value is converted to int before comparison. For example, linkID 7
                // with three linkages checks items 1 to 3 and throws "Could not find linkage" if
                // none has LinkID 7.
                int linkId = (int)payload.linkID;
                Log.Message($"Looking for link {linkId}");
                int count = (int)linkagesType.InvokeMember("Count", BindingFlags.InvokeMethod, null, linkages, NoArgs);
                for (int linkageId = 1; linkageId <= count; ++linkageId)
                {
                    Log.Message($"Checking ProAppLink.Linkage {linkageId}");
                    object linkage = linkagesType.InvokeMember("Item", BindingFlags.InvokeMethod, null, linkages, new object[] { linkageId });
                    if ((int)linkagesType.InvokeMember("LinkID", BindingFlags.GetProperty, null, linkage, NoArgs) == linkId)
                    {
                        Log.Message("Found linkage " + linkageId);
                        // Whatever PerformLinkage returns is handed straight to success.
                        var response = PerformLinkage(linkage, payload.ids);
                        success(response);
                        return;
                    }
                }
                throw new Exception("Could not find linkage");
            }
            finally
            {
                linkagesType.InvokeMember("Dispose", BindingFlags.InvokeMethod, null, linkages, NoArgs);
            }
        }
        /// <summary>
        /// Requires exactly one criterion on the linkage, and zero or several raise an exception
        /// before any filter is touched. The criterion itself is only counted, never read. The
        /// filters are then filled and Link is invoked, and the method returns null after a
        /// successful link.
        /// </summary>
        private ClientMessage PerformLinkage(object linkage, dynamic ids)
        {
            Type linkageType = linkage.GetType();
            object criteria = linkageType.InvokeMember("Criteria", BindingFlags.GetProperty, null, linkage, NoArgs);
            int criteriaCount = (int)criteria.GetType().InvokeMember("Count", BindingFlags.InvokeMethod, null, criteria, NoArgs);
            switch (criteriaCount)
            {
                case 0:
                    throw new Exception("Not enough criteria");
                case 1:
                    Log.Message("Found criteria");
                    Log.Message("Getting filters");
                    object filters = linkageType.InvokeMember("Filters", BindingFlags.GetProperty, null, linkage, NoArgs);
                    Log.Message("Adding values");
                    AddValues(filters, ids);
                    Log.Message("Performing Link");
                    linkageType.InvokeMember("Link", BindingFlags.InvokeMethod, null, linkage, NoArgs);
                    Log.Message("Link Complete");
                    return null;
                default:
                    throw new Exception("Too many criteria");
            }
        }
        /// <summary>
        /// The ids are read through dynamic Count and an integer indexer, so any payload collection
        /// offering both works. Each id gets its own new filter. For example, ids [" 42 ", 43]
        /// create two filters with values "42" and "43".
        /// </summary>
        private void AddValues(object filters, dynamic ids)
        {
            dynamic count = ids.Count;
            for (int i = 0; i < count; ++i)
            {
                dynamic id = ids[i];
                Log.Message("Adding value " + id);
                AddValue(filters, id);
            }
        }
        /// <summary>
        /// Each call creates a new filter on the collection and expects it to expose exactly one
        /// value slot. The values before and after the write are logged, so the log shows what the
        /// component held and what it accepted.
        /// </summary>
        private void AddValue(object filters, object id)
        {
            Type filtersType = filters.GetType();
            Log.Message("FiltersType " + filtersType);
            object filter = filtersType.InvokeMember("CreateFilter", BindingFlags.InvokeMethod, null, filters, NoArgs);
            Log.Message("Filter " + filter);
            Type filterType = filter.GetType();
            Log.Message("FilterType " + filterType);
            object values = filterType.InvokeMember("Values", BindingFlags.GetProperty, null, filter, NoArgs);
            Log.Message("values " + values);
            Type valuesType = values.GetType();
            Log.Message("ValuesType " + valuesType);
            int count = (int)valuesType.InvokeMember("Count", BindingFlags.InvokeMethod, null, values, NoArgs);
            Log.Message("count " + count);
            switch (count)
            {
                case 0:
                    throw new Exception("Not enough filter values");
                case 1:
                    // Index 1 is the first and only value, because the COM collections here are
                    // 1-based.
                    object item = valuesType.InvokeMember("Item", BindingFlags.InvokeMethod, null, values, new object[] { 1 });
                    Log.Message("item " + item);
                    Type itemType = item.GetType();
                    object before = itemType.InvokeMember("Value", BindingFlags.GetProperty, null, item, NoArgs);
                    Log.Message("before " + before);
                    // Numeric or string ids are both converted to text and trimmed before being
                    // assigned.
                    itemType.InvokeMember("Value", BindingFlags.SetProperty, null, item, new object[] { id.ToString().Trim() });
                    object after = itemType.InvokeMember("Value", BindingFlags.GetProperty, null, item, NoArgs);
                    Log.Message("after " + after);
                    break;
                default:
                    throw new Exception("Too many filter values");
            }
        }
        /// <summary>
        /// One shared empty argument array is reused for every parameterless COM call. This avoids
        /// allocating a new array for each call.
        /// </summary>
        private static readonly object[] NoArgs = new object[0];
        /// <summary>
        /// These seven settings are set by DoInit and passed to OpenLinkages in the order the
        /// fields are declared, followed by the entity.
        /// </summary>
        private string _sourceAppId;
        private string _destinationAppId;
        private string _username;
        private string _password;
        private string _database;
        private string _server;
        private string _dataSourceName;
    }
}
