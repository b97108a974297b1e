// Stand-in for Content Manager's SDK (HP.HPTRIM.SDK): a database is only an id here.
using System;
using System.Text.RegularExpressions;

namespace HP.HPTRIM.SDK
{
    public enum BaseObjectTypes
    {
        Record,
        FieldDefinition
    }

    public class TrimObject
    {
        public TrimObject(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public override string ToString() => Name;
    }

    public class FieldDefinition : TrimObject
    {
        public FieldDefinition(string name) : base(name)
        {
        }
    }

    public class Database : IDisposable
    {
        public string Id { get; set; }

        /// <summary>A database id is two letters or digits.</summary>
        public bool IsValid => Id != null && Regex.IsMatch(Id, "^[A-Za-z0-9]{2}$");

        public string ErrorMessage => IsValid ? "" : $"Invalid database id '{Id}': two letters or digits are required";

        public bool IsConnected { get; private set; }

        public void Connect()
        {
            // No server is contacted: any valid id counts as connected, whereas the SDK's Connect
            // reaches a Content Manager workgroup server.
            IsConnected = IsValid;
        }

        public void Disconnect()
        {
            IsConnected = false;
        }

        public TrimObject FindTrimObjectByName(BaseObjectTypes type, string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            return type == BaseObjectTypes.FieldDefinition ? new FieldDefinition(name) : new TrimObject(name);
        }

        public void Dispose()
        {
            Disconnect();
        }
    }
}
