using System.Linq;
using System.Threading;
using ElroZoProclaim;
using Pathway;
using Xunit;

namespace ElroZo.Tests
{
    /// <summary>The COM components that Pathway and Proclaim call, and the parts' installers.</summary>
    public class ComponentTests
    {
        [Fact]
        public void Pathway_DisplayMapsLevelToLayer_AndSendsSelectionToWeave()
        {
            using (var machine = new Machine())
            using (var gis = new COMGIS0())
            {
                machine.Service();
                machine.Hub();
                var page = machine.Page("http://weave.test/pathway");
                // The delimiter argument holds two characters, and the data below mixes them:
                // "1;2,3" must come out as the three ids 1, 2 and 3.
                gis.Parameters("gis", "PropL", "PropF", "TitlL", "TitlF", "ParcL", "ParcF", "StrtL", "StrtF", ";,", ",x|http://weave.test/pathway");

                gis.Display("PARC", "1;2,3");
                Assert.True(page.WaitFor("com.renvotor.BringToFront"), page.Output);
                // Only lines whose source is pathway are kept, so the page's own connected message
                // and other output do not disturb the expected order.
                var commands = page.Output.Split('\n').Where(l => l.Contains("\"source\":\"pathway\""))
                    .Select(l => (string)Newtonsoft.Json.Linq.JObject.Parse(l)["command"]);
                Assert.Equal(new[] { "com.renvotor.BeginUpdate", "com.renvotor.SetSelection", "com.renvotor.EndUpdate", "com.renvotor.BringToFront" }, commands);
                var selection = page.Line("com.renvotor.SetSelection");
                Assert.Equal(new[] { "1", "2", "3" }, selection["payload"]["ids"].Select(i => (string)i));
                // For the PARC level the entity is the layer passed to Parameters, ParcL, not the
                // field ParcF.
                Assert.Equal("ParcL", (string)selection["payload"]["entity"]);

                foreach (var level in new[] { "PROP", "TITL", "STRT" })
                {
                    gis.Display(level, "9");
                    // The expected entity is rebuilt from the level name: PROP gives P + rop + L,
                    // that is PropL, the layer passed to Parameters.
                    Assert.True(page.WaitFor("\"entity\":\"" + level.Substring(0, 1) + level.Substring(1).ToLower() + "L\""), level + page.Output);
                }

                // An unknown level sends nothing.
                var before = page.Output.Length;
                gis.Display("PARCEL", "1");
                // An absence can only be checked by waiting, so two seconds pass before the output
                // length is compared.
                Thread.Sleep(2000);
                Assert.Equal(before, page.Output.Length);
            }
        }

        [Fact]
        public void Proclaim_LinkSendsEntityAndIds_FalseWithoutEither()
        {
            using (var machine = new Machine())
            using (var map = new MapAutomation())
            {
                machine.Service();
                machine.Hub();
                var page = machine.Page("http://weave.test/proclaim");
                // The entity comes from DestinationEntity and the ids from the VALUE elements in
                // document order.
                Assert.True(map.Link("<LINK><PROPERTY Name=\"URL\" Value=\"http://weave.test/proclaim\"/>" +
                                     "<LINKAGE DestinationEntity=\"Property\"><VALUE Value=\"10\"/><VALUE Value=\"11\"/></LINKAGE></LINK>"));
                var selection = page.Line("com.renvotor.proclaim.SetSelection");
                Assert.Equal("Property", (string)selection["payload"]["entity"]);
                Assert.Equal(new[] { "10", "11" }, selection["payload"]["ids"].Select(i => (string)i));
                Assert.True(page.WaitFor("com.renvotor.BringToFront"), page.Output);

                // Link returns false when the linkage lacks either its entity or any value.
                Assert.False(map.Link("<LINK><LINKAGE><VALUE Value=\"10\"/></LINKAGE></LINK>"));
                Assert.False(map.Link("<LINK><LINKAGE DestinationEntity=\"Property\"/></LINK>"));
            }
        }

        [Fact]
        public void Installers_RunUnderInstallutil()
        {
            using (var machine = new Machine())
            {
                foreach (var part in new[] { "ElroZo.Service.exe", "Pathway.dll", "ElroZoProclaim.dll", "ElroZo.Addin.Weave.dll",
                                             "ElroZo.Addin.Authority.dll", "ElroZo.Addin.Trim.dll" })
                {
                    // Every part must exit with 0 within 60 seconds and log both installer events.
                    var installer = machine.Start("mono", "/usr/lib/mono/4.5/installutil.exe bin/" + part);
                    Assert.Equal(0, installer.WaitForExit(60));
                    Assert.Contains("OnAfterInstall", installer.Output);
                    Assert.Contains("OnCommitted", installer.Output);
                }
            }
        }
    }
}
