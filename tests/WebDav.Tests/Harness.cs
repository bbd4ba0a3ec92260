/*
 * Gives each test a temporary folder served by WebDavServer on a free loopback port, the host
 * Context the connectors work in, and settings collections built from the connector's own
 * definitions. Tests read and write the served folder directly and fetch stored properties with a
 * raw PROPFIND. WithForm and Pick drive the WinForms dialogs an action shows modally. Because
 * WithForm looks through every open form of the application, two tests running at once could
 * answer each other's forms, so test parallelization is turned off for the assembly.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using PriraTor.Connectors.Sdk.Host;
using PriraTor.Connectors.WebDav.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PriraTor.Connectors.WebDav.Tests
{
    /// <summary>
    /// A WebDAV server over a new temporary folder, and the host's side of both connectors.
    /// </summary>
    public class Harness : IDisposable
    {
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        public WebDavServer Server { get; }
        public Context Context { get; } = new Context();

        public Harness(string user = null, string password = null)
        {
            Directory.CreateDirectory(Folder);
            // Port 0 lets the system pick a free port, and the listener is stopped right away so
            // the server can take that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Server = new WebDavServer(Folder, port, user, password);
            Server.Start();
        }

        public void Dispose()
        {
            Server.Dispose();
            Directory.Delete(Folder, true);
        }

        public string Url(string relative_path = "") => Server.Url + relative_path;

        public string Write(string relative_path, string content)
        {
            var path = Path.Combine(Folder, relative_path);
            // Parent folders are created first, so Write("docs/old.txt", …) works even before docs
            // exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        public string Read(string relative_path) => File.ReadAllText(Path.Combine(Folder, relative_path));

        /// <summary>
        /// The connection settings as the connector defines them, valued for this server.
        /// </summary>
        public SettingCollection Connection(Func<SettingCollection, bool> define, string user = "", string password = "")
        {
            var settings = new SettingCollection();
            define(settings);
            // Server, Username and Password must be among the settings that the define delegate
            // has just created.
            settings["Server"].Value = Server.Url;
            settings["Username"].Value = user;
            settings["Password"].Value = password;
            return settings;
        }

        public static SettingCollection ActionSettings(Func<SettingCollection, bool> define)
        {
            var settings = new SettingCollection();
            define(settings);
            return settings;
        }

        /// <summary>
        /// The server's PROPFIND answer for one resource, as text.
        /// </summary>
        public string Properties(string relative_path)
        {
            var request = WebRequest.Create(Url(relative_path));
            request.Method = "PROPFIND";
            // Depth 0 limits the answer to the resource itself. No credentials are sent, so this
            // works only against a harness built without a user.
            request.Headers["Depth"] = "0";
            using (var reader = new StreamReader(request.GetResponse().GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Runs the action while answering the first form it shows; any later form is closed.
        /// </summary>
        public static T WithForm<T>(Action<Form> answer, Func<T> action)
        {
            Exception failure = null;
            Form answered = null;
            // Timer here is the Windows Forms timer, whose Tick runs on this thread's message
            // loop. It therefore fires while the action sits in a modal form's loop, which is what
            // lets the answer run during action().
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (sender, e) =>
                {
                    // Takes the first visible form other than the one already answered. Once one
                    // form has been answered, every further form found is closed instead.
                    var form = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Visible && x != answered);
                    if (form == null || answered != null)
                    {
                        form?.Close();
                        return;
                    }
                    answered = form;
                    try
                    {
                        answer(form);
                    }
                    catch (Exception ex)
                    {
                        // The failure is kept and the form closed so the action can return;
                        // Assert.Null below then turns it into a test failure.
                        failure = ex;
                        form.Close();
                    }
                };
                timer.Start();
                var result = action();
                Assert.Null(failure);
                // Fails if the action returned without ever showing a form.
                Assert.NotNull(answered);
                return result;
            }
        }

        /// <summary>
        /// Opens the browse form's tree along the display names, selects the last and presses OK.
        /// </summary>
        public static Action<Form> Pick(params string[] display_names)
        {
            return form =>
            {
                var tree_view = form.Controls.OfType<TreeView>().Single();
                // The walk starts at the first root node, so Pick() with no names selects that
                // root. Single throws unless exactly one child carries each display name, which
                // WithForm records as the answer's failure.
                var node = tree_view.Nodes[0];
                foreach (var display_name in display_names)
                {
                    node.Expand();
                    node = node.Nodes.Cast<TreeNode>().Single(x => x.Text == display_name);
                }
                tree_view.SelectedNode = node;
                Press(form.AcceptButton);
            };
        }

        public static void Press(IButtonControl button)
        {
            // The cast throws for any IButtonControl that is not a Button. A disabled button
            // throws too, so WithForm records a failure instead of clicking it.
            if (!((Button)button).Enabled)
            {
                throw new InvalidOperationException("The button is disabled");
            }
            button.PerformClick();
        }
    }
}
