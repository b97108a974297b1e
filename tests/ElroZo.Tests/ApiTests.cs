/*
 * Checks ElroZo.Api's length-prefixed string framing against raw bytes, including short and empty
 * input. Also checks the JSON that WeaveRequest builds for each Weave command, with and without a
 * Url.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ElroZo.Api;
using Newtonsoft.Json;
using Xunit;

namespace ElroZo.Tests
{
    /// <summary>The framing that every pipe message rests on, and the messages sent to Weave.</summary>
    public class ApiTests
    {
        [Fact]
        public void StreamString_FramesWithBigEndianLength()
        {
            var stream = new MemoryStream();
            // Each é takes two bytes, so the body is 300 bytes; 300 is 1×256 + 44, which gives the
            // big-endian header 1, 44 and 302 bytes in all.
            new StreamString(stream).WriteString(new string('é', 150));
            var bytes = stream.ToArray();
            Assert.Equal(new byte[] { 1, 44 }, bytes.Take(2));
            Assert.Equal(302, bytes.Length);

            // Rewinding is needed because writing left the position at the end, where a read would
            // find no header and give null.
            stream.Position = 0;
            Assert.Equal(new string('é', 150), new StreamString(stream).ReadString());
        }

        [Fact]
        public void StreamString_ReadsEmptyStringAndEarlyEnds()
        {
            Assert.Equal("", new StreamString(new MemoryStream(new byte[] { 0, 0 })).ReadString());
            // A header cut to one byte, or missing altogether, gives null, while a zero length
            // gives an empty string.
            Assert.Null(new StreamString(new MemoryStream(new byte[] { 0 })).ReadString());
            Assert.Null(new StreamString(new MemoryStream()).ReadString());
            // The rest of a body that ends early is read as zero bytes.
            Assert.Equal("ab\0\0", new StreamString(new MemoryStream(new byte[] { 0, 4, 97, 98 })).ReadString());
        }

        [Fact]
        public void WeaveRequest_BuildsMessagesForWeave()
        {
            var request = new WeaveRequest("trim");
            // Before Url is set the serialized message has no url member; it appears once Url is
            // set, as the ClearSelection check shows.
            var selection = JsonConvert.SerializeObject(request.SetSelection("parcel", new[] { "1", "2" }));
            Assert.Equal("{\"target\":\"weave\",\"source\":\"trim\",\"content\":{\"command\":\"com.renvotor.SetSelection\"," +
                         "\"payload\":{\"entity\":\"parcel\",\"ids\":[\"1\",\"2\"]}}}", selection);

            request.Url = "http://weave.test/map";
            var custom = request.Custom("com.renvotor.trim.SetSelection", new Dictionary<string, object> { { "entity", "e" } });
            Assert.Equal("weave", custom.Target);
            Assert.Equal("http://weave.test/map", custom.Url);
            Assert.Equal("com.renvotor.trim.SetSelection", custom.Content.Command);
            Assert.Equal("{\"target\":\"weave\",\"source\":\"trim\",\"content\":{\"command\":\"com.renvotor.ClearSelection\"," +
                         "\"payload\":{\"entity\":\"e\"}},\"url\":\"http://weave.test/map\"}",
                JsonConvert.SerializeObject(request.ClearSelection("e")));
            Assert.Equal(new[] { "com.renvotor.BeginUpdate", "com.renvotor.EndUpdate", "com.renvotor.BringToFront" },
                new[] { request.BeginUpdate(), request.EndUpdate(), request.BringToFront() }.Select(m => m.Content.Command));
        }
    }
}
