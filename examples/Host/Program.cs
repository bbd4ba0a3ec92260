// Example host: does the host program's part, and no more. It creates both connectors, lets them
// define their settings, registers their actions and runs one of them from the command line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Host;
using PriraTor.Connectors.Sdk.Service;
using PriraTor.Connectors.Sdk.Service.Actions.Browse;
using ClientConnector = PriraTor.Connectors.WebDav.Client.Connector;
using ServiceConnector = PriraTor.Connectors.WebDav.Service.Connector;

namespace PriraTor.Connectors.WebDav.Examples
{
    /// <summary>
    /// Command-line driver for both connectors. args[0] to args[2] are the server URL, user and
    /// password, which are copied into both connection setting collections. args[3] picks the
    /// command. Every later argument goes to exactly one of two lists: plain words become
    /// positional arguments, and words with '=' become name=value pairs.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// SetFieldValues reads only these suffixes as field types. A name such as 'Due:DateTime'
        /// adds a DateTime field named Due, while 'Time:12' is kept whole as the field name.
        /// </summary>
        private static readonly string[] FIELD_TYPES = { "String", "Boolean", "DateTime" };

        /// <summary>
        /// Runs the main thread as a single-threaded apartment, which Windows Forms needs to show
        /// modal dialogs such as the one DialogHelper.ShowDialog opens.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // Exit code 2 marks a usage problem, both here and for an unknown command. Every run
            // that reaches a command returns 0, whatever result the action reports.
            if (args.Length < 4)
            {
                Console.Error.WriteLine("Usage: Host.exe <server-url> <user> <password> <command> [<argument>...] [<name>=<value>...]");
                return 2;
            }
            // Positional arguments keep their order. Most commands read arguments[0] as a path or
            // node id, and output and download also read arguments[1].
            var arguments = args.Skip(4).Where(x => !x.Contains("=")).ToList();
            // Split with a count of 2 cuts only at the first '=', so 'Query=a=b' gives the name
            // 'Query' and the value 'a=b'.
            var values = args.Skip(4).Where(x => x.Contains("=")).Select(x => x.Split(new[] { '=' }, 2)).ToList();
            // One Context is shared by every connector and action, so all user errors they log end
            // up in the one list printed at the end.
            var context = new Context();

            var client_connector = new ClientConnector();
            var client_connection = new SettingCollection();
            // The connector's settings must be defined before the values are assigned below,
            // because the SettingCollection indexer throws KeyNotFoundException for an id that was
            // never added.
            client_connector.SettingDefinitions(context, client_connection);
            var client_actions = new ConnectorActions();
            client_connector.RegisterActions(context, client_actions);

            var service_connector = new ServiceConnector();
            var service_connection = new SettingCollection();
            service_connector.SettingDefinitions(context, service_connection);
            var service_actions = new ConnectorActions();
            service_connector.RegisterActions(context, service_actions);

            foreach (var connection in new[] { client_connection, service_connection })
            {
                // Both connectors must define settings named exactly Server, Username and
                // Password, or these assignments throw.
                connection["Server"].Value = args[0];
                connection["Username"].Value = args[1];
                connection["Password"].Value = args[2];
            }

            var document_references = new DocumentReferenceCollection();
            var field_set = new FieldSet();
            // A single collection serves whichever action runs, so define is called at most once
            // per run. A second call would add the same ids again, and the indexer would keep
            // returning the first one.
            var action_settings = new SettingCollection();
            // Lets the chosen action add its settings to action_settings, then applies each pair
            // whose name matches a defined id. For example, 'DefaultPath=/docs' sets DefaultPath.
            // The bool the action returns is ignored. Pairs that match no setting are left alone
            // here.
            Func<Func<Context, SettingCollection, bool>, SettingCollection> define = setting_definitions =>
            {
                setting_definitions(context, action_settings);
                // All pairs, including those that matched a setting, are later passed to
                // SetFieldValues by the upload commands, so one pair can set both a setting and a
                // field.
                foreach (var value in values.Where(x => action_settings.Any(s => s.Id == x[0])))
                {
                    action_settings[value[0]].Value = value[1];
                }
                return action_settings;
            };

            switch (args[3])
            {
                case "actions":
                    PrintConnector("Client", client_connector.DisplayName, client_connection, client_actions);
                    PrintConnector("Service", service_connector.DisplayName, service_connection, service_actions);
                    break;
                // Both file lists are passed empty, and arguments[0] goes in as the target folder.
                // The action hands back the document path through the out parameter.
                case "import":
                {
                    var action = client_actions.Create<IJobImportDocument>();
                    Console.WriteLine("Result: " + action.ImportDocument(context, client_connection, define(action.SettingDefinitions),
                        new string[0], new string[0], arguments[0], out var document_path, document_references));
                    Console.WriteLine("Document path: " + document_path);
                    break;
                }
                case "output":
                {
                    var action = client_actions.Create<IJobOutputDocument>();
                    // An optional arguments[1] is stored in the context's previous document
                    // references as a DocumentId reference, using the same text for the display
                    // value, value and internal value. The action can read it from there.
                    if (arguments.Count > 1)
                    {
                        context.PreviousDocumentReferences.Add("DOCID", "Document ID", arguments[1], arguments[1], arguments[1], DocumentReferenceTypes.DocumentId);
                    }
                    // arguments[0] is the document path. No document info is passed.
                    Console.WriteLine("Result: " + action.OutputDocument(context, client_connection, define(action.SettingDefinitions), arguments[0], document_references, null));
                    break;
                }
                case "browse":
                {
                    var action = client_actions.Create<IKfiBrowse>();
                    // The list starts with one empty entry so that display_values[0] can be
                    // printed afterwards. The hidden values list is thrown away.
                    var display_values = new List<string> { "" };
                    Console.WriteLine("Result: " + action.ShowBrowseDialog(context, client_connection, define(action.SettingDefinitions), display_values, new List<string>()));
                    Console.WriteLine("Display value: " + display_values[0]);
                    break;
                }
                case "default-path":
                {
                    // The word 'output' picks the output action and any other word picks the Kfi
                    // browse action. Both are used only as IActionProvider, to call
                    // SettingDefinitions.
                    var action = arguments[0] == "output"
                        ? (Sdk.Client.Services.IActionProvider)client_actions.Create<IJobOutputDocument>()
                        : client_actions.Create<IKfiBrowse>();
                    // Browse raises SettingBrowsing on action_settings for DefaultPath, so any
                    // handler the action attached while defining its settings runs now. The
                    // setting keeps its old value if the handler cancels or leaves NewValue null.
                    // Browse throws KeyNotFoundException if the action defined no DefaultPath.
                    Console.WriteLine("Browsed: " + define(action.SettingDefinitions).Browse("DefaultPath", context, client_connection));
                    Console.WriteLine("Default Path: " + action_settings["DefaultPath"].Value);
                    break;
                }
                case "upload":
                case "collection-path":
                {
                    var action = client_actions.Create<IUploadDocument>();
                    var upload_settings = define(action.SettingDefinitions);
                    // The built-in fields must be defined before the pairs are applied, so that a
                    // pair such as 'Title=Report' values the defined field and keeps its default
                    // type, rather than adding a String field.
                    action.GetBuiltinUploadFields(context, client_connection, upload_settings, field_set);
                    SetFieldValues(field_set, values);
                    if (args[3] == "upload")
                    {
                        Console.WriteLine("Result: " + action.UploadDocument(context, client_connection, upload_settings, field_set,
                            arguments[0], null, document_references, null));
                        // For upload, this break leaves the switch from inside the if, so the
                        // Collection Path browse below runs only for collection-path.
                        break;
                    }
                    // The field must exist by now, either defined by the action or added by a
                    // pair, because the keyed collection throws KeyNotFoundException for an
                    // unknown name. Its value can still be null.
                    var field_value = field_set.Fields["Collection Path"].Value;
                    // The value is passed by ref, so the printed Collection Path is whatever the
                    // action leaves in it.
                    Console.WriteLine("Result: " + action.BrowseStaticFieldValue(context, client_connection, upload_settings, field_set, "Collection Path", ref field_value));
                    Console.WriteLine("Collection Path: " + field_value);
                    break;
                }
                case "node":
                case "children":
                {
                    var action = service_actions.Create<IBrowse>();
                    // define is called only for what it adds to action_settings, which the calls
                    // below pass as the browse settings.
                    define(action.SettingDefinitions);
                    // With no positional argument, node_id is null and is passed to the action as
                    // is.
                    var node_id = arguments.FirstOrDefault();
                    if (args[3] == "node")
                    {
                        // .Result blocks until the task ends. A faulted task throws
                        // AggregateException here. The client authorisation is passed as null.
                        var result = action.GetNodeAsync(context, service_connection, null, action_settings, node_id, CancellationToken.None).Result;
                        Console.WriteLine($"Result: {result.Status} {result.Message}");
                        // A GetNodeResult made from a status and message only has a null Node,
                        // which PrintNodes prints as 'No node'.
                        PrintNodes(new[] { result.Node });
                    }
                    else
                    {
                        var result = action.GetChildrenAsync(context, service_connection, null, action_settings, node_id, CancellationToken.None).Result;
                        Console.WriteLine($"Result: {result.Status} {result.Message}");
                        // Nodes is null when the result carries only a status and message.
                        // PrintNodes treats null as an empty list.
                        PrintNodes(result.Nodes);
                    }
                    break;
                }
                case "download":
                {
                    var action = service_actions.Create<IDownload>();
                    define(action.SettingDefinitions);
                    // arguments[0] is the node id and arguments[1] is the folder to write to.
                    // Disposing the result closes its content stream, after the file has been
                    // written.
                    using (var result = action.GetContentStreamAsync(context, service_connection, null, action_settings, arguments[0], CancellationToken.None).Result)
                    {
                        Console.WriteLine($"Result: {result.Status} {result.Message}");
                        if (result.ContentStream != null)
                        {
                            var file_path = Path.Combine(arguments[1], result.FileName);
                            // File.Create overwrites a file that already exists at that path.
                            using (var file = File.Create(file_path))
                            {
                                result.ContentStream.CopyTo(file);
                            }
                            // The byte count printed is the ContentLength the result reports, not
                            // a count of what CopyTo wrote.
                            Console.WriteLine($"Wrote {result.ContentLength} bytes to {file_path}");
                        }
                    }
                    break;
                }
                case "service-upload":
                {
                    var action = service_actions.Create<IUpload>();
                    define(action.SettingDefinitions);
                    // Wait discards the ActionResult of the field definition step. Only the
                    // upload's own status is printed.
                    action.GetBuiltinUploadFieldsAsync(context, service_connection, null, action_settings, field_set, CancellationToken.None).Wait();
                    SetFieldValues(field_set, values);
                    // This follows the same order as the client upload: fields defined, pairs
                    // applied, then the upload. arguments[0] is the document path, and no index
                    // file is passed.
                    var result = action.UploadDocumentAsync(context, service_connection, null, action_settings, field_set,
                        arguments[0], null, document_references, CancellationToken.None).Result;
                    Console.WriteLine($"Result: {result.Status} {result.Message}");
                    break;
                }
                default:
                    Console.Error.WriteLine("Unknown command: " + args[3]);
                    return 2;
            }

            // Cast<DocumentReference> needs every entry to be that class, as the entries built by
            // the six-argument DocumentReferenceCollection.Add are.
            foreach (var reference in document_references.Cast<DocumentReference>())
            {
                Console.WriteLine($"Document reference: {reference.Id} = {reference.InternalValue} ({reference.ReferenceType})");
            }
            // Each user error was already written to standard error when it was logged. Here they
            // are listed again on standard output.
            foreach (var error in context.UserErrors)
            {
                Console.WriteLine("User error: " + error);
            }
            return 0;
        }

        /// <summary>
        /// name=value values a field; name:Type=value adds a custom field of that type.
        /// </summary>
        private static void SetFieldValues(FieldSet field_set, List<string[]> values)
        {
            foreach (var value in values)
            {
                // The last colon is used, so 'A:B:String=x' gives the field 'A:B' of type String.
                // With no colon, field_type is null, which FIELD_TYPES does not contain.
                var type_at = value[0].LastIndexOf(':');
                var field_type = type_at < 0 ? null : value[0].Substring(type_at + 1);
                if (FIELD_TYPES.Contains(field_type))
                {
                    field_set.SetValue(value[0].Substring(0, type_at), value[1], field_type);
                }
                else
                {
                    // Without a known type suffix, the whole name is used. An existing field keeps
                    // its type, and a new one becomes a String field.
                    field_set.SetValue(value[0], value[1]);
                }
            }
        }

        /// <summary>
        /// Prints the connection setting ids in the order they were defined, then each registered
        /// action interface with the ActionDescriptorAttribute of its implementation type. Every
        /// registered implementation must carry that attribute, since GetCustomAttribute returns
        /// null when it is absent.
        /// </summary>
        private static void PrintConnector(string side, string display_name, SettingCollection connection, ConnectorActions actions)
        {
            Console.WriteLine($"{side} connector {display_name}; connection settings: {string.Join(", ", connection.Select(x => x.Id))}");
            foreach (var type in actions.Types)
            {
                var descriptor = (ActionDescriptorAttribute)Attribute.GetCustomAttribute(type.Value, typeof(ActionDescriptorAttribute));
                Console.WriteLine($"  {type.Key.Name}: {descriptor.DisplayName} ({descriptor.Id}) - {descriptor.Description}");
            }
        }

        private static void PrintNodes(IEnumerable<BrowseNode> nodes)
        {
            // A null list prints nothing, and a null entry prints 'No node'.
            foreach (var node in nodes ?? Enumerable.Empty<BrowseNode>())
            {
                Console.WriteLine(node == null ? "No node" : $"Node: {node.Id} Name={node.Name} Container={node.IsContainer} CanSelect={node.CanSelect}");
            }
        }
    }
}
