/*
 * Writes a job's output document to the WebDAV server. It either overwrites the document imported
 * earlier in the same job as a new version, or lets the user choose a destination folder in a
 * browse dialog. It then uploads the file and records the returned URL as a document reference.
 * SettingDefinitions must run first: it hooks OnBrowseSetting to the settings' browse event and
 * defines FormPosition and DefaultPath. Browsing DefaultPath stores a server-relative path, which
 * OutputDocument expands with GetFullRemotePath before opening the dialog. Clients come from the
 * connector's CreateClient. Results are Success, Error, or NotComplete when the user cancels the
 * browse.
 */
using System;
using System.Linq;
using System.IO;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Client.Tools;
using PriraTor.Connectors.WebDav.UI.Forms;
using System.Windows.Forms;
using PriraTor.Connectors.Sdk.Client.Services;
using PriraTor.Connectors.WebDav.Library;
using PriraTor.Connectors.WebDav.Library.Models;

namespace PriraTor.Connectors.WebDav.Client
{
    [ActionDescriptor("OutputDocument", "Output Document",
        Description = "Output a Document without Upload mapping.")]
    internal class JobOutputDocumentProvider : IJobOutputDocument, IActionProvider
    {

        #region Properties

        /// <summary>
        /// Used only to obtain WebDavClient instances through CreateClient.
        /// </summary>
        private readonly Connector _connector;

        #endregion

        #region Constructor

        public JobOutputDocumentProvider(Connector connector)
        {
            _connector = connector;
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Only the DefaultPath setting is handled. For any other browsed setting the handler
        /// returns without touching NewValue or Cancel. Any exception cancels the browse after
        /// being logged and shown to the user.
        /// </summary>
        protected void OnBrowseSetting(object sender, SettingBrowsingEventArgs e)
        {
            try
            {
                var settings = new Settings(e.ActionSettings);
                // Only Server is read from these connection values, as the folder where the browse
                // dialog opens.
                var connection = new Connector.Settings(e.ConnectionSettings);

                //Create a new Client but don't make a Connection.
                WebDavClient client = null;
                // CreateClient has already logged the reason, so the browse is simply cancelled.
                if (!_connector.CreateClient(e.Context, e.ConnectionSettings, out client))
                {
                    e.Cancel = true;
                    return;
                }

                // The stored value is the path relative to the server, which OutputDocument expands
                // with GetFullRemotePath.
                if (e.CurrentSetting.Id == Settings.DEFAULT_PATH)
                {
                    using (var f = new BrowseFolders(client, connection.Server, true, false))
                    {
                        e.Context.LogDebugMessage(LogLevel.Verbose, "Showing WebDAV browse form");
                        if (DialogHelper.ShowDialog(e.Context,
                            f,
                            settings.FormPosition,
                            e.Context.OwnerWindow,
                            WindowStartupLocation.CenterOwner) == DialogResult.OK)
                        {
                            // Stores the server-relative path, for example "/docs/reports", rather
                            // than the full URL. This keeps the setting valid if the Server
                            // setting later changes.
                            e.NewValue = f.SelectedItem.RelativePath;
                        }
                        else
                        {
                            // A cancelled dialog leaves the previous DefaultPath value in place.
                            e.Cancel = true;
                        }

                    }
                }

            }
            catch (Exception ex)
            {
                e.Context.LogException(LogLevel.Error, ex);
                e.Context.LogUserErrorMessage("OnBrowseSetting Ex: " + ex.Message);
                e.Cancel = true;
            }
        }

        #endregion

        #region IJobOutputDocument Members

        public bool SettingDefinitions(IContext context, ISettings output_settings)
        {
            output_settings.SettingBrowsing += OnBrowseSetting;
            return Settings.SettingDefinitions(context, output_settings);
        }

        /// <summary>
        /// Flow: build a client, decide whether to overwrite the previous document or browse for a
        /// folder, upload, then add the reference. A client failure returns Error before any prompt
        /// is shown.
        /// </summary>
        public ActionResult OutputDocument(
            IContext context,
            ISettings connection_settings,
            ISettings output_settings,
            string document_path,
            IDocumentReferenceCollection document_references,
            IDocumentInfo document_info)
        {
            try
            {
                var settings = new Settings(output_settings);

                string save_path = null;
                bool do_save = false;
                bool new_version = false;
                // An empty string means there is no earlier document, which skips the new-version
                // prompt.
                string previous_document_id = "";

                //Create a new Client but don't make a Connection.
                WebDavClient client = null;
                if (!_connector.CreateClient(context, connection_settings, out client))
                {
                    return ActionResult.Error;
                }

                // Only the first previous reference is considered. Its InternalValue is used
                // directly as the remote path to overwrite.
                if (context.PreviousDocumentReferences.Count > 0)
                    previous_document_id = context.PreviousDocumentReferences[0].InternalValue; //Document_ID
                
                // The Yes/No prompt appears only when a previous id exists. Answering No leaves
                // new_version false and falls through to the browse dialog.
                if(!String.IsNullOrEmpty(previous_document_id))
                    new_version = MessageBox.Show("Do you want to save this as a new version of the document you just imported from WebDAV?" + 
                        " (Yes, or No to save as a new document)", "", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
                if(new_version)
                {
                    do_save = true;
                    // The target is the existing file itself. UploadFile finds that GetPath
                    // succeeds on a non-collection and sends the PUT to that URL, replacing the
                    // file.
                    save_path = previous_document_id;
                }else
                {
                    // Example: DefaultPath "/docs/out" with Server S becomes S + "/docs/out",
                    // because GetFullRemotePath strips the leading slash before joining.
                    string path = client.GetFullRemotePath(settings.DefaultPath);
                    context.LogDebugMessage(LogLevel.Verbose, "Showing WebDAV browse form");
                    context.LogDebugMessage(LogLevel.Verbose, "Using default remote path: " + path);
                    using (var f = new BrowseFolders(client, path, true, true))
                    {
                        context.LogDebugMessage(LogLevel.Verbose, "Showing WebDAV browse form");
                        if (DialogHelper.ShowDialog(context,
                            f,
                            settings.FormPosition,
                            context.OwnerWindow,
                            WindowStartupLocation.CenterOwner) == DialogResult.OK)
                        {
                            // The full path is kept here, not the relative one, because UploadFile
                            // works on full URLs. A cancelled dialog leaves do_save false, which
                            // leads to NotComplete.
                            save_path = f.SelectedItem.FullPath;
                            do_save = true;
                        }
                    }
                }
                

                if (do_save)
                {
                    // The file name is appended only when save_path names a folder. When
                    // overwriting a previous document, UploadFile ignores it.
                    var filename = Path.GetFileName(document_path);

                    context.LogDebugMessage(LogLevel.Verbose, "Attempting to save document to: " + save_path);
                    // Passing null properties means UploadFile sends no PROPPATCH request.
                    WebDavClientResult<string> result = client.UploadFile(document_path, save_path, filename, null);
                    if (result.Success)
                    {
                        // The id is the uploaded resource's full unescaped URL. The new-version
                        // branch reads this same value from PreviousDocumentReferences in a later
                        // job.
                        var document_id = result.Value;

                        context.LogDebugMessage(LogLevel.Verbose, "Successfully saved file to WebDAV Server");

                        context.LogDebugMessage(LogLevel.Debug, "Adding document reference: DocumentId=" + document_id);
                        // The same id fills all three value arguments of the reference.
                        document_references.Add("DOCID", "Document ID",
                            document_id, document_id, document_id, DocumentReferenceTypes.Document);

                        return ActionResult.Success;
                    }
                    else
                    {
                        context.LogUserErrorMessage("Unable to save document to WebDAV Server! - " + result.ErrorMessage);
                        return ActionResult.Error;
                    }
                }
                else
                {
                    //If no selection and/or no information retrieved, then just click cancel button.
                    return ActionResult.NotComplete;
                }
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Error, ex);
                context.LogUserErrorMessage("OutputDocument Ex: " + ex.Message);
                return ActionResult.Error;
            }
        }

        #endregion

        #region Settings Class

        /// <summary>
        /// Action-level settings. FormPosition is kept as the whole ISetting and passed to
        /// DialogHelper.ShowDialog, while DefaultPath is read as its string value.
        /// </summary>
        class Settings
        {
            public const string FORM_POSITION = "FormPosition";
            public ISetting FormPosition { get; }
            public const string DEFAULT_PATH = "DefaultPath";
            public string DefaultPath { get; }

            public Settings(ISettings action_settings)
            {
                FormPosition = action_settings[FORM_POSITION];
                DefaultPath = action_settings[DEFAULT_PATH].Value;
            }

            public static bool SettingDefinitions(
                IContext context, 
                ISettings output_settings)
            {

                // Defined without validation and hidden at the end of this method, so the user
                // never edits it on the settings form.
                output_settings.AddTextSetting(FORM_POSITION, "Form Position", "",
                    ConnectorTextBoxValidations.None);

                // A browse setting raises SettingBrowsing, which is handled by OnBrowseSetting
                // once it has been hooked in SettingDefinitions.
                output_settings.AddBrowseSetting(DEFAULT_PATH, "Default Path", 
                    "Choose the default path to show in the WebDAV browse form.");

                output_settings[FORM_POSITION].Visible = false;

                return true;
            }
        }

        #endregion
    }
}
