/*
 * Drives WebDavClient directly against a Harness, connecting with only the server URL from
 * Harness.Url(). One test checks that each operation on an absent path reports an unsuccessful
 * result instead of succeeding. The other checks that uploads and connection tests sent one after
 * another all succeed within a time bound.
 */
using System.Diagnostics;
using System.IO;
using PriraTor.Connectors.WebDav.Library;
using Xunit;

namespace PriraTor.Connectors.WebDav.Tests
{
    public class WebDavClientTests
    {
        [Fact]
        public void AMissingPath_GivesAnErrorResult()
        {
            using (var harness = new Harness())
            {
                var client = new WebDavClient(new ConnectionParams { Server = harness.Url() });

                Assert.False(client.GetPath(harness.Url("missing/")).Success);
                Assert.False(client.GetPathContents(harness.Url("missing/")).Success);
                Assert.False(client.DownloadFile(harness.Url("missing.txt"), Path.Combine(harness.Folder, "copy.txt")).Success);
                // Creating a collection under a parent that does not exist also fails.
                Assert.False(client.CreateCollection(harness.Url("missing/"), "new").Success);
            }
        }

        [Fact]
        public void RequestsInARow_EachAnswerAtOnce()
        {
            using (var harness = new Harness())
            {
                var client = new WebDavClient(new ConnectionParams { Server = harness.Url() });
                var document = harness.Write("a.txt", "a");
                var stopwatch = Stopwatch.StartNew();

                // x/y/z does not exist before the first upload, yet all three uploads must
                // succeed.
                Assert.True(client.UploadFile(document, harness.Url("x/y/z"), "b.txt", null).Success);
                Assert.True(client.UploadFile(document, harness.Url("x/y/z"), "c.txt", null).Success);
                Assert.True(client.UploadFile(document, harness.Url("x/y/z"), "d.txt", null).Success);
                for (var i = 0; i < 3; i++)
                {
                    Assert.True(client.TestConnection().Success);
                }

                // Six requests in a row must finish within 10000 ms in total.
                Assert.InRange(stopwatch.ElapsedMilliseconds, 0, 10000);
            }
        }
    }
}
