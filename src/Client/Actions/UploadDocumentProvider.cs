/*
 * Uploads a document to a WebDAV collection and writes chosen field values as WebDAV properties on
 * the new resource. The nested Settings class defines the built-in fields: collection path, name
 * and four DAV properties. It reads their values from the field set and converts them, plus any
 * user-added fields, into PropValue entries. BrowseStaticFieldValue lets the user pick the
 * collection path with BrowseFolders and stores it as a relative path. UploadDocument gives the
 * configured name the source file's extension, resolves the collection to a full remote path,
 * uploads with the properties and records the returned value as the DOCID reference.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Client.Actions.Upload;
using PriraTor.Connectors.Sdk.Client.Tools;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.WebDav.Library;
using PriraTor.Connectors.WebDav.Library.Models;
using PriraTor.Connectors.WebDav.UI.Forms;

namespace PriraTor.Connectors.WebDav.Client.Actions
{
	[ActionDescriptor("UploadDocument", "Upload Document", Description = "Upload a New Document or Revised Document.")]
	internal class UploadDocumentProvider : IUploadDocument
	{
		private class Settings
		{
			public const string FORM_POSITION = "FormPosition";

			/// <summary>
			/// Built-in field names; LoadUploadProps leaves these out of the custom properties, so
			/// Collection Path and Name are never sent as properties and the four DAV fields are
			/// sent only once.
			/// </summary>
			public static readonly string[] FIELD_NAMES = {
				FIELD_NAME_COLLECTION_PATH,
				FIELD_NAME_NAME,
				FIELD_NAME_AUTHOR,
				FIELD_NAME_DESCRIPTION,
				FIELD_NAME_DISPLAYNAME,
				FIELD_NAME_ISHIDDEN,
			};

			public const string FIELD_NAME_COLLECTION_PATH = "Collection Path";
			public const string FIELD_NAME_NAME = "Name";
			public const string FIELD_NAME_AUTHOR = "DAV:author";
			public const string FIELD_NAME_DESCRIPTION = "DAV:description";
			public const string FIELD_NAME_DISPLAYNAME = "DAV:displayname";
			public const string FIELD_NAME_ISHIDDEN = "DAV:ishidden";

			/// <summary>
			/// Types offered for user-added fields; the built-in string fields are limited to
			/// SYSTEM_FIELD_TYPES.
			/// </summary>
			public static readonly string[] FIELD_TYPES = {
				FIELD_TYPE_STRING,
				FIELD_TYPE_BOOLEAN,
				FIELD_TYPE_DATE_TIME,
			};

			public static readonly string[] SYSTEM_FIELD_TYPES = {
				FIELD_TYPE_STRING,
			};

			public const string FIELD_TYPE_STRING = "String";
			public const string FIELD_TYPE_BOOLEAN = "Boolean";
			public const string FIELD_TYPE_DATE_TIME = "DateTime";


			public IFieldSet ActionFieldSet { get; }

			public ISetting FormPosition { get; }

			public string CollectionPath => GetFieldValue(FIELD_NAME_COLLECTION_PATH);
			public string Name => GetFieldValue(FIELD_NAME_NAME);
			public string Author => GetFieldValue(FIELD_NAME_AUTHOR);
			public string Description => GetFieldValue(FIELD_NAME_DESCRIPTION);
			public string DisplayName => GetFieldValue(FIELD_NAME_DISPLAYNAME);
			/// <summary>
			/// Null when the field is ignored, so no property is written. Otherwise any value
			/// starting with "Y", "1" or "T" is true, with a case-sensitive check: "Yes" gives
			/// true, "yes" gives false, and an empty value gives false, not null.
			/// </summary>
			public bool? IsHidden
			{
				get
				{
					var bool_string = GetFieldValue(FIELD_NAME_ISHIDDEN);
					if (bool_string == null)
					{
						return null;
					}
					return bool_string.StartsWith("Y") || bool_string.StartsWith("1") ||
					       bool_string.StartsWith("T");
				}
			}

			/// <summary>
			/// Null means the field is ignored; an empty value is replaced by default_value, ""
			/// here. So a field that is not ignored but has no value yields "", and LoadUploadProps
			/// still sends it as an empty property.
			/// </summary>
			private string GetFieldValue(string field_name, string default_value = "")
			{
				if (ActionFieldSet.Fields[field_name].IsIgnored)
				{
					return null;
				}

				var field_value = ActionFieldSet.Fields[field_name].Value;
				if (string.IsNullOrEmpty(field_value))
				{
					field_value = default_value;
				}
				return field_value;
			}

            public Settings(ISettings action_settings, IFieldSet action_field_set)
			{
				ActionFieldSet = action_field_set;

				FormPosition = action_settings[FORM_POSITION];
			}

			/// <summary>
			/// The built-in DAV properties come first in a fixed order, then the custom fields in
			/// field-set order.
			/// </summary>
			public List<PropValue> LoadUploadProps()
			{
				var props = new List<PropValue>();

				if (DisplayName != null)
				{
					props.Add(new PropValue("D:displayname", DisplayName));
				}
				if (Description != null)
				{
					props.Add(new PropValue("D:description", Description));
				}
				if (Author != null)
				{
					props.Add(new PropValue("D:author", Author));
				}
				if (IsHidden != null)
				{
					props.Add(new PropValue("D:ishidden",
						IsHidden == true ? "1" : "0"));
				}

				// A custom field is any field that is not built in and not ignored.
				// ConvertFieldToProp returns null for a DateTime value that does not parse, and
				// NonNull is applied to those results before the list is built.
				var custom_props = ActionFieldSet.Fields
					.Where(x => !FIELD_NAMES.Contains(x.Name))
					.Where(x => !x.IsIgnored)
					.Select(ConvertFieldToProp)
					.NonNull()
					.ToList();

				props.AddRange(custom_props);

				return props;
			}

			/// <summary>
			/// Converts by the field's selected type and keeps the field's name as the property
			/// name. Boolean uses the same Y/T/1 prefix test as IsHidden, so "True" gives "1" and
			/// "no" gives "0". DateTime is parsed with the current culture and rewritten in 24-hour
			/// form, so 5:06 PM becomes 17:06:00 after the date.
			/// </summary>
			public PropValue ConvertFieldToProp(ITargetField field)
			{
				string prop_value;
				switch (field.SelectedType)
				{
					case FIELD_TYPE_BOOLEAN:
						var bool_value = field.Value.StartsWith("Y") || field.Value.StartsWith("T") || field.Value.StartsWith("1");
						prop_value = bool_value ? "1" : "0";
						break;
					case FIELD_TYPE_DATE_TIME:
						if (DateTime.TryParse(field.Value, out var datetime))
						{
							prop_value = datetime.ToString("yyyy-MM-dd HH:mm:ss");
						}
						else
						{
							prop_value = null;
						}
						break;
					case FIELD_TYPE_STRING:
					// Unknown types fall through and are sent as the raw string.
					default:
						prop_value = field.Value;
						break;
				}

				if (prop_value == null)
				{
					return null;
				}

				return new PropValue(field.Name, prop_value);
			}

			public static bool SettingDefinitions(IContext context, ISettings upload_settings)
			{
				upload_settings.AddTextSetting(FORM_POSITION, "Form Position");

				upload_settings[FORM_POSITION].Visible = false;

				return true;
			}
			public static ActionResult GetBuiltinUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSetDefinition upload_field_set)
			{
				// Arbitrary field names let users add fields beyond the built-ins, and
				// LoadUploadProps turns those into custom properties.
				upload_field_set.AvailableFieldTypes = FIELD_TYPES;
				upload_field_set.AllowArbitraryFieldNameEntry = true;

				upload_field_set.AddField(
					name: FIELD_NAME_NAME,
					label: "",
					required: false,
					allowed_field_types: SYSTEM_FIELD_TYPES,
					default_field_type: FIELD_TYPE_STRING,
					max_field_length: 255, // should really be 256, but some WebDAV systems are one off
					max_value_length: 255,
					value_required_type: ValueRequiredTypes.NotRequired,
					ignore_field_if_no_value: false);

				// Collection Path is the only built-in field marked required, with AlwaysRequired.
				upload_field_set.AddField(
					name: FIELD_NAME_COLLECTION_PATH,
					label: "",
					required: true,
					allowed_field_types: SYSTEM_FIELD_TYPES,
					default_field_type: FIELD_TYPE_STRING,
					max_field_length: 0, // zero dictates no limit
					max_value_length: 0, // zero dictates no limit
					value_required_type: ValueRequiredTypes.AlwaysRequired,
					ignore_field_if_no_value: true);

				upload_field_set.AddField(
					name: FIELD_NAME_AUTHOR,
					label: "",
					required: false,
					allowed_field_types: SYSTEM_FIELD_TYPES,
					default_field_type: FIELD_TYPE_STRING,
					max_field_length: 255,
					max_value_length: 255,
					value_required_type: ValueRequiredTypes.NotRequired,
					ignore_field_if_no_value: false);

				upload_field_set.AddField(
					name: FIELD_NAME_DESCRIPTION,
					label: "",
					required: false,
					allowed_field_types: SYSTEM_FIELD_TYPES,
					default_field_type: FIELD_TYPE_STRING,
					max_field_length: 255,
					max_value_length: 255,
					value_required_type: ValueRequiredTypes.NotRequired,
					ignore_field_if_no_value: false);

				upload_field_set.AddField(
					name: FIELD_NAME_DISPLAYNAME,
					label: "",
					required: false,
					allowed_field_types: SYSTEM_FIELD_TYPES,
					default_field_type: FIELD_TYPE_STRING,
					max_field_length: 255,
					max_value_length: 255,
					value_required_type: ValueRequiredTypes.NotRequired,
					ignore_field_if_no_value: false);

				// IsHidden accepts only the Boolean type, which matches the prefix parsing in the
				// IsHidden property.
				upload_field_set.AddField(
					name: FIELD_NAME_ISHIDDEN,
					label: "",
					required: false,
					allowed_field_types: new[] { FIELD_TYPE_BOOLEAN },
					default_field_type: FIELD_TYPE_BOOLEAN,
					max_field_length: 0, // zero dictates no limit
					max_value_length: 0, // zero dictates no limit
					value_required_type: ValueRequiredTypes.NotRequired,
					ignore_field_if_no_value: false);


				return ActionResult.Success;
			}
		}


		
		private readonly Connector _connector;

		public UploadDocumentProvider(Connector connector)
		{
			_connector = connector;
		}

        public bool SettingDefinitions(IContext context, ISettings upload_settings)
        {
	        return Settings.SettingDefinitions(context, upload_settings);
		}

		public ActionResult GetBuiltinUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSetDefinition upload_field_set)
		{
			return Settings.GetBuiltinUploadFields(context, connection_settings, upload_settings, upload_field_set);
		}

		public ActionResult GetCustomUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet current_field_set, ICustomFields custom_fields)
		{
			// Returning Cancel here means no custom fields are offered.
			return ActionResult.Cancel;
		}

		public ActionResult BrowseStaticFieldValue(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet current_field_set, string field_name, ref string field_value)
		{
			try
			{
				var settings = new Settings(upload_settings, current_field_set);
				var connection = new Connector.Settings(connection_settings);

				if (!_connector.CreateClient(context, connection_settings, out var client))
				{
					return ActionResult.Failure;
				}

				// Only Collection Path has a browse form; other field names get Cancel, though a
				// client has already been created for them.
				if (field_name == Settings.FIELD_NAME_COLLECTION_PATH)
				{
					using (var browse_folders = new BrowseFolders(client, connection.Server, true, true))
					{
						context.LogDebugMessage(LogLevel.Debug, "Showing WebDAV browse form");

						if (DialogHelper.ShowDialog(context, browse_folders, settings.FormPosition, context.OwnerWindow) ==
						    DialogResult.OK)
						{
							// Stores the relative path, which UploadDocument later passes to
							// GetFullRemotePath.
							field_value = browse_folders.SelectedItem.RelativePath;
							return ActionResult.Success;
						}
					}

				}

				return ActionResult.Cancel;
			}
			catch (Exception ex)
			{
				context.LogException(LogLevel.Error, ex);
				context.LogUserErrorMessage($"BrowseStaticFieldValue Ex: {ex.Message}");
				return ActionResult.Failure;
			}
		}

		public ActionResult UploadDocument(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet upload_field_set, string document_path, string index_file_path, IDocumentReferenceCollection document_references, IDocumentInfo document_info)
		{

			try
			{
				var settings = new Settings(upload_settings, upload_field_set);
				
				var custom_props = settings.LoadUploadProps();

				var extension = Path.GetExtension(document_path);
				// Path.ChangeExtension swaps or adds the source extension: Name "Invoice" or
				// "Invoice.txt" with document "C:\scan\a.pdf" both give "Invoice.pdf". A null or
				// empty Name passes through unchanged and is caught by the fallback below.
				var filename = Path.ChangeExtension(settings.Name, extension);

				if (!_connector.CreateClient(context, connection_settings, out var client))
				{
					return ActionResult.Failure;
				}

				// Only a warning: the upload goes on, and the empty or null collection path is
				// passed to GetFullRemotePath.
				if (string.IsNullOrEmpty(settings.CollectionPath))
				{
					context.LogDebugMessage(LogLevel.Warning, "The collection path was not specified");
				}

				if (string.IsNullOrEmpty(filename))
				{
					// Falls back to the source file's own name, "a.pdf" in the example above.
					filename = Path.GetFileName(document_path);
				}

				var collection_full_path = client.GetFullRemotePath(settings.CollectionPath);

				context.LogDebugMessage(LogLevel.Debug, $"Attempting to upload document to path: {collection_full_path}");
				
				var uploadResponse = client.UploadFile(document_path, collection_full_path, filename, custom_props);
				

				if (uploadResponse.Success)
				{
					// Whatever value the upload response returns is used as the document id.
					var file_id = uploadResponse.Value;

					context.LogDebugMessage(LogLevel.Debug, $"Successfully uploaded file to WebDAV Server");
					context.LogDebugMessage(LogLevel.Extended, $"Adding document reference: DocumentId={file_id}");

					document_references.Add("DOCID", "Document ID", file_id, file_id, file_id, DocumentReferenceTypes.DocumentId);

					return ActionResult.Success;
				}

				// A failed upload is reported to the user with the server's error message and
				// yields Failure.
				context.LogUserErrorMessage($"Unable to save document to WebDAV Server! - {uploadResponse.ErrorMessage}");

				return ActionResult.Failure;
			}
			catch (Exception ex)
			{
				context.LogException(LogLevel.Error, ex);
				context.LogUserErrorMessage($"UploadDocument Ex: {ex.Message}");
				return ActionResult.Failure;
			}
		}


	}
}
