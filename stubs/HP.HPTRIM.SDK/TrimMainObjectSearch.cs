// Stand-in for Content Manager's SDK (HP.HPTRIM.SDK): a search is its clauses in postfix order.
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace HP.HPTRIM.SDK
{
    public enum SearchClauseIds
    {
        RecordNumber,
        BaseNumber,
        NumberU
    }

    public class TrimSearchClause
    {
        private readonly string _name;
        private string _criteria = "";

        public TrimSearchClause(Database database, BaseObjectTypes type, SearchClauseIds clause)
        {
            _name = clause.ToString();
        }

        public TrimSearchClause(Database database, BaseObjectTypes type, FieldDefinition field)
        {
            _name = field.Name;
        }

        public void SetCriteriaFromString(string criteria)
        {
            _criteria = criteria;
        }

        public override string ToString() => _name + ":" + _criteria;
    }

    public class TrimMainObjectSearch
    {
        private readonly List<string> _terms = new List<string>();

        public TrimMainObjectSearch(Database database, BaseObjectTypes type)
        {
        }

        public string SearchString => string.Join(" ", _terms);

        public void AddSearchClause(TrimSearchClause clause)
        {
            _terms.Add(clause.ToString());
        }

        public void Or()
        {
            _terms.Add("or");
        }

        /// <summary>
        /// Writes the search to a reference file, path plus ".tr5". Opening a reference shows the
        /// search in Content Manager; here the file is a script that prints it.
        /// </summary>
        public string MakeReference(string path)
        {
            var reference = path + ".tr5";
            File.WriteAllText(reference, "#!/bin/sh\necho 'Content Manager search: " + SearchString.Replace("'", "'\\''") + "'\n");
            using (var chmod = Process.Start(new ProcessStartInfo("chmod", "+x \"" + reference + "\"") { UseShellExecute = false }))
            {
                chmod.WaitForExit();
            }
            return reference;
        }
    }
}
