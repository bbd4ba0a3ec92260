/*
 * Tests the WebDAV connector's four actions end to end against the local server that Harness
 * starts over a temporary folder. xUnit builds a fresh instance for each test, so every test gets
 * its own server seeded with docs/a.txt, its own local temporary folder and an empty _references
 * collection, and Dispose removes both folders. When an action shows its browse or question form,
 * the test runs it through Harness.WithForm, which answers the form from a timer while the action
 * waits; Harness.Pick walks the form's tree by display names and presses OK. Results are checked
 * in the served folder, in _references and in the properties stored by PROPPATCH.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Host;
using PriraTor.Connectors.WebDav.Client;
using Xunit;

namespace PriraTor.Connectors.WebDav.Tests
{
    public class ClientTests : IDisposable
    {
        private readonly Harness _harness = new Harness();
        private readonly Connector _connector = new Connector();
        private readonly ConnectorActions _actions = new ConnectorActions();
        /// <summary>
        /// Collects the references the actions add for the documents they store or fetch; the tests
        /// expect exactly one after a single import or upload.
        /// </summary>
        private readonly DocumentReferenceCollection _references = new DocumentReferenceCollection();
        private readonly SettingCollection _connection;
        /// <summary>
        /// Local side of every transfer: documents to send are written here and imports download
        /// into it, and the random name keeps runs apart.
        /// </summary>
        private readonly string _local_folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ClientTests()
        {
            // Registration fills _actions, which every test then asks for its action instance
            // through Create.
            _connector.RegisterActions(_harness.Context, _actions);
            _connection = Connection(_harness);
            Directory.CreateDirectory(_local_folder);
            _harness.Write("docs/a.txt", "server copy");
        }

        public void Dispose()
        {
            _harness.Dispose();
            Directory.Delete(_local_folder, true);
        }

        /// <summary>
        /// Credentials are empty by default; a harness server built without a user never checks the
        /// Authorization header, so these connections pass.
        /// </summary>
        private SettingCollection Connection(Harness harness, string user = "", string password = "")
        {
            return harness.Connection(x => _connector.SettingDefinitions(harness.Context, x), user, password);
        }

        private string LocalDocument(string name, string content)
        {
            var path = Path.Combine(_local_folder, name);
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// Fills the upload action's built-in fields first, which must succeed, then sets each
        /// extra field by name, value and type, and uploads scan.txt holding "scanned". The stored
        /// name follows the Name field when one is given: with Name "Invoice" the file lands as
        /// Invoice.txt, and without it as scan.txt.
        /// </summary>
        private ActionResult Upload(Harness harness, SettingCollection connection, params (string name, string value, string type)[] fields)
        {
            var action = _actions.Create<IUploadDocument>();
            var settings = Harness.ActionSettings(x => action.SettingDefinitions(harness.Context, x));
            var field_set = new FieldSet();
            Assert.Equal(ActionResult.Success, action.GetBuiltinUploadFields(harness.Context, connection, settings, field_set));
            foreach (var field in fields)
            {
                field_set.SetValue(field.name, field.value, field.type);
            }
            return action.UploadDocument(harness.Context, connection, settings, field_set, LocalDocument("scan.txt", "scanned"), null, _references, null);
        }

        [Fact]
        public void Connector_RegistersFourActions_AndLogsOnAsDomainUser()
        {
            // Assert.Equal on two sequences compares them element by element, so the registered
            // types must come out of Types.Keys in exactly this order.
            Assert.Equal(new[] { typeof(IJobImportDocument), typeof(IJobOutputDocument), typeof(IKfiBrowse), typeof(IUploadDocument) }, _actions.Types.Keys);

            // This server compares the decoded Basic credentials with the exact string
            // CORP\alice:secret, so the upload succeeds only if the connector sends the user name
            // with its domain part unchanged.
            using (var secured = new Harness(@"CORP\alice", "secret"))
            {
                Assert.Equal(ActionResult.Success, Upload(secured, Connection(secured, @"CORP\alice", "secret"), ("Collection Path", "/", null)));
                Assert.Equal("scanned", secured.Read("scan.txt"));
            }
        }

        [Fact]
        public void ImportDocument_DownloadsThePickedDocument_OrCancels()
        {
            var action = _actions.Create<IJobImportDocument>();
            var settings = Harness.ActionSettings(x => action.SettingDefinitions(_harness.Context, x));
            string document_path = null;

            // Pick expands the root, then docs, selects a.txt and presses OK. The import saves the
            // file under its own name in _local_folder and records the file's full URL as the
            // reference.
            var result = Harness.WithForm(Harness.Pick("docs", "a.txt"), () => action.ImportDocument(_harness.Context, _connection, settings,
                new string[0], new string[0], _local_folder, out document_path, _references));

            Assert.Equal(ActionResult.Success, result);
            Assert.Equal("server copy", File.ReadAllText(Path.Combine(_local_folder, "a.txt")));
            Assert.Equal(_harness.Url("docs/a.txt"), _references.Single().InternalValue);

            // Removing the first download lets the final check prove that the cancelled import
            // wrote nothing.
            File.Delete(document_path);
            result = Harness.WithForm(form =>
            {
                var tree_view = form.Controls.OfType<TreeView>().Single();
                // With a folder selected, OK must stay disabled. A failing assertion here is
                // caught by WithForm, which closes the form and fails the test after the action
                // returns.
                tree_view.SelectedNode = tree_view.Nodes[0].Nodes.Cast<TreeNode>().Single(x => x.Text == "docs");
                Assert.False(((Button)form.AcceptButton).Enabled);
                Harness.Press(form.CancelButton);
            }, () => action.ImportDocument(_harness.Context, _connection, settings, new string[0], new string[0], _local_folder, out document_path, _references));

            Assert.Equal(ActionResult.Cancel, result);
            Assert.Empty(Directory.GetFiles(_local_folder));
        }

        [Fact]
        public void OutputDocument_UploadsIntoTheDefaultPathFolder_OrOverwritesThePreviousDocument()
        {
            var action = _actions.Create<IJobOutputDocument>();
            var settings = Harness.ActionSettings(x => action.SettingDefinitions(_harness.Context, x));
            var document = LocalDocument("a.txt", "output copy");

            // The output action's DefaultPath keeps the picked folder as a server-relative path
            // with both slashes, "/docs/", whereas the browse action in the test below keeps a
            // full URL.
            Assert.True(Harness.WithForm(Harness.Pick("docs"), () => settings.Browse("DefaultPath", _harness.Context, _connection)));
            Assert.Equal("/docs/", settings["DefaultPath"].Value);

            var result = Harness.WithForm(form =>
            {
                // The output form opens at DefaultPath, so its first root node is docs itself.
                // Pick with no names selects that root and presses OK, storing a.txt as
                // docs/a.txt.
                Assert.Equal("docs", form.Controls.OfType<TreeView>().Single().Nodes[0].Text);
                Harness.Pick()(form);
            }, () => action.OutputDocument(_harness.Context, _connection, settings, document, _references, null));

            Assert.Equal(ActionResult.Success, result);
            Assert.Equal("output copy", _harness.Read("docs/a.txt"));

            _harness.Write("docs/old.txt", "old");
            // A previous DocumentId reference pointing at docs/old.txt makes the action ask first.
            // Pressing the button whose text contains Yes writes the new content over old.txt
            // rather than into a new file.
            _harness.Context.PreviousDocumentReferences.Add("DOCID", "Document ID", null, null, _harness.Url("docs/old.txt"), DocumentReferenceTypes.DocumentId);
            result = Harness.WithForm(form => Harness.Press(form.Controls.OfType<Button>().Single(x => x.Text.Contains("Yes"))),
                () => action.OutputDocument(_harness.Context, _connection, settings, document, _references, null));

            Assert.Equal(ActionResult.Success, result);
            Assert.Equal("output copy", _harness.Read("docs/old.txt"));
        }

        [Fact]
        public void BrowseDialog_PutsThePickedFullPathInTheFirstDisplaySlot()
        {
            var action = _actions.Create<IKfiBrowse>();
            var settings = Harness.ActionSettings(x => action.SettingDefinitions(_harness.Context, x));
            // One empty slot that the browse result is expected to fill.
            var display_values = new List<string> { "" };

            Assert.True(Harness.WithForm(Harness.Pick("docs"), () => settings.Browse("DefaultPath", _harness.Context, _connection)));
            Assert.Equal(_harness.Url("docs/"), settings["DefaultPath"].Value);

            // The browse form starts at the DefaultPath folder, so a.txt sits directly under its
            // root node.
            var result = Harness.WithForm(Harness.Pick("a.txt"),
                () => action.ShowBrowseDialog(_harness.Context, _connection, settings, display_values, new List<string>()));

            Assert.Equal(ActionResult.Success, result);
            Assert.Equal(_harness.Url("docs/a.txt"), display_values[0]);
        }

        [Fact]
        public void UploadDocument_CreatesTheCollectionPath_AndSendsTheFieldsAsProperties()
        {
            // Built-in fields named DAV:… travel as DAV properties, and the typed fields travel as
            // properties without a namespace, as the expected <Project> text shows. Worked
            // through: ishidden "Yes" and Boolean "True" become 1, DateTime "3 March 2020 14:05"
            // becomes 2020-03-03 14:05:00, and "not a date" is left out. The path /x/y/z does not
            // exist yet. The server answers MKCOL with 409 while a parent is missing, so the file
            // appears only if the connector creates x, x/y and x/y/z in turn.
            var result = Upload(_harness, _connection, ("Collection Path", "/x/y/z", null), ("Name", "Invoice", null),
                ("DAV:author", "Ann", null), ("DAV:description", "Paid in full", null), ("DAV:displayname", "Invoice 7", null), ("DAV:ishidden", "Yes", null),
                ("Project", "Apollo", "String"), ("Paid", "True", "Boolean"), ("Due", "3 March 2020 14:05", "DateTime"), ("Sent", "not a date", "DateTime"));

            Assert.Equal(ActionResult.Success, result);
            Assert.Equal("scanned", _harness.Read("x/y/z/Invoice.txt"));
            Assert.Equal(_harness.Url("x/y/z/Invoice.txt"), _references.Single().InternalValue);
            // Properties fetches the server's Depth 0 PROPFIND answer as text, whose DAV elements
            // carry the D prefix the server writes, so the checks are plain substring matches.
            var properties = _harness.Properties("x/y/z/Invoice.txt");
            foreach (var property in new[] { "<D:author>Ann</D:author>", "<D:description>Paid in full</D:description>", "<D:displayname>Invoice 7</D:displayname>",
                "<D:ishidden>1</D:ishidden>", "<Project>Apollo</Project>", "<Paid>1</Paid>", "<Due>2020-03-03 14:05:00</Due>" })
            {
                Assert.Contains(property, properties);
            }
            // Sent must not appear anywhere in the answer, so an unparsable DateTime is dropped
            // rather than stored as text.
            Assert.DoesNotContain("Sent", properties);
        }

        [Fact]
        public void UploadDocument_ReportsARefusedProperty_AfterStoringTheFile()
        {
            // The field name holds a space, which no XML element name allows. The test expects the
            // file to be stored under docs/scan.txt and the action still to fail with a user
            // error.
            var result = Upload(_harness, _connection, ("Collection Path", "/docs", null), ("Due date", "soon", "String"));

            Assert.Equal(ActionResult.Failure, result);
            Assert.Equal("scanned", _harness.Read("docs/scan.txt"));
            Assert.Contains(_harness.Context.UserErrors, x => x.StartsWith("Unable to save document"));
        }

        [Fact]
        public void CollectionPathBrowse_StoresTheRelativePath()
        {
            var action = _actions.Create<IUploadDocument>();
            var settings = Harness.ActionSettings(x => action.SettingDefinitions(_harness.Context, x));
            var field_set = new FieldSet();
            action.GetBuiltinUploadFields(_harness.Context, _connection, settings, field_set);
            string field_value = null;

            var result = Harness.WithForm(Harness.Pick("docs"),
                () => action.BrowseStaticFieldValue(_harness.Context, _connection, settings, field_set, "Collection Path", ref field_value));

            Assert.Equal(ActionResult.Success, result);
            // The upload action's Collection Path browse stores the same server-relative form as
            // DefaultPath in the output test, "/docs/", not a URL.
            Assert.Equal("/docs/", field_value);
        }
    }
}
