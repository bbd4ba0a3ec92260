/*
 * Runs the WebDAV connector end to end against a Harness, whose folder the connector reaches
 * through Harness.Url. The constructor builds everything each test needs: it registers the
 * actions, fills connection settings from the connector's own definitions and writes docs/a.txt
 * containing "hello". Dispose releases that Harness afterwards. Tests create actions through
 * _actions.Create<T>() and call them with the harness context and that connection. They then check
 * result statuses, read files and stored properties back through the harness, and inspect the
 * recorded document references.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Host;
using PriraTor.Connectors.Sdk.Service;
using PriraTor.Connectors.Sdk.Service.Actions;
using PriraTor.Connectors.WebDav.Service;
using Xunit;

namespace PriraTor.Connectors.WebDav.Tests
{
    public class ServiceTests : IDisposable
    {
        private readonly Harness _harness = new Harness();
        private readonly Connector _connector = new Connector();
        private readonly ConnectorActions _actions = new ConnectorActions();
        /// <summary>
        /// Set in the constructor after the actions are registered, using the connector's own
        /// setting definitions for the shared harness.
        /// </summary>
        private readonly SettingCollection _connection;

        public ServiceTests()
        {
            // Must run before any test calls _actions.Create or reads _actions.Types.
            _connector.RegisterActions(_harness.Context, _actions);
            _connection = _harness.Connection(x => _connector.SettingDefinitions(_harness.Context, x));
            // Five characters, which is why the download test expects a content length of 5.
            _harness.Write("docs/a.txt", "hello");
        }

        public void Dispose()
        {
            _harness.Dispose();
        }

        [Fact]
        public async Task Connector_RegistersThreeActions_AndAWrongPasswordGivesAFailedResult()
        {
            // Order matters here: Types.Keys must list browse, download and upload in exactly that
            // sequence.
            Assert.Equal(new[] { typeof(IBrowse), typeof(IDownload), typeof(IUpload) }, _actions.Types.Keys);

            // A separate harness with credentials shows the failed log-on without touching the
            // shared one, and the using block disposes it.
            using (var secured = new Harness("alice", "secret"))
            {
                var connection = secured.Connection(x => _connector.SettingDefinitions(secured.Context, x), "alice", "wrong");
                var result = await _actions.Create<IDownload>().GetContentStreamAsync(secured.Context, connection, null, new SettingCollection(),
                    secured.Url("a.txt"), CancellationToken.None);

                // Failed by the log-on, before the document is looked for.
                Assert.Equal(StatusCodes.Failed, result.Status);
                Assert.StartsWith("GetContentStreamAsync Ex", result.Message);
            }
        }

        [Fact]
        public async Task Browse_GivesANodeAndItsChildren_SelectableBySettings()
        {
            var action = _actions.Create<IBrowse>();
            // Built from the browse action's own definitions, so BrowseFolders and BrowseDocuments
            // exist with their defaults before the test changes them.
            var settings = Harness.ActionSettings(x => action.SettingDefinitions(_harness.Context, x));

            var node = await action.GetNodeAsync(_harness.Context, _connection, null, settings, _harness.Url("docs/"), CancellationToken.None);
            Assert.Equal(StatusCodes.Success, node.Status);
            // With default settings the docs/ folder is a container but cannot be selected.
            Assert.Equal(("docs", true, false), (node.Node.Name, node.Node.IsContainer, node.Node.CanSelect));

            _harness.Write("docs/sub/b.txt", "b");
            var children = await action.GetChildrenAsync(_harness.Context, _connection, null, settings, node.Node.Id, CancellationToken.None);
            // Under the defaults the folder child cannot be selected and the document can, and the
            // folder is expected first.
            Assert.Equal(new[] { ("sub", false), ("a.txt", true) }, children.Nodes.Select(x => (x.Name, x.CanSelect)));

            // Flipping both settings swaps which kind can be selected, while both children are
            // still listed.
            settings["BrowseFolders"].Value = "true";
            settings["BrowseDocuments"].Value = "false";
            children = await action.GetChildrenAsync(_harness.Context, _connection, null, settings, node.Node.Id, CancellationToken.None);
            Assert.Equal(new[] { ("sub", true), ("a.txt", false) }, children.Nodes.Select(x => (x.Name, x.CanSelect)));
        }

        [Fact]
        public async Task Download_GivesTheDocumentAsAStreamWithItsNameAndLength()
        {
            var action = _actions.Create<IDownload>();

            using (var result = await action.GetContentStreamAsync(_harness.Context, _connection, null, new SettingCollection(), _harness.Url("docs/a.txt"), CancellationToken.None))
            {
                Assert.Equal(StatusCodes.Success, result.Status);
                Assert.Equal(("a.txt", 5L), (result.FileName, result.ContentLength));
                Assert.Equal("hello", new StreamReader(result.ContentStream).ReadToEnd());
            }

            // Two open downloads of documents with the same name keep their own content.
            _harness.Write("other/a.txt", "other");
            // Both results stay open together and are read only after both calls return, so each
            // stream must still hold its own document's content.
            using (var first = await action.GetContentStreamAsync(_harness.Context, _connection, null, new SettingCollection(), _harness.Url("docs/a.txt"), CancellationToken.None))
            using (var second = await action.GetContentStreamAsync(_harness.Context, _connection, null, new SettingCollection(), _harness.Url("other/a.txt"), CancellationToken.None))
            {
                Assert.Equal(StatusCodes.Success, second.Status);
                Assert.Equal("hello", new StreamReader(first.ContentStream).ReadToEnd());
                Assert.Equal("other", new StreamReader(second.ContentStream).ReadToEnd());
            }
        }

        [Fact]
        public async Task Upload_StoresTheFileAndItsProperties_AndRecordsTheReference()
        {
            var action = _actions.Create<IUpload>();
            var field_set = new FieldSet();
            // Fills field_set with the upload action's built-in fields before the test sets values
            // on them.
            await action.GetBuiltinUploadFieldsAsync(_harness.Context, _connection, null, new SettingCollection(), field_set, CancellationToken.None);
            // /new/folder does not exist yet, and the upload is still expected to store the file
            // there.
            field_set.SetValue("Collection Path", "/new/folder");
            // The stored file takes this name plus the source's .txt extension, which gives
            // Report.txt.
            field_set.SetValue("Name", "Report");
            field_set.SetValue("DAV:author", "Ann");
            // This field has no DAV: prefix and is given the type String, so it is expected as a
            // <Pages> property with no namespace prefix.
            field_set.SetValue("Pages", "12", "String");
            var document = Path.Combine(_harness.Folder, "docs/a.txt");
            var references = new DocumentReferenceCollection();

            var result = await action.UploadDocumentAsync(_harness.Context, _connection, null, new SettingCollection(), field_set, document, null, references, CancellationToken.None);

            Assert.Equal(StatusCodes.Success, result.Status);
            Assert.Equal("hello", _harness.Read("new/folder/Report.txt"));
            Assert.Contains("<D:author>Ann</D:author>", _harness.Properties("new/folder/Report.txt"));
            Assert.Contains("<Pages>12</Pages>", _harness.Properties("new/folder/Report.txt"));
            // Exactly one reference is recorded, holding the document's URL and marked as the
            // original.
            Assert.Equal((_harness.Url("new/folder/Report.txt"), DocumentReferenceTypes.Original),
                (references.Single().InternalValue, ((DocumentReference)references.Single()).ReferenceType));

            // A name with '#' is stored whole, and a value with '&' is sent as text.
            field_set.SetValue("Name", "Report #2");
            field_set.SetValue("DAV:author", "Ann & Bob");
            result = await action.UploadDocumentAsync(_harness.Context, _connection, null, new SettingCollection(), field_set, document, null, references, CancellationToken.None);

            Assert.Equal(StatusCodes.Success, result.Status);
            Assert.Equal("hello", _harness.Read("new/folder/Report #2.txt"));
            // Properties are looked up by the escaped path, with %20 for the space and %23 for
            // '#', while Read uses the plain name.
            Assert.Contains("<D:author>Ann &amp; Bob</D:author>", _harness.Properties("new/folder/Report%20%232.txt"));
            // The same collection is reused, so the new reference is the last one, and its URL
            // keeps the unescaped name.
            Assert.Equal(_harness.Url("new/folder/Report #2.txt"), references.Last().InternalValue);
        }
    }
}
