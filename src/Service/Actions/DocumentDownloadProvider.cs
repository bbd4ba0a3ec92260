using System;
using System.Threading;
using System.Threading.Tasks;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Service;
using PriraTor.Connectors.Sdk.Service.Actions;
using PriraTor.Connectors.Sdk.Service.Actions.Download;
using PriraTor.Connectors.Sdk.Service.Authorisation;
using PriraTor.Connectors.WebDav.Library;
using PriraTor.Connectors.WebDav.Library.Models;
using System.IO;

namespace PriraTor.Connectors.WebDav.Service.Actions
{
    /// <inheritdoc />
    [ActionDescriptor("Document", "Download a Document", Description = "Download a document.")]
    class DocumentDownloadProvider : IDownload
    {
        private readonly Connector _connector;

        public DocumentDownloadProvider(Connector connector)
        {
            _connector = connector;
        }

        /// <summary>
        /// No action setting definitions are added for downloading.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="download_settings"></param>
        /// <returns>False if you don't want to be included in the action settings</returns>
        public bool SettingDefinitions(IContext context, ISettings download_settings)
        {
            return true;
        }

        /// <summary>
        /// Download the node as a content stream.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="connection_settings"></param>
        /// <param name="client_authorisation"></param>
        /// <param name="download_settings">Download action settings</param>
        /// <param name="node_id"></param>
        /// <param name="cancellation_token"></param>
        /// <returns></returns>
        public async Task<GetContentStreamResult> GetContentStreamAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings download_settings, string
        node_id,
                                                                        CancellationToken cancellation_token)
        {
            try
            {
                //not sure there's an easy async method to log on, so do this
                var logon_result = _connector.CreateClient(context, connection_settings, out var client);
                if (!logon_result.Success)
                {
                    context.LogDebugMessage(LogLevel.Debug, "Error logging on");
                    return new GetContentStreamResult(StatusCodes.Failed, "Error logging on");
                }

                context.LogDebugMessage(LogLevel.Trace, $"Getting document by id '{node_id}'");

                //getting file by id is the same as path, but the id must match the file node
                var path_result = client.GetPath(node_id);
                if (!path_result.Success)
                {
                    return new GetContentStreamResult(StatusCodes.Failed, $"Could not get document from path '{node_id}' - {path_result.ErrorMessage}");
                }

                FileStream file = null;
                // Trailing slashes are trimmed first, because Path.GetFileName returns an empty
                // string for a path ending in a separator; e.g. "docs/report.pdf/" gives
                // "report.pdf".
                var file_name = Path.GetFileName(path_result.Value.RelativePath.TrimEnd('/'));
                // A new temp file name for each download, so downloads of documents with the same
                // name do not share one path.
                var file_path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

                // The path result is used only for its name; the download itself is addressed by
                // the node id.
                var download = client.DownloadFile(node_id, file_path);
                if (!download.Success)
                {
                    return new GetContentStreamResult(StatusCodes.Failed, download.ErrorMessage);
                }

                context.LogDebugMessage(LogLevel.Trace, $"Downloaded file from WebDAV server: {node_id}");

                context.LogDebugMessage(LogLevel.Trace, $"Opening file stream with DeleteOnClose option '{file_path}'");
                // DeleteOnClose removes the temp file once the stream is closed, so disposing the
                // result cleans up the download. OpenOrCreate with ReadWrite is required for that
                // option; FileShare.Read lets other readers open it meanwhile.
                file = new FileStream(file_path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read, 4096, FileOptions.DeleteOnClose);

                //the result owns the file stream, caller should dispose result
                return new GetContentStreamResult()
                       {
                           Status = StatusCodes.Success,
                           FileName = FileSystemUtil.GenerateVersionedFilePath(file_name),
                           ContentLength = file.Length, //local stream is open, so we can get size
                           ContentStream = file,
                       };
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Error, ex);
                return new GetContentStreamResult(StatusCodes.Failed, "GetContentStreamAsync Ex: " + ex.Message);
            }
        }
    }
}
