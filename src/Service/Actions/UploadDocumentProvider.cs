/*
 * Provides the upload action. It declares the fields a user can map, reads their values at upload
 * time and sends the document with WebDAV properties to a remote collection.
 * GetBuiltinUploadFieldsAsync registers the fixed fields and allows arbitrary extra field names.
 * UploadDocumentAsync wraps the supplied field set in the nested Settings class, which turns the
 * mapped fields into a PropValue list. It then gets a client from the connector, resolves the
 * collection path, uploads the file and records the returned ID as a document reference. Failures
 * come back as error ActionResults rather than exceptions.
 */
using PriraTor.Connectors.Sdk.Service;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Service.Actions;
using PriraTor.Connectors.Sdk.Service.Actions.Upload;
using PriraTor.Connectors.Sdk.Service.Authorisation;
using PriraTor.Connectors.WebDav.Library;
using PriraTor.Connectors.WebDav.Library.Models;
using PriraTor.Connectors.Sdk.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PriraTor.Connectors.WebDav.Service.Actions
{
	[ActionDescriptor("UploadDocument", "Upload Document", Description = "Upload a new document or revision.")]
    class UploadDocumentProvider : IUpload
    {
        /// <summary>
        /// Reads mapped values by field name. A field marked IsIgnored reads as null, meaning the
        /// property is not sent, while an empty value reads as "".
        /// </summary>
        class Settings
        {
            public const string FIELD_NAME_COLLECTION_PATH = "Collection Path";
            public const string FIELD_NAME_NAME = "Name";
            public const string FIELD_NAME_AUTHOR = "DAV:author";
            public const string FIELD_NAME_DESCRIPTION = "DAV:description";
            public const string FIELD_NAME_DISPLAYNAME = "DAV:displayname";
            public const string FIELD_NAME_ISHIDDEN = "DAV:ishidden";

            /// <summary>
            /// Fields named here are handled explicitly. Any other field that is not ignored is
            /// sent as a custom property by LoadUploadProps.
            /// </summary>
            public static readonly string[] FIELD_NAMES = new[] { FIELD_NAME_COLLECTION_PATH, FIELD_NAME_NAME, FIELD_NAME_AUTHOR, FIELD_NAME_DESCRIPTION, FIELD_NAME_DISPLAYNAME, FIELD_NAME_ISHIDDEN };

            public const string FIELD_TYPE_STRING = "String";
            public const string FIELD_TYPE_BOOLEAN = "Boolean";
            public const string FIELD_TYPE_DATE_TIME = "DateTime";

            public static readonly string[] FIELD_TYPES = new[] { FIELD_TYPE_STRING, FIELD_TYPE_BOOLEAN, FIELD_TYPE_DATE_TIME };

            public static readonly string[] SYSTEM_FIELD_TYPES = new[] { FIELD_TYPE_STRING };

            public IFieldSet ActionFieldSet { get; }

            public string CollectionPath
            {
                get
                {
                    return GetFieldValue(FIELD_NAME_COLLECTION_PATH);
                }
            }

            public string Name
            {
                get
                {
                    return GetFieldValue(FIELD_NAME_NAME);
                }
            }

            public string Author
            {
                get
                {
                    return GetFieldValue(FIELD_NAME_AUTHOR);
                }
            }

            public string Description
            {
                get
                {
                    return GetFieldValue(FIELD_NAME_DESCRIPTION);
                }
            }

            public string DisplayName
            {
                get
                {
                    return GetFieldValue(FIELD_NAME_DISPLAYNAME);
                }
            }

            public bool? IsHidden
            {
                get
                {
                    var value = GetFieldValue(FIELD_NAME_ISHIDDEN);

                    // The check is case-sensitive on the first character, so "Yes", "1" and "True"
                    // give true, while "yes" or an empty value give false. The result is null only
                    // when the field is ignored.
                    return value == null ? default(bool?) : (value.StartsWith("Y") || value.StartsWith("1") || value.StartsWith("T"));
                }
            }

            private string GetFieldValue(string field_name, string default_value = "")
            {
                // The IsIgnored check comes first, so an ignored field yields null even when it
                // carries a value.
                if (ActionFieldSet.Fields[field_name].IsIgnored)
                    return null;

                var value = ActionFieldSet.Fields[field_name].Value;

                if (string.IsNullOrEmpty(value))
                    value = default_value;

                return value;
            }

            public Settings(IFieldSet action_field_set)
            {
                ActionFieldSet = action_field_set;
            }

            public List<PropValue> LoadUploadProps()
            {
                var ret = new List<PropValue>();

                // These checks only exclude ignored fields; a mapped but empty field is still sent
                // as an empty property.
                if (this.DisplayName != null)
                    ret.Add(new PropValue("D:displayname", this.DisplayName));

                if (this.Description != null)
                    ret.Add(new PropValue("D:description", this.Description));

                if (this.Author != null)
                    ret.Add(new PropValue("D:author", this.Author));

                if (this.IsHidden != null)
                    ret.Add(new PropValue("D:ishidden", (this.IsHidden == true) ? "1" : "0"));

                // Custom properties keep the field name as entered as the property name.
                // ConvertFieldToProp returns null when a DateTime value cannot be parsed, and
                // NonNull is applied to its results before they are appended after the built-in
                // properties.
                var custom_properties = ActionFieldSet.Fields
                    .Where(x => (!FIELD_NAMES.Contains(x.Name)) && !x.IsIgnored)
                    .Select(ConvertFieldToProp)
                    .NonNull()
                    .ToList();

                ret.AddRange(custom_properties);

                return ret;
            }

            public PropValue ConvertFieldToProp(ITargetField field)
            {
                string value = null;

                switch (field.SelectedType)
                {
                    case FIELD_TYPE_BOOLEAN:
                        // "True" and "Yes" become "1"; "false" or "no" become "0", because the
                        // match is case-sensitive.
                        value = (field.Value.StartsWith("Y") || field.Value.StartsWith("T") || field.Value.StartsWith("1")) ? "1" : "0";
                        break;

                    case FIELD_TYPE_DATE_TIME:
                        DateTime dt;

                        // TryParse uses the current culture. A parsed value is rewritten in
                        // 24-hour year-month-day form; an unparseable value leaves value null, so
                        // no property is produced.
                        if (DateTime.TryParse(field.Value, out dt))
                            value = dt.ToString("yyyy-MM-dd HH:mm:ss");

                        break;

                    default:
                        value = field.Value;
                        break;
                }

                return (value == null) ? null : new PropValue(field.Name, value);
            }

            public static ActionResult GetBuiltinUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSetDefinition upload_field_set)
            {
                // Allowing arbitrary field names is what lets users add the custom properties that
                // LoadUploadProps picks up.
                upload_field_set.AvailableFieldTypes = Settings.FIELD_TYPES;

                upload_field_set.AllowArbitraryFieldNameEntry = true;

                upload_field_set.AddField(Settings.FIELD_NAME_NAME, "", false, Settings.SYSTEM_FIELD_TYPES, Settings.FIELD_TYPE_STRING, 255, 255, ValueRequiredTypes.NoValueRequired);
                // Collection Path is the only field whose value is required at validation, and the
                // only one passed true as the third argument.
                upload_field_set.AddField(Settings.FIELD_NAME_COLLECTION_PATH, "", true, Settings.SYSTEM_FIELD_TYPES, Settings.FIELD_TYPE_STRING, 0, 0, ValueRequiredTypes.ValueRequiredAtValidation);

                upload_field_set.AddField(Settings.FIELD_NAME_AUTHOR, "", false, Settings.SYSTEM_FIELD_TYPES, Settings.FIELD_TYPE_STRING, 255, 255, ValueRequiredTypes.NoValueRequired);
                upload_field_set.AddField(Settings.FIELD_NAME_DESCRIPTION, "", false, Settings.SYSTEM_FIELD_TYPES, Settings.FIELD_TYPE_STRING, 255, 255, ValueRequiredTypes.NoValueRequired);
                upload_field_set.AddField(Settings.FIELD_NAME_DISPLAYNAME, "", false, Settings.SYSTEM_FIELD_TYPES, Settings.FIELD_TYPE_STRING, 255, 255, ValueRequiredTypes.NoValueRequired);
                // The ishidden field is limited to the Boolean type, matching how IsHidden
                // interprets its value.
                upload_field_set.AddField(Settings.FIELD_NAME_ISHIDDEN, "", false, new[] { Settings.FIELD_TYPE_BOOLEAN }, Settings.FIELD_TYPE_BOOLEAN, 0, 0, ValueRequiredTypes.NoValueRequired);

                return new ActionResult(StatusCodes.Success);
            }
        }

        /// <summary>
        /// Supplies a fresh client for each upload through CreateClient.
        /// </summary>
        readonly Connector _connector;

        public UploadDocumentProvider(Connector connector)
        {
            _connector = connector;
        }

        public bool SettingDefinitions(IContext context, ISettings upload_settings)
        {
            return true;
        }

        /// <summary>
        /// There is no await, so this completes synchronously with the result of the static helper.
        /// </summary>
        public async Task<ActionResult> GetBuiltinUploadFieldsAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings upload_settings, IFieldSetDefinition upload_field_set, CancellationToken cancellation_token)
        {
            return Settings.GetBuiltinUploadFields(context, connection_settings, upload_settings, upload_field_set);
        }

        /// <summary>
        /// No custom fields are added; success is returned unconditionally.
        /// </summary>
        public async Task<ActionResult> GetCustomUploadFieldsAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings upload_settings, IFieldSet current_field_set, ICustomFields custom_fields, CancellationToken cancellation_token)
        {
            return new ActionResult(StatusCodes.Success);
        }
	   
        public async Task<ActionResult> UploadDocumentAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings upload_settings, IFieldSet upload_field_set, string document_path, string index_file_path, IDocumentReferenceCollection document_references, CancellationToken cancellation_token)
        {
            try
            {
                var settings = new Settings(upload_field_set);
                var upload_props = settings.LoadUploadProps();

                var ext = System.IO.Path.GetExtension(document_path);
                // With Name "Report" and document_path "C:\tmp\a.pdf", the result is "Report.pdf".
                // An empty Name stays "" and an ignored Name stays null, and both fall back to the
                // document's own file name below.
                var filename = System.IO.Path.ChangeExtension(settings.Name, ext);

                WebDavClient client;

                if (!_connector.CreateClient(context, connection_settings, out client).Success)
                {
                    context.LogDebugMessage(LogLevel.Error, "Error logging on");

                    return new ActionResult(StatusCodes.Error, "Error logging on");
                }

                // This only logs; the upload still proceeds with the empty or null path.
                if (string.IsNullOrEmpty(settings.CollectionPath))
                    context.LogDebugMessage(LogLevel.Error, "The collection path was not specified");

                if (string.IsNullOrEmpty(filename))
                    filename = System.IO.Path.GetFileName(document_path);

                var collection_full_path = client.GetFullRemotePath(settings.CollectionPath);

                context.LogDebugMessage(LogLevel.Debug, "Attempting to upload document to path: " + collection_full_path);

                // On success, the result's Value is the ID the server-side call reports for the
                // new document, and it is recorded below.
                var result = client.UploadFile(document_path, collection_full_path, filename, upload_props);

                if(result.Success)
                {
                    var document_id = result.Value;

                    context.LogDebugMessage(LogLevel.Debug, "Successfully uploaded file to WebDAV Server");

                    context.LogDebugMessage(LogLevel.Trace, "Adding document reference: DocumentId=" + document_id);

                    // The same ID is passed for all three value arguments under the "DOCID"
                    // reference key.
                    document_references.Add("DOCID", "Document ID", document_id, document_id, document_id, DocumentReferenceTypes.Original);

                    return new ActionResult(StatusCodes.Success);
                }
                
                return new ActionResult(StatusCodes.Error, "Unable to save document to WebDAV Server! - " + result.ErrorMessage);

            }
            catch (Exception ex)
            {
                // Any exception, including one from the field reads in Settings, is logged at Info
                // level, and its message is returned as the error.
                context.LogException(LogLevel.Info, ex);

                return new ActionResult(StatusCodes.Error, ex.Message);
            }
        }
    }
}
