// Stand-in for the server host's connector SDK (PriraTor.Connectors.Sdk.Service.*). The server
// host can't be had here, so this holds only the types and members the service connector calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Service.Actions;
using PriraTor.Connectors.Sdk.Service.Actions.Browse;
using PriraTor.Connectors.Sdk.Service.Actions.Download;
using PriraTor.Connectors.Sdk.Service.Actions.Upload;
using PriraTor.Connectors.Sdk.Service.Authorisation;

namespace PriraTor.Connectors.Sdk.Service
{
    public interface IContext : ILogger
    {
    }

    public interface ISetting
    {
        string Value { get; }
        bool Checked { get; }
    }

    public interface ISettings
    {
        ISetting this[string id] { get; }
        void AddTextSetting(string id, string label, string description);
        void AddPasswordSetting(string id, string label, string description);
        void AddCheckBoxSetting(string id, string label, string description, string checked_value, string unchecked_value, bool default_checked);
    }

    public interface IConnector
    {
        bool SettingDefinitions(IContext context, ISettings setting_definitions);
        void RegisterActions(IContext context, IConnectorActions actions);
    }

    public interface IBrowse
    {
        bool SettingDefinitions(IContext context, ISettings browse_settings);
        Task<GetNodeResult> GetNodeAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation,
            ISettings browse_settings, string node_id, CancellationToken cancellation_token);
        Task<GetChildrenResult> GetChildrenAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation,
            ISettings browse_settings, string node_id, CancellationToken cancellation_token);
    }

    public interface IDownload
    {
        bool SettingDefinitions(IContext context, ISettings download_settings);
        Task<GetContentStreamResult> GetContentStreamAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation,
            ISettings download_settings, string node_id, CancellationToken cancellation_token);
    }

    public interface IUpload
    {
        bool SettingDefinitions(IContext context, ISettings upload_settings);
        Task<ActionResult> GetBuiltinUploadFieldsAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation,
            ISettings upload_settings, IFieldSetDefinition upload_field_set, CancellationToken cancellation_token);
        Task<ActionResult> GetCustomUploadFieldsAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation,
            ISettings upload_settings, IFieldSet current_field_set, ICustomFields custom_fields, CancellationToken cancellation_token);
        Task<ActionResult> UploadDocumentAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation,
            ISettings upload_settings, IFieldSet upload_field_set, string document_path, string index_file_path,
            IDocumentReferenceCollection document_references, CancellationToken cancellation_token);
    }
}

namespace PriraTor.Connectors.Sdk.Service.Authorisation
{
    /// <summary>
    /// The calling user's authorisation, handed through to the actions.
    /// </summary>
    public class ClientAuthorisation
    {
    }
}

namespace PriraTor.Connectors.Sdk.Service.Actions
{
    public enum StatusCodes
    {
        Success,
        Failed,
        Error,
    }

    public class ActionResult
    {
        public StatusCodes Status { get; set; }
        public string Message { get; set; }

        public ActionResult()
        {
        }

        public ActionResult(StatusCodes status, string message = null)
        {
            Status = status;
            Message = message;
        }
    }
}

namespace PriraTor.Connectors.Sdk.Service.Actions.Browse
{
    public enum NodePropertyTypes
    {
        Popular,
    }

    public class NodeProperty
    {
        public string Id { get; }
        public string DisplayName { get; }
        public NodePropertyTypes PropertyType { get; }

        public NodeProperty(string id, string display_name, NodePropertyTypes property_type)
        {
            Id = id;
            DisplayName = display_name;
            PropertyType = property_type;
        }
    }

    public class BrowseNode
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool CanSelect { get; set; }
        public bool IsContainer { get; set; }
        public bool HasChildren { get; set; }
        public Dictionary<string, string> Properties { get; set; }
    }

    public class GetNodeResult : ActionResult
    {
        public List<NodeProperty> Properties { get; }
        public BrowseNode Node { get; }

        public GetNodeResult(StatusCodes status, string message) : base(status, message)
        {
        }

        public GetNodeResult(StatusCodes status, List<NodeProperty> properties, BrowseNode node) : base(status)
        {
            Properties = properties;
            Node = node;
        }
    }

    public class GetChildrenResult : ActionResult
    {
        public List<NodeProperty> Properties { get; }
        public List<BrowseNode> Nodes { get; }

        public GetChildrenResult(StatusCodes status, string message) : base(status, message)
        {
        }

        public GetChildrenResult(StatusCodes status, List<NodeProperty> properties, List<BrowseNode> nodes) : base(status)
        {
            Properties = properties;
            Nodes = nodes;
        }
    }
}

namespace PriraTor.Connectors.Sdk.Service.Actions.Download
{
    /// <summary>
    /// Owns ContentStream: disposing the result closes it.
    /// </summary>
    public class GetContentStreamResult : ActionResult, IDisposable
    {
        public string FileName { get; set; }
        public long ContentLength { get; set; }
        public Stream ContentStream { get; set; }

        public GetContentStreamResult()
        {
        }

        public GetContentStreamResult(StatusCodes status, string message) : base(status, message)
        {
        }

        public void Dispose()
        {
            ContentStream?.Dispose();
        }
    }
}

namespace PriraTor.Connectors.Sdk.Service.Actions.Upload
{
    public enum ValueRequiredTypes
    {
        NoValueRequired,
        ValueRequiredAtValidation,
    }

    public interface IFieldSetDefinition
    {
        string[] AvailableFieldTypes { get; set; }
        bool AllowArbitraryFieldNameEntry { get; set; }
        void AddField(string name, string label, bool required, string[] allowed_field_types, string default_field_type,
            int max_field_length, int max_value_length, ValueRequiredTypes value_required_type);
    }
}
