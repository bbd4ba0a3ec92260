/*
 * Speaks WebDAV over HttpWebRequest to one server described by ConnectionParams. It uses PROPFIND
 * to test the connection, describe a path and list a folder, MKCOL to create folders, GET to
 * download, and PUT followed by an optional PROPPATCH to upload. Every request goes through
 * DoWebRequest, which sets the timeout, credentials, headers and body. Paths become Uris through
 * GetRemoteUri and EscapeRemotePath, and ExtractNodeInfo turns PROPFIND responses into NodeInfo
 * values carrying both full and server-relative paths. Public methods other than TestConnection
 * catch exceptions, log them through the optional callbacks and return an Error result. UploadFile
 * creates missing folders one segment at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.WebDav.Library.Models;

namespace PriraTor.Connectors.WebDav.Library
{
    internal class WebDavClient
    {
        #region Fields

        /// <summary>
        /// Optional. LogMessage and LogException use null-conditional calls, so a null callback
        /// makes logging a no-op.
        /// </summary>
        private WebDavClientLogger _loggerCallback;
        private WebDavClientExceptionLogger _exceptionLoggerCallback;
        
        private ConnectionParams _connection_params;

        #endregion
        #region Properties

        public WebDavClientLogger LoggerCallback
        {
            get { return _loggerCallback; }
            set { _loggerCallback = value; }
        }
        public WebDavClientExceptionLogger ExceptionLoggerCallback
        {
            get { return _exceptionLoggerCallback; }
            set { _exceptionLoggerCallback = value; }
        }

        public ConnectionParams ConnectionParams
        {
            get { return _connection_params; }
        }

        private bool _ignoreSSLValidation = false;
        internal bool IgnoreSSL
        {
            get { return _ignoreSSLValidation; }
            set { _ignoreSSLValidation = value; }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Binds the logger's two methods as the callbacks, so a null logger throws here rather
        /// than later.
        /// </summary>
        public WebDavClient(ConnectionParams connection_params, ILogger logger)
        {
            _connection_params = connection_params;

            _loggerCallback = logger.LogDebugMessage;
            _exceptionLoggerCallback = logger.LogException;
        }
        
        /// <summary>
        /// Every callback may be omitted, which leaves the client silent.
        /// </summary>
        public WebDavClient(ConnectionParams connection_params,
            WebDavClientLogger logger_callback = null, 
            WebDavClientExceptionLogger exception_logger_callback = null)
        {
            _connection_params = connection_params;
            _loggerCallback = logger_callback;
            _exceptionLoggerCallback = exception_logger_callback;
        }

        #endregion

        #region Logging methods

        public void LogMessage(LogLevel log_level, string message)
        {
            _loggerCallback?.Invoke(log_level, message);
        }

        public void LogException(LogLevel log_level, Exception ex, bool log_inner_exceptions = false)
        {
            _exceptionLoggerCallback?.Invoke(log_level, ex, log_inner_exceptions);
        }

        #endregion

        #region Public Webdav functions

        /// <summary>
        /// Sends a body-less Depth 0 PROPFIND to the server root. Exceptions are not caught here,
        /// and HttpWebRequest raises WebException for error statuses, so most failures reach the
        /// caller as exceptions rather than as an Error result.
        /// </summary>
        public WebDavClientResult TestConnection()
        {
            var headers = new Dictionary<string, string>() { { "Depth", "0" } };
            using (HttpWebResponse response = DoWebRequest(GetRemoteUri(_connection_params.Server, true), "PROPFIND", headers, null))
            {
                // A PROPFIND answers 207 Multi-Status, which HttpStatusCode has no member for here.
                if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == (HttpStatusCode)207)
                {
                    return WebDavClientResult.Ok();
                }
                else
                {
                    return WebDavClientResult.Error(response.StatusDescription);
                }
            }
        }

        /// <summary>
        /// Normalises trailing slashes before escaping. For example, "S/a//" becomes "S/a" and then
        /// "S/a/" when a slash is requested, or stays "S/a" when it is not. Collection requests use
        /// the slash form.
        /// </summary>
        private Uri GetRemoteUri(string remote_path, bool append_trailing_slash)
        {
            remote_path = remote_path.TrimEnd('/');
            remote_path += append_trailing_slash ? "/" : "";
            var remote_uri = new Uri(EscapeRemotePath(remote_path));
            return remote_uri;
        }

        /// <summary>
        /// EscapeUriString escapes spaces and similar characters but leaves '#' and '?' alone, so
        /// they are escaped here too and names containing them do not split the Uri.
        /// </summary>
        private static string EscapeRemotePath(string remote_path)
        {
            return Uri.EscapeUriString(remote_path).Replace("#", "%23").Replace("?", "%3F");
        }

        /// <summary>
        /// Example: "/docs/x" with Server S gives "S/docs/x". OriginalString returns the text as
        /// built, unescaped.
        /// </summary>
        public string GetFullRemotePath(string relative_remote_path)
        {
            relative_remote_path = relative_remote_path.TrimStart('/');
            var full_path = new Uri(_connection_params.Server + "/" + relative_remote_path);
            return full_path.OriginalString;
        }

        /// <summary>
        /// Both sides are escaped the same way so that MakeRelativeUri compares like with like.
        /// Example: Server S and "S/docs/a b" give "docs/a%20b", which is prefixed with "/" and
        /// unescaped to "/docs/a b".
        /// </summary>
        private string GetRelativeRemotePath(string remote_path)
        {
            Uri base_uri = new Uri(EscapeRemotePath(_connection_params.Server + "/"));
            Uri uri = new Uri(EscapeRemotePath(remote_path));
            Uri relative_uri = base_uri.MakeRelativeUri(uri);
            return Uri.UnescapeDataString("/" + relative_uri.OriginalString);
        }

        private HttpWebResponse DoWebRequest(Uri uri, string request_method, IDictionary<string, string> headers, byte[] content)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Timeout = 20000; // 20 second timeout

            // This is a process-wide ServicePointManager setting. It stops the Expect:
            // 100-continue handshake, so request bodies are sent immediately.
            ServicePointManager.Expect100Continue = false;

            // With no username the request is anonymous. PreAuthenticate lets later requests to
            // the same URI send credentials without first waiting for a challenge.
            if (!string.IsNullOrEmpty(_connection_params.Username))
            {
                // Add the credentials to the request if we have a username
                request.Credentials = new NetworkCredential(_connection_params.Username, 
                    _connection_params.Password, _connection_params.UserDomain);
                
                // do preauthentication
                request.PreAuthenticate = true;
            }

            request.Method = request_method;

            if (headers != null)
            {
                foreach (var header_key in headers.Keys)
                {
                    // Set replaces any existing value for the header rather than adding a second
                    // one.
                    request.Headers.Set(header_key, headers[header_key]);
                }
            }

            // The body has to be written and its stream closed before GetResponse is called.
            // ContentLength is set first so the request is not chunked.
            if (content != null)
            {
                request.ContentLength = content.Length;
                Stream request_stream = request.GetRequestStream();
                request_stream.Write(content, 0, content.Length);
                request_stream.Close();
            }

            // GetResponse throws WebException for error statuses. Callers own the returned
            // response and must close it.
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();

            return response;
        }

        /// <summary>
        /// Expects one DAV response element. The href, unescaped, becomes FullPath. A missing href
        /// or displayname makes InnerText throw a NullReferenceException, which the calling method
        /// catches. IsCollection depends only on whether a collection element is present.
        /// SelectSingleNode takes the first match, so only the first matching propstat counts.
        /// </summary>
        private NodeInfo ExtractNodeInfo(XmlDocument xml, XmlNode node)
        {
            var xml_ns = new XmlNamespaceManager(xml.NameTable);
            // Binds "d" to the DAV: namespace so the queries match whatever prefix the server
            // used.
            xml_ns.AddNamespace("d", "DAV:");

            NodeInfo node_info = new NodeInfo()
            {
                FullPath =Uri.UnescapeDataString(node.SelectSingleNode("d:href", xml_ns).InnerText),                
                DisplayName = node.SelectSingleNode("d:propstat/d:prop/d:displayname", xml_ns).InnerText,
                IsCollection = (node.SelectSingleNode("d:propstat/d:prop/d:resourcetype/d:collection", xml_ns) != null),
            };

            node_info.RelativePath = GetRelativeRemotePath(node_info.FullPath);

            // ishidden is optional, and only the text "1" marks a node hidden. When the element is
            // absent, IsHidden stays false.
            if (node.SelectSingleNode("d:propstat/d:prop/d:ishidden", xml_ns) != null)
            {
                node_info.IsHidden = (node.SelectSingleNode("d:propstat/d:prop/d:ishidden", xml_ns).InnerText == "1");
            }

            return node_info;
        }

        /// <summary>
        /// A Depth 0 PROPFIND returns a single response for the path itself, the first child of the
        /// multistatus root. A missing path produces an error status, which becomes an Error
        /// result. UploadFile relies on that to detect folders that do not exist.
        /// </summary>
        public WebDavClientResult<NodeInfo> GetPath(string remote_path)
        {
            try
            {
                Uri remote_uri = GetRemoteUri(remote_path, true);

                var request_text = new StringBuilder();
                request_text.Append("<?xml version=\"1.0\" encoding=\"utf-8\" ?>");
                request_text.Append("<propfind xmlns=\"DAV:\">");
                request_text.Append("  <prop>");
                request_text.Append("    <displayname/>");
                request_text.Append("    <resourcetype/>");
                request_text.Append("    <ishidden/>");
                request_text.Append("  </prop>");
                request_text.Append("</propfind>");

                IDictionary<string, string> headers = new Dictionary<string, string>();
                headers.Add("Depth", "0");

                HttpWebResponse response = DoWebRequest(remote_uri, "PROPFIND", headers, Encoding.UTF8.GetBytes(request_text.ToString()));
                using (Stream data = response.GetResponseStream())
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(data);
                    return WebDavClientResult.Ok(ExtractNodeInfo(doc, doc.DocumentElement.FirstChild));
                }
            }
            catch (Exception ex)
            {
                LogException(LogLevel.Error, ex);
                return WebDavClientResult.Error<NodeInfo>(ex.Message);
            }
        }

        /// <summary>
        /// A Depth 1 PROPFIND returns the folder itself followed by its direct children. Example: a
        /// folder with two children yields three responses and a list of two nodes. An empty
        /// multistatus yields an empty list.
        /// </summary>
        public WebDavClientResult<List<NodeInfo>> GetPathContents(string remote_path)
        {
            try
            {
                Uri remote_uri = GetRemoteUri(remote_path, true);

                var request_text = new StringBuilder();
                request_text.Append("<?xml version=\"1.0\" encoding=\"utf-8\" ?>");
                request_text.Append("<propfind xmlns=\"DAV:\">");
                request_text.Append("  <prop>");
                request_text.Append("    <displayname/>");
                request_text.Append("    <resourcetype/>");
                request_text.Append("    <ishidden/>");
                request_text.Append("  </prop>");
                request_text.Append("</propfind>");

                IDictionary<string, string> headers = new Dictionary<string, string>();
                headers.Add("Depth", "1");

                HttpWebResponse response = DoWebRequest(remote_uri, "PROPFIND", headers, Encoding.UTF8.GetBytes(request_text.ToString()));
                using (Stream data = response.GetResponseStream())
                {
                    var nodes = new List<NodeInfo>();

                    XmlDocument doc = new XmlDocument();
                    doc.Load(data);

                    // Make sure we have something in the response
                    if (doc.DocumentElement.ChildNodes.Count > 0)
                    {
                        // Remove the current folder, because it's not needed.
                        //  We only want the child folders.
                        doc.DocumentElement.RemoveChild(doc.DocumentElement.FirstChild);
                        
                        foreach (XmlNode child_node in doc.DocumentElement.ChildNodes)
                        {
                            nodes.Add(ExtractNodeInfo(doc, child_node));
                        }

                    }
                    return WebDavClientResult.Ok(nodes);
                }

            }
            catch (Exception ex)
            {
                LogException(LogLevel.Error, ex);

                return WebDavClientResult.Error<List<NodeInfo>>(ex.Message);
            }
        }

        /// <summary>
        /// Joins the parent path and the name with a single slash. With an empty name, as
        /// UploadFile passes, "S/a/" becomes "S/a/" again after GetRemoteUri trims and re-adds the
        /// slash, so the parent itself is created. Creating a folder that already exists makes the
        /// server return an error status, which becomes an Error result.
        /// </summary>
        public WebDavClientResult CreateCollection(string remote_folder_path, string collection_name)
        {
            try
            {
                remote_folder_path = remote_folder_path.TrimEnd('/') + "/" + collection_name;
                Uri remote_uri = GetRemoteUri(remote_folder_path, true);
                string request_method = "MKCOL";
                HttpWebResponse response = DoWebRequest(remote_uri, request_method, null, null);
                response.Close();
                return WebDavClientResult.Ok();
            }
            catch (Exception ex)
            {
                LogException(LogLevel.Error, ex);
                return WebDavClientResult.Error(ex.Message);
            }
        }

        /// <summary>
        /// Streams the GET body to disk in 4096-byte chunks. FileMode.Create truncates an existing
        /// local file, and the final zero-length read writes nothing before the loop ends.
        /// </summary>
        public WebDavClientResult DownloadFile(string remote_file_path, string local_file_path)
        {
            try
            {
                Uri remote_uri = GetRemoteUri(remote_file_path, false);

                String request_method = "GET";
                HttpWebResponse response = DoWebRequest(remote_uri, request_method, null, null);
                // Parsed but unused; a chunked response has no Content-Length and leaves it 0.
                int.TryParse(response.GetResponseHeader("Content-Length"), out int content_length);
                using (Stream responseStream = response.GetResponseStream())
                using (FileStream fs = new FileStream(local_file_path, FileMode.Create, FileAccess.Write))
                {
                    byte[] buf = new byte[4096];
                    int read = 0;
                    do
                    {
                        read = responseStream.Read(buf, 0, buf.Length);
                        fs.Write(buf, 0, read);
                    } while (read > 0);
                }
                return WebDavClientResult.Ok();
            }
            catch (Exception ex)
            {
                LogException(LogLevel.Error, ex);
                return WebDavClientResult.Error(ex.Message);
            }
        }

        /// <summary>
        /// Returns the uploaded resource's full URL, unescaped like a node's FullPath, which
        /// callers store as the document id.
        /// parent_remote_path may name a folder, which may not exist yet, or an existing file to
        /// overwrite as a new version.
        /// </summary>
        public WebDavClientResult<string> UploadFile(
            string local_file_path,
            string parent_remote_path,
            string file_name,
            IEnumerable<PropValue> props)
        {
            try
            {
                // One PROPFIND answers two questions: whether the target exists, and whether it is
                // a folder.
                var dir_result = this.GetPath(parent_remote_path);
                // This default target, with no trailing slash, is used as is when the path turns
                // out to be an existing non-collection.
                Uri upload_uri = GetRemoteUri(parent_remote_path, false);

                // Check if the directory exists
                if (!dir_result.Success)
                {
                    // Create a new path

                    string[] sub_path = this.GetRelativeRemotePath(parent_remote_path)
                        .Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

                    // Example: for missing "S/a/b" where only "S/a" exists, the loop checks "S/a"
                    // and finds it, then checks "S/a/b", creates it and queries it again. The file
                    // is then placed under "S/a/b/".
                    string current_path = "";
                    foreach (var sub_folder in sub_path)
                    {
                        current_path += "/" + sub_folder;
                        string new_path_url = GetFullRemotePath(current_path);
                        dir_result = this.GetPath(new_path_url);
                        if (!dir_result.Success)
                        {
                            var create_result = this.CreateCollection(new_path_url, "");
                            if (!create_result.Success)
                            {
                                return WebDavClientResult.Error<string>(create_result.ErrorMessage);
                            }
                            // Querying again makes dir_result describe the folder just created, so
                            // the IsCollection check below adds the file name under it.
                            dir_result = this.GetPath(new_path_url);
                        }
                    }
                }

                // For a folder the file name is added under it. Otherwise parent_remote_path
                // itself is the PUT target, and an existing file is overwritten as a new version.
                // The trailing slash is required; without it, new Uri(base, name) would replace
                // the last segment. The name is escaped so that '#' or '?' stays part of it.
                if (dir_result.Value?.IsCollection == true)
                {
                    upload_uri = new Uri(GetRemoteUri(parent_remote_path, true), Uri.EscapeDataString(file_name));
                }

                // The whole file is read into memory and sent as a single PUT body.
                byte[] file_data = System.IO.File.ReadAllBytes(local_file_path);
                HttpWebResponse response = DoWebRequest(upload_uri, "PUT", null, file_data);                                
                response.Close();

                // Runs only after the PUT succeeds. A property failure throws, so UploadFile
                // returns Error even though the file content was already written.
                this.UpdateDocumentProperties(upload_uri, props);

                return WebDavClientResult.Ok(Uri.UnescapeDataString(upload_uri.AbsoluteUri));
            }
            catch (Exception ex)
            {
                LogException(LogLevel.Error, ex);
                return WebDavClientResult.Error<string>(ex.Message);
            }
        }

        /// <summary>
        /// PROPPATCH setting every property in one request. Values are escaped; names are inserted
        /// unescaped, so a name needs its own namespace prefix bound in the XML. Throws when any
        /// propstat status is not 200.
        /// </summary>
        private void UpdateDocumentProperties(
            Uri document_uri,
            IEnumerable<PropValue> properties)
        {
            // Null or empty input sends no request at all.
            if ((properties == null) || (!properties.Any()))
            {
                // Nothing to do
                return;
            }

            var request_text = new StringBuilder();
            request_text.Append("<?xml version=\"1.0\" encoding=\"utf-8\" ?>");
            request_text.Append("<D:propertyupdate xmlns:D=\"DAV:\">");
            request_text.Append("<D:set>");
            request_text.Append("<D:prop>");

            foreach (var prop in properties)
            {
                request_text.Append(string.Format("<{0}>{1}</{0}>", prop.Name, SecurityElement.Escape(prop.Value)));
            }

            request_text.Append("</D:prop>");
            request_text.Append("</D:set>");
            request_text.Append("</D:propertyupdate>");

            HttpWebResponse response = DoWebRequest(document_uri, "PROPPATCH", null,
                Encoding.UTF8.GetBytes(request_text.ToString()));
            using (Stream data = response.GetResponseStream())
            {

                XmlDocument doc = new XmlDocument();
                doc.Load(data);

                var xml_ns = new XmlNamespaceManager(doc.NameTable);
                xml_ns.AddNamespace("d", "DAV:");

                // Every propstat status is checked against the exact text "HTTP/1.1 200 OK". Any
                // other text counts as a failure.
                var status_response = doc.DocumentElement.SelectNodes("d:response/d:propstat/d:status", xml_ns);
                var messages = new List<string>();
                foreach (XmlNode status_code in status_response)
                {
                    if (status_code.InnerText != "HTTP/1.1 200 OK")
                    {
                        // Reports the first property in the failing propstat along with that
                        // propstat's status text.
                        string prop_name = status_code.ParentNode.SelectSingleNode("d:prop", xml_ns).FirstChild.LocalName;
                        messages.Add(string.Format("{0} (Status={1})", prop_name, status_code.InnerText));
                    }
                }

                if (messages.Count > 0)
                {
                    string message = string.Join("; ", messages.ToArray());
                    // All failures are joined into one message separated by semicolons. UploadFile
                    // catches this exception and turns it into an Error result.
                    throw new Exception("Unable to update properties: " + message);
                }
            }
        }

        #endregion
    } 
}
