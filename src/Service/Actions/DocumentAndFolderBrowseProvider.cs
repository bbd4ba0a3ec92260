/*
 * Presents a WebDAV server as a browse tree of documents and folders. GetNodeAsync and
 * GetChildrenAsync follow the same path: they read the typed browse settings, log on through the
 * shared Connector, and treat an empty node id as the server root. They then turn each NodeInfo
 * the client returns into a BrowseNode through MakeBrowseNode. A node's selectability depends on
 * whether it is a collection: folders follow the BrowseFolders checkbox and documents follow
 * BrowseDocuments. Log-on failures, unsuccessful client results and thrown exceptions all come
 * back as a Failed result with a message instead of propagating.
 */
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Service;
using PriraTor.Connectors.Sdk.Service.Actions;
using PriraTor.Connectors.Sdk.Service.Actions.Browse;
using PriraTor.Connectors.Sdk.Service.Authorisation;
using PriraTor.Connectors.WebDav.Library;
using PriraTor.Connectors.WebDav.Library.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PriraTor.Connectors.WebDav.Service.Actions
{
    [ActionDescriptor("DocumentAndFolder", "Browse for Documents and Folders", Description = "Browse for documents and folders.")]
    class DocumentAndFolderBrowseProvider : IBrowse
    {
        /// <summary>
        /// Used only to create and log on a client; each browse call builds its own client and
        /// keeps nothing between calls.
        /// </summary>
        private readonly Connector _connector;

        public DocumentAndFolderBrowseProvider(Connector connector)
        {
            _connector = connector;
        }

        /// <summary>
        /// Add action setting definitions for browsing.
        /// Does nothing if browsing is not supported by the action.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="browse_settings"></param>
        /// <returns>False if you don't want to be included in the action settings</returns>
        public bool SettingDefinitions(IContext context, ISettings browse_settings)
        {
            // Delegates to the nested Settings class, which registers both checkboxes and returns
            // true, so browse settings are always included.
            return Settings.SettingDefinitions(context, browse_settings);
        }

        /// <summary>
        /// Returns one node, the one named by node_id or the server root when node_id is null or
        /// empty, together with the Id and Name display columns.
        /// </summary>
        public async Task<GetNodeResult> GetNodeAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings browse_settings, string node_id,
                                                    CancellationToken cancellation_token)
        {
            try
            {
                // Built inside the try, so any error while reading the settings is logged and
                // returned as Failed.
                var settings = new Settings(browse_settings);
                var connection = new Connector.Settings(connection_settings);
                 //creates then logs on to client
                var logon_result = _connector.CreateClient(context, connection_settings, out var client);
                if (!logon_result.Success)
                {
                    context.LogDebugMessage(LogLevel.Debug, "Error logging on");
                    return new GetNodeResult(StatusCodes.Failed, "Error logging on");
                }

                // A null or empty node_id becomes connection.Server, so the first browse starts at
                // the configured server. Later calls pass back a node's FullPath, which
                // MakeBrowseNode stores as the node Id.
                node_id = string.IsNullOrEmpty(node_id) ? connection.Server : node_id; //server is root folder
                var path = client.GetPath(node_id);
                // The null-conditional test treats a null result like an unsuccessful one; in that
                // case the Failed result below carries a null message.
                if (path?.Success == true)
                {
                    // A collection is selectable only when BrowseFolders is checked, and a
                    // document only when BrowseDocuments is checked. With folders unchecked, a
                    // folder can still be opened but not picked.
                    var can_select = 
                        path.Value.IsCollection
                        ? settings.BrowseFolders
                        : settings.BrowseDocuments;

                    var browse_node = MakeBrowseNode(path.Value, can_select);
                    var properties = GetCommonDisplayProperties();
                    return new GetNodeResult(StatusCodes.Success, properties, browse_node);
                }

                return new GetNodeResult(StatusCodes.Failed, path?.ErrorMessage);
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Error, ex);
                return new GetNodeResult(StatusCodes.Failed, ex.Message);
            }
        }

        /// <summary>
        /// Browse to a node
        /// </summary>
        /// <param name="context"></param>
        /// <param name="connection_settings"></param>
        /// <param name="client_authorisation"></param>
        /// <param name="browse_settings"></param>
        /// <param name="node_id">Id of parent node</param>
        /// <param name="cancellation_token"></param>
        /// <returns></returns>
        public async Task<GetChildrenResult> GetChildrenAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings browse_settings, string node_id,
                                                              CancellationToken cancellation_token)
        {
            try
            {
                var settings = new Settings(browse_settings);
                var connection = new Connector.Settings(connection_settings);
                
                //creates then logs on to client
                var logon_result = _connector.CreateClient(context, connection_settings, out var client);
                if (!logon_result.Success)
                {
                    context.LogDebugMessage(LogLevel.Debug, "Error logging on");
                    return new GetChildrenResult(StatusCodes.Failed, "Error logging on");
                }

                // Same root fallback as GetNodeAsync, so an empty id lists the server root's
                // contents.
                node_id = string.IsNullOrEmpty(node_id) ? connection.Server : node_id; //server is root folder
                var get_path = client.GetPathContents(node_id);
                if (get_path?.Success == true)
                {
                    // Selectability is decided per child from its own collection flag, so one
                    // listing can mix selectable documents with non-selectable folders.
                    var path_nodes = get_path.Value
                                             .Select(x => MakeBrowseNode(x, x.IsCollection
                                                                            ? settings.BrowseFolders
                                                                            : settings.BrowseDocuments))
                                             .ToList();
                    var properties = GetCommonDisplayProperties();
                    return new GetChildrenResult(StatusCodes.Success, properties, path_nodes);
                }

                // A null get_path also lands here, giving a Failed result with a null message.
                return new GetChildrenResult(StatusCodes.Failed, get_path?.ErrorMessage);
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Error, ex);
                return new GetChildrenResult(StatusCodes.Failed, ex.Message);
            }
        }


        /// <summary>
        /// Column definitions shared by both results. Their keys must match the Properties keys
        /// filled in by MakeBrowseNode, or the columns would find no values.
        /// </summary>
        private List<NodeProperty> GetCommonDisplayProperties()
        {
            return new List<NodeProperty>()
                   {
                       new NodeProperty("Id", "Id", NodePropertyTypes.Popular),
                       new NodeProperty("Name", "Name", NodePropertyTypes.Popular),
                   };
        }

        /// <summary>
        /// Create a new BrowseNode from a NodeInfo item
        /// </summary>
        /// <param name="item">the node</param>
        /// <param name="can_select">if the node can be selected</param>
        /// <returns>a new BrowseNode</returns>
        private BrowseNode MakeBrowseNode(NodeInfo item, bool can_select = false)
        {
            // FullPath is used for both Id and the Id property, which is why an id handed back by
            // the caller can go straight to GetPath or GetPathContents. HasChildren simply mirrors
            // IsCollection, so an empty folder still shows as expandable.
            return new BrowseNode
                   {
                       Id = item.FullPath,
                       Name = item.DisplayName,
                       CanSelect = can_select,
                       IsContainer = item.IsCollection,
                       HasChildren = item.IsCollection,
                       Properties = new Dictionary<string, string>()
                                    {
                                        { "Id", item.FullPath},
                                        { "Name", item.DisplayName}
                                    }
                   };
        }

        /// <summary>
        /// Typed settings from ISettings
        /// </summary>
        class Settings
        {
            public bool BrowseFolders { get; }
            public bool BrowseDocuments { get; }

            /// <summary>
            /// Reads each checkbox by the same key constants that SettingDefinitions registers.
            /// </summary>
            public Settings(ISettings action_settings)
            {
                BrowseFolders = action_settings[BROWSE_FOLDERS].Checked;
                BrowseDocuments = action_settings[BROWSE_DOCUMENTS].Checked;
            }

            public const string BROWSE_FOLDERS = "BrowseFolders";
            public const string BROWSE_DOCUMENTS = "BrowseDocuments";

            public static bool SettingDefinitions(IContext context, ISettings browse_settings)
            {
                // These keys must stay in step with the constants the constructor reads. A renamed
                // key would leave the constructor looking up a setting that was never registered.
                browse_settings.AddCheckBoxSetting(BROWSE_DOCUMENTS, "Browse Documents", "Browse for Documents to select", "true", "false", true);
                browse_settings.AddCheckBoxSetting(BROWSE_FOLDERS, "Browse Folders", "Browse for Folders to select", "true", "false", false);
                return true;
            }
        }
    }
}
