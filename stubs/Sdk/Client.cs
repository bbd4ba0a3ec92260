// Stand-in for the desktop host's connector SDK (PriraTor.Connectors.Sdk.Client.*). The desktop
// host can't be had here, so this holds only the types and members the client connector calls.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Client.Actions.Upload;
using PriraTor.Connectors.Sdk.Client.Services;
using PriraTor.Connectors.Sdk.Core;

namespace PriraTor.Connectors.Sdk.Client
{
    public enum ActionResult
    {
        Success,
        Error,
        NotComplete,
        Failure,
        Cancel,
    }

    public enum ConnectorTextBoxValidations
    {
        None,
    }

    public interface IContext : ILogger
    {
        IWin32Window OwnerWindow { get; }
        IDocumentReferenceCollection PreviousDocumentReferences { get; }
        void LogUserErrorMessage(string message);
    }

    public interface ISetting
    {
        string Id { get; }
        string Value { get; }
        bool Visible { get; set; }
    }

    public interface ISettings
    {
        ISetting this[string id] { get; }
        event EventHandler<SettingBrowsingEventArgs> SettingBrowsing;
        void AddTextSetting(string id, string label, string description = "", ConnectorTextBoxValidations validation = ConnectorTextBoxValidations.None);
        void AddPasswordSetting(string id, string label, string description);
        void AddBrowseSetting(string id, string label, string description);
    }

    public interface IConnector
    {
        bool SettingDefinitions(IContext context, ISettings setting_definitions);
        void RegisterActions(IContext context, IConnectorActions actions);
        ActionResult Heartbeat(IContext context);
        ActionResult Load(IContext context);
        ActionResult Unload(IContext context);
    }

    public interface IJobImportDocument : IActionProvider
    {
        ActionResult ImportDocument(IContext context, ISettings connection_settings, ISettings import_document_settings,
            IEnumerable<string> files_to_import, IEnumerable<string> files_to_delete, string target_folder,
            out string returned_document_path, IDocumentReferenceCollection document_references);
    }

    public interface IJobOutputDocument : IActionProvider
    {
        ActionResult OutputDocument(IContext context, ISettings connection_settings, ISettings output_settings,
            string document_path, IDocumentReferenceCollection document_references, IDocumentInfo document_info);
    }

    public interface IKfiBrowse : IActionProvider
    {
        ActionResult FieldReturnsHiddenData(IContext context, ISettings connection_settings, ISettings kfi_field_settings, out bool returns_hidden_data);
        ActionResult GetKfiFieldType(IContext context, ISettings connection_settings, ISettings kfi_field_settings, out KfiFieldTypes field_type);
        ActionResult ShowBrowseDialog(IContext context, ISettings connection_settings, ISettings kfi_field_settings,
            List<string> display_values, List<string> hidden_values);
    }

    public interface IUploadDocument : IActionProvider
    {
        ActionResult GetBuiltinUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSetDefinition upload_field_set);
        ActionResult GetCustomUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet current_field_set, ICustomFields custom_fields);
        ActionResult BrowseStaticFieldValue(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet current_field_set, string field_name, ref string field_value);
        ActionResult UploadDocument(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet upload_field_set,
            string document_path, string index_file_path, IDocumentReferenceCollection document_references, IDocumentInfo document_info);
    }
}

namespace PriraTor.Connectors.Sdk.Client.Services
{
    /// <summary>
    /// What every desktop action has: its own setting definitions.
    /// </summary>
    public interface IActionProvider
    {
        bool SettingDefinitions(IContext context, ISettings action_settings);
    }
}

namespace PriraTor.Connectors.Sdk.Client.Actions
{
    public enum KfiFieldTypes
    {
        Text,
    }

    public interface IDocumentInfo
    {
    }

    /// <summary>
    /// Raised when the user presses a setting's browse button; the handler sets NewValue, or
    /// Cancel to keep the old value.
    /// </summary>
    public class SettingBrowsingEventArgs : EventArgs
    {
        public IContext Context { get; set; }
        public ISettings ConnectionSettings { get; set; }
        public ISettings ActionSettings { get; set; }
        public ISetting CurrentSetting { get; set; }
        public string NewValue { get; set; }
        public bool Cancel { get; set; }
    }
}

namespace PriraTor.Connectors.Sdk.Client.Actions.Upload
{
    public enum ValueRequiredTypes
    {
        NotRequired,
        AlwaysRequired,
    }

    public interface IFieldSetDefinition
    {
        string[] AvailableFieldTypes { get; set; }
        bool AllowArbitraryFieldNameEntry { get; set; }
        void AddField(string name, string label, bool required, string[] allowed_field_types, string default_field_type,
            int max_field_length, int max_value_length, ValueRequiredTypes value_required_type, bool ignore_field_if_no_value);
    }
}

namespace PriraTor.Connectors.Sdk.Client.Tools
{
    public enum WindowStartupLocation
    {
        CenterOwner,
    }

    public static class DialogHelper
    {
        /// <summary>
        /// Shows the form modally over the owner and returns its DialogResult.
        /// </summary>
        public static DialogResult ShowDialog(IContext context, Form form, ISetting form_position, IWin32Window owner,
            WindowStartupLocation startup_location = WindowStartupLocation.CenterOwner)
        {
            form.StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
            return form.ShowDialog(owner);
        }
    }
}
