/*
 * Exercises the trim add-in by sending from pages of a running hub, and also runs TrimWeave.exe
 * under mono on its own. Send and Init build the JSON commands a page sends to trim. Init picks
 * the sender; Send gives a database id, a field pattern and the ids. LoggedFile pulls a path out
 * of a log line so a test can check that the file was removed. The expected search lines show how
 * each sender turns the pattern and ids into a query.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace ElroZo.Tests
{
    /// <summary>The trim add-in's senders and TrimWeave, through the Content Manager stand-in.</summary>
    public class TrimTests
    {
        /// <summary>
        /// ids is spliced in as-is, so callers pass quoted JSON strings such as "\"1\",\"2\""; dbid
        /// and field are put inside quotes with no escaping.
        /// </summary>
        private static string Send(string dbid, string field, string ids) =>
            "{\"target\":\"trim\",\"source\":\"weave\",\"command\":\"send\",\"payload\":{\"dbid\":\"" + dbid + "\",\"field\":\"" + field + "\",\"data\":[" + ids + "]}}";

        private static string Init(string sender) =>
            "{\"target\":\"trim\",\"source\":\"weave\",\"command\":\"init\",\"payload\":{\"sender\":\"" + sender + "\"}}";

        /// <summary>The file named in the first log line that starts with the text.</summary>
        private static string LoggedFile(RunningProgram program, string text)
        {
            // Takes the run of non-space characters after the text and one space; for example,
            // "Deleting Trim reference file /tmp/a.ref" gives "/tmp/a.ref".
            Assert.True(program.WaitFor(text), program.Output);
            return Regex.Match(program.Output, Regex.Escape(text) + " (\\S+)").Groups[1].Value;
        }

        [Fact]
        public void TrimAddin_SendsThroughLinkExeAndDirect()
        {
            using (var machine = new Machine())
            {
                machine.Service();
                var hub = machine.Hub();
                var page = machine.Page("http://weave.test/map");

                // link (the default): a reference file is made, opened and deleted.
                page.Send(Send("45", "#|REC-|/A", "\"1\",\"2\",\"3\""));
                // With the link sender, "#|REC-|/A" and ids 1, 2, 3 must become BaseNumber terms
                // REC-1/A, REC-2/A and REC-3/A, each id placed between the prefix and the suffix.
                Assert.True(hub.WaitFor("Content Manager search: BaseNumber:REC-1/A BaseNumber:REC-2/A or BaseNumber:REC-3/A or"), hub.Output);
                // The logged reference file must no longer exist.
                Assert.False(File.Exists(LoggedFile(hub, "Deleting Trim reference file")));

                // exe: TrimWeave.exe reads the parameter file, deletes it and shows the search.
                page.Send(Init("exe"));
                // A named field stays as written: "Ref|A-|-B" with ids 7 and 8 must give Ref:A-7-B
                // and Ref:A-8-B.
                page.Send(Send("45", "Ref|A-|-B", "\"7\",\"8\""));
                Assert.True(hub.WaitFor("Content Manager search: Ref:A-7-B Ref:A-8-B or"), hub.Output);
                Assert.True(hub.WaitFor("Disconnecting"), hub.Output);
                Assert.False(File.Exists(LoggedFile(hub, "TrimWeave: Removing parameter file")));

                // direct; an unknown sender keeps the current one.
                page.Send(Init("direct"));
                // After "direct", this unknown sender must leave direct in use, as the next
                // search's format shows.
                page.Send(Init("carrier-pigeon"));
                page.Send(Send("45", "#|X", "\"9\""));
                // With direct, "#|X" and id 9 must give RecordNumber:X9, which has no suffix part.
                Assert.True(hub.WaitFor("Content Manager search: RecordNumber:X9"), hub.Output);
            }
        }

        [Fact]
        public void TrimAddin_InvalidDatabase_LogsErrorAndDisplaysNothing()
        {
            using (var machine = new Machine())
            {
                machine.Service();
                var hub = machine.Hub();
                var page = machine.Page("http://weave.test/map");
                page.Send(Init("direct"));
                // "4-5" must be rejected as a database id, so the add-in logs the error and no
                // search is made.
                page.Send(Send("4-5", "#", "\"1\""));
                Assert.True(hub.WaitFor("Addin(trim): Error HPE CM database is not valid"), hub.Output);
                Assert.Contains("Invalid database id '4-5'", hub.Output);
                Assert.DoesNotContain("Content Manager search", hub.Output);
            }
        }

        [Fact]
        public void TrimAddin_UnavailableWithoutContentManager()
        {
            using (var machine = new Machine())
            {
                // Removing this branch from the machine's registry folder means the hub cannot
                // find the install directory, so the add-in is unavailable.
                Directory.Delete(Path.Combine(machine.Registry, "LocalMachine", "software", "micro focus"), true);
                machine.Service();
                var hub = machine.Hub();
                Assert.Contains("Unable to locate Trim install directory", hub.Output);
                var page = machine.Page("http://weave.test/map");
                page.Send(Send("45", "#", "\"1\""));
                // The page's error names the add-in class as not available.
                Assert.Equal("ElroZo.Addin.Trim.Addin is not currently available", (string)page.Line("\"error\":true")["message"]);
            }
        }

        [Fact]
        public void TrimWeave_SetsOrClearsSelection_AndBringsWeaveToFront()
        {
            using (var machine = new Machine())
            {
                machine.Service();
                machine.Hub();
                var page = machine.Page("http://weave.test/map");
                // The arguments are an entity, the ids and the page's URL; the quoted ids must
                // reach the page's SetSelection payload as 12, followed by BringToFront.
                Assert.Equal(0, machine.Start("mono", Machine.Bin + "/TrimWeave.exe parcel '\"\"12\"' http://weave.test/map").WaitForExit());
                var selection = page.Line("com.renvotor.trim.SetSelection");
                Assert.Equal("parcel", (string)selection["payload"]["entity"]);
                Assert.Equal("12", (string)selection["payload"]["ids"]);
                Assert.True(page.WaitFor("com.renvotor.BringToFront"), page.Output);

                // Empty ids must produce ClearSelection for the entity instead.
                Assert.Equal(0, machine.Start("mono", Machine.Bin + "/TrimWeave.exe parcel '' http://weave.test/map").WaitForExit());
                Assert.Equal("parcel", (string)page.Line("com.renvotor.ClearSelection")["payload"]["entity"]);
            }
        }

        [Fact]
        public void TrimWeave_ParameterFileShowsSearch_WrongArgumentsExit3()
        {
            using (var machine = new Machine())
            {
                var parameters = Path.Combine(machine.Dir, "parameters.txt");
                // Lines are the database id, the field, then one id per line; through this path
                // "#" must become NumberU, and the file must be deleted.
                File.WriteAllText(parameters, "45\n#\n1\n2\n");
                var trimWeave = machine.Start("mono", Machine.Bin + "/TrimWeave.exe " + parameters);
                Assert.Equal(0, trimWeave.WaitForExit());
                Assert.Contains("Content Manager search: NumberU:1 NumberU:2 or", trimWeave.Output);
                Assert.False(File.Exists(parameters));

                // A single argument that is not a parameter file opens a window titled TrimWeave;
                // xdotool focuses it and presses Return, after which the exit code must be 3.
                trimWeave = machine.Start("mono", Machine.Bin + "/TrimWeave.exe parcel");
                Assert.Equal(0, machine.Start("xdotool", "search --sync --onlyvisible --name ^TrimWeave$ windowfocus --sync key Return").WaitForExit());
                Assert.Equal(3, trimWeave.WaitForExit());
                Assert.Contains("Incorrect number of parameters", trimWeave.Output);
            }
        }
    }
}
