using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Client.Tools;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.WebDav.Library;
using PriraTor.Connectors.WebDav.Library.Models;
using PriraTor.Connectors.WebDav.UI.Forms;

namespace PriraTor.Connectors.WebDav.Client.Actions
{
    [ActionDescriptor("ImportDocument", "Import Document", Description = "Import a Document for processing.")]
    internal class JobImportDocumentProvider : IJobImportDocument
    {
        private readonly Connector _connector;
		private static readonly string[] IMPORT_FILE_TYPES = {"bmp", "gif", "jpg", "jp2", "tif", "tiff", "pdf", "png"};
		private const string FORM_POSITION = "FormPosition";
		public JobImportDocumentProvider(Connector connector)
        {
            _connector = connector;
        }
        public bool SettingDefinitions(IContext context, ISettings import_document_settings)
        {
	        // The only setting is the hidden form-position value handed to
	        // DialogHelper.ShowDialog.
	        import_document_settings.AddTextSetting(FORM_POSITION, "Form Position");

	        import_document_settings[FORM_POSITION].Visible = false;

	        return true;
		}

        public ActionResult ImportDocument(IContext context, ISettings connection_settings,
            ISettings import_document_settings, IEnumerable<string> files_to_import,
            IEnumerable<string> files_to_delete, string target_folder, out string returned_document_path,
            IDocumentReferenceCollection document_references)
        {
            // Assigned first so the out parameter is set on every return path, including the
            // catch.
            returned_document_path = null;
            try
            {
                if (!_connector.CreateClient(context, connection_settings, out var client))
                {
                    return ActionResult.Failure;
                }

                // The selection is copied out of the using block, so the form is disposed before
                // the download starts.
                NodeInfo selected_node = null;
                var selected = false;

                var connection = new Connector.Settings(connection_settings);

                var form_position_setting = import_document_settings[FORM_POSITION];

                using (var browse_folders = new BrowseFolders(client, connection.Server, false, true))
                {
	                context.LogDebugMessage(LogLevel.Debug, "Showing WebDAV browse form");

	                if (DialogHelper.ShowDialog(context, browse_folders, form_position_setting, context.OwnerWindow) ==
	                    DialogResult.OK)
	                {
		                selected_node = browse_folders.SelectedItem;
		                selected = true;
	                }
                }
                
                if (selected)
                {
	                // The local name comes from the last segment of the relative path: relative
	                // "docs/report.pdf" with target_folder "C:\in" gives "report.pdf" and then
	                // "C:\in\report.pdf".
	                var filename = Path.GetFileName(selected_node.RelativePath);

	                returned_document_path = Path.Combine(target_folder, filename);

	                context.LogDebugMessage(LogLevel.Debug, $"Attempting to download remote file: {selected_node.RelativePath}");

	                // The download uses the full remote path, while the local name comes from the
	                // relative path.
	                var downloadResponse = client.DownloadFile(selected_node.FullPath, returned_document_path);

	                if (downloadResponse.Success)
	                {
		                context.LogDebugMessage(LogLevel.Debug, $"Successfully downloaded file");

		                // The same remote full path fills all three value arguments of the DOCID
		                // reference.
		                document_references.Add("DOCID", "Document ID", selected_node.FullPath, selected_node.FullPath,
			                selected_node.FullPath, DocumentReferenceTypes.DocumentId);
						return ActionResult.Success;
	                }
	                
	                context.LogUserErrorMessage($"Unable to import document! - {downloadResponse.ErrorMessage}");
	                return ActionResult.Failure;
				}
	            // Reached only when the form did not return OK.
	            return ActionResult.Cancel;
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Error, ex);
                context.LogUserErrorMessage($"ImportDocument Ex: {ex.Message}");
                return ActionResult.Failure;
            }
        }
    }
}
