// Stand-in WebDAV server: a small real server over a folder on disk, for running the connector
// here. It answers only what the connector's client sends (PROPFIND, MKCOL, GET, PUT, PROPPATCH),
// with hrefs as full URLs and a file URL with a trailing slash naming the file, as the connector
// expects. Properties set by PROPPATCH are kept in memory while it runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace PriraTor.Connectors.WebDav.Stubs
{
    public class WebDavServer : IDisposable
    {
        private const string DAV = "DAV:";

        private readonly string _root_folder;
        private readonly string _user;
        private readonly string _password;
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, Dictionary<XmlQualifiedName, string>> _properties =
            new Dictionary<string, Dictionary<XmlQualifiedName, string>>();

        public string Url { get; }

        /// <summary>
        /// Serves root_folder at http://127.0.0.1:port/; with a user, only to requests that carry
        /// that user's Basic credentials.
        /// </summary>
        public WebDavServer(string root_folder, int port, string user = null, string password = null)
        {
            _root_folder = Path.GetFullPath(root_folder);
            _user = user;
            _password = password;
            Url = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Url);
        }

        public static int Main(string[] args)
        {
            if (args.Length != 2 && args.Length != 4)
            {
                Console.Error.WriteLine("Usage: WebDavServer.exe <folder> <port> [<user> <password>]");
                return 2;
            }
            var server = new WebDavServer(args[0], int.Parse(args[1]), args.ElementAtOrDefault(2), args.ElementAtOrDefault(3));
            server.Start();
            Console.WriteLine($"Serving {server._root_folder} at {server.Url}; stop with Ctrl+C");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Listen()
        {
            try
            {
                while (true)
                {
                    var context = _listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
            }
            catch (Exception) when (!_listener.IsListening)
            {
                // Stopped.
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                if (_user != null && !IsAuthorised(context.Request))
                {
                    response.AddHeader("WWW-Authenticate", "Basic realm=\"WebDAV\"");
                    response.StatusCode = 401;
                    return;
                }

                // The raw path, because the listener's Url unescapes "%23" and then cuts the name at '#'.
                var relative_path = string.Join("/", context.Request.RawUrl.Split('?')[0]
                    .Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString));
                var local_path = Path.Combine(_root_folder, relative_path);
                var exists = Directory.Exists(local_path) || File.Exists(local_path);
                var parent_exists = Directory.Exists(Path.GetDirectoryName(local_path.TrimEnd(Path.DirectorySeparatorChar)));

                switch (context.Request.HttpMethod)
                {
                    case "PROPFIND" when exists:
                        // In this stub any Depth but "0" gives Depth 1, including a missing header
                        // or "infinity". WebDAV reads a missing Depth on PROPFIND as infinity, and
                        // infinity lists every descendant rather than only the direct members.
                        var depth = context.Request.Headers["Depth"] == "0" ? 0 : 1;
                        // The PROPFIND body is never read here, so every entry carries all its
                        // properties whatever the request names. In WebDAV, prop returns only the
                        // named properties and propname returns only their names.
                        WriteMultiStatus(response, writer => WritePropFind(writer, context.Request.Url, relative_path, depth));
                        break;
                    case "MKCOL":
                        response.StatusCode = exists ? 405 : parent_exists ? 201 : 409;
                        if (response.StatusCode == 201)
                        {
                            Directory.CreateDirectory(local_path);
                        }
                        break;
                    case "GET" when File.Exists(local_path):
                        var content = File.ReadAllBytes(local_path);
                        response.ContentLength64 = content.Length;
                        response.OutputStream.Write(content, 0, content.Length);
                        break;
                    case "PUT":
                        response.StatusCode = !parent_exists ? 409 : File.Exists(local_path) ? 204 : 201;
                        if (parent_exists)
                        {
                            using (var file = File.Create(local_path))
                            {
                                context.Request.InputStream.CopyTo(file);
                            }
                        }
                        break;
                    case "PROPPATCH" when exists:
                        var update = new XmlDocument();
                        try
                        {
                            update.Load(context.Request.InputStream);
                        }
                        catch (XmlException)
                        {
                            response.StatusCode = 400;
                            break;
                        }
                        var names = SetProperties(relative_path, update);
                        WriteMultiStatus(response, writer => WriteResponse(writer, context.Request.Url.AbsoluteUri, names.ToDictionary(x => x, x => (string)null)));
                        break;
                    case "PROPFIND":
                    case "GET":
                    case "PROPPATCH":
                        response.StatusCode = 404;
                        break;
                    default:
                        // In this stub DELETE, COPY, MOVE and OPTIONS all get 405. A WebDAV server
                        // handles them, and its OPTIONS answer carries the DAV header that tells
                        // clients its compliance class.
                        response.StatusCode = 405;
                        break;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                response.StatusCode = 500;
            }
            finally
            {
                response.Close();
            }
        }

        private bool IsAuthorised(HttpListenerRequest request)
        {
            var authorization = request.Headers["Authorization"] ?? "";
            if (!authorization.StartsWith("Basic "))
            {
                return false;
            }
            var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6)));
            return credentials == _user + ":" + _password;
        }

        /// <summary>
        /// Stores every property in the update's set elements; returns their names.
        /// </summary>
        private List<XmlQualifiedName> SetProperties(string relative_path, XmlDocument update)
        {
            var xml_ns = new XmlNamespaceManager(update.NameTable);
            xml_ns.AddNamespace("d", DAV);
            var names = new List<XmlQualifiedName>();
            lock (_properties)
            {
                if (!_properties.TryGetValue(relative_path, out var stored))
                {
                    _properties[relative_path] = stored = new Dictionary<XmlQualifiedName, string>();
                }
                // Only set instructions are read. Remove elements in the propertyupdate are
                // ignored here, whereas WebDAV deletes those properties.
                foreach (XmlElement property in update.SelectNodes("/d:propertyupdate/d:set/d:prop/*", xml_ns))
                {
                    var name = new XmlQualifiedName(property.LocalName, property.NamespaceURI);
                    stored[name] = property.InnerText;
                    names.Add(name);
                }
            }
            return names;
        }

        private static void WriteMultiStatus(HttpListenerResponse response, Action<XmlWriter> write_responses)
        {
            var body = new MemoryStream();
            using (var writer = XmlWriter.Create(body, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
            {
                writer.WriteStartElement("D", "multistatus", DAV);
                write_responses(writer);
                writer.WriteEndElement();
            }
            response.StatusCode = 207;
            response.ContentType = "application/xml; charset=utf-8";
            response.ContentLength64 = body.Length;
            body.WriteTo(response.OutputStream);
        }

        /// <summary>
        /// The resource first, then (Depth 1) its folders' and files' entries.
        /// </summary>
        private void WritePropFind(XmlWriter writer, Uri request_url, string relative_path, int depth)
        {
            var paths = new List<string> { relative_path };
            var local_path = Path.Combine(_root_folder, relative_path);
            if (depth == 1 && Directory.Exists(local_path))
            {
                paths.AddRange(Directory.GetDirectories(local_path).OrderBy(x => x).Concat(Directory.GetFiles(local_path).OrderBy(x => x))
                    .Select(x => (relative_path + "/" + Path.GetFileName(x)).TrimStart('/')));
            }

            foreach (var path in paths)
            {
                var is_collection = Directory.Exists(Path.Combine(_root_folder, path));
                var href = request_url.GetLeftPart(UriPartial.Authority) + "/"
                    + string.Join("/", path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString))
                    + (is_collection && path != "" ? "/" : "");

                var properties = new Dictionary<XmlQualifiedName, string>
                {
                    [new XmlQualifiedName("displayname", DAV)] = path.Split('/').Last(),
                    [new XmlQualifiedName("resourcetype", DAV)] = is_collection ? "collection" : "",
                    [new XmlQualifiedName("ishidden", DAV)] = "0",
                };
                lock (_properties)
                {
                    if (_properties.TryGetValue(path, out var stored))
                    {
                        foreach (var property in stored)
                        {
                            properties[property.Key] = property.Value;
                        }
                    }
                }
                WriteResponse(writer, href, properties);
            }
        }

        /// <summary>
        /// One response element with every property under a 200 status; resourcetype holds an
        /// element of its value's name, and a null value writes an empty element.
        /// </summary>
        private static void WriteResponse(XmlWriter writer, string href, Dictionary<XmlQualifiedName, string> properties)
        {
            writer.WriteStartElement("response", DAV);
            writer.WriteElementString("href", DAV, href);
            writer.WriteStartElement("propstat", DAV);
            writer.WriteStartElement("prop", DAV);
            foreach (var property in properties)
            {
                writer.WriteStartElement(property.Key.Name, property.Key.Namespace);
                if (property.Key == new XmlQualifiedName("resourcetype", DAV) && property.Value != "")
                {
                    writer.WriteElementString(property.Value, DAV, "");
                }
                else if (property.Value != null)
                {
                    writer.WriteString(property.Value);
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            writer.WriteElementString("status", DAV, "HTTP/1.1 200 OK");
            writer.WriteEndElement();
            writer.WriteEndElement();
        }
    }
}
