/*
 * Lets a user pick a WebDAV document or folder and returns its full path as the field's display
 * value. SettingDefinitions registers a hidden form-position setting and a browse setting for a
 * default path. It also hooks OnBrowseSetting to the settings' browse event, so choosing that
 * default path opens the same BrowseFolders form rooted at the server. ShowBrowseDialog builds a
 * client from the connection settings, opens the form at the stored default path, and writes the
 * chosen item's full path into the first display value. Both dialog paths log exceptions and
 * report them to the user instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Client.Tools;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.WebDav.UI.Forms;

namespace PriraTor.Connectors.WebDav.Client.Actions
{
	[ActionDescriptor("DocumentAndFolder", "Browse for Documents and Folders", Description = "Browse for documents and folders.")]
    internal class DocumentAndFolderBrowseProvider : IKfiBrowse
    {
	    /// <summary>
	    /// Typed view over this action's settings; the key constants are used both to register the
	    /// settings and to read them back, so the two must stay in step.
	    /// </summary>
	    private class Settings
	    {
		    public const string FORM_POSITION = "FormPosition";
		    public const string DEFAULT_PATH = "DefaultPath";

		    public ISetting FormPosition { get; }
		    public string DefaultPath { get; }

		    public Settings(ISettings action_settings)
		    {
			    FormPosition = action_settings[FORM_POSITION];
			    // The value is read once here, so a Settings instance does not see later edits to
			    // the setting.
			    DefaultPath = action_settings[DEFAULT_PATH].Value;
		    }

		    public static bool SettingDefinitions(IContext context, ISettings output_settings)
		    {
			    output_settings.AddTextSetting(FORM_POSITION, "Form Position");
			    output_settings.AddBrowseSetting(DEFAULT_PATH, "Default Path", "Choose the default path to show in the WebDAV browse form.");

			    // The form position is passed to DialogHelper.ShowDialog with each form but is
			    // hidden from the settings UI.
			    output_settings[FORM_POSITION].Visible = false;

			    return true;
		    }
	    }

		protected readonly Connector _connector;

	    public DocumentAndFolderBrowseProvider(Connector connector)
	    {
		    _connector = connector;
	    }

		public bool SettingDefinitions(IContext context, ISettings kfi_field_settings)
	    {
		    // C# events keep every subscription, so calling SettingDefinitions twice on the same
		    // settings object makes OnBrowseSetting run twice per browse.
		    kfi_field_settings.SettingBrowsing += OnBrowseSetting;

			return Settings.SettingDefinitions(context, kfi_field_settings);
	    }

	    public ActionResult FieldReturnsHiddenData(IContext context, ISettings connection_settings, ISettings kfi_field_settings, out bool returns_hidden_data)
	    {
		    returns_hidden_data = false;
		    return ActionResult.Success;
	    }

	    public ActionResult GetKfiFieldType(IContext context, ISettings connection_settings, ISettings kfi_field_settings, out KfiFieldTypes field_type)
	    {
		    field_type = KfiFieldTypes.Text;
		    return ActionResult.Success;
	    }

	    public ActionResult ShowBrowseDialog(IContext context, ISettings connection_settings, ISettings kfi_field_settings, List<string> display_values,
		    List<string> hidden_values)
	    {
		    try
		    {
			    var settings = new Settings(kfi_field_settings);

			    if (!_connector.CreateClient(context, connection_settings, out var client))
			    {
				    return ActionResult.Failure;
			    }

			    // Opens the form at the configured default path rather than the server root, which
			    // OnBrowseSetting uses.
			    using (var browse_folders = new BrowseFolders(client, settings.DefaultPath, true, true))
			    {
				    context.LogDebugMessage(LogLevel.Debug, "Showing WebDAV browse form");

				    if (DialogHelper.ShowDialog(context, browse_folders, settings.FormPosition, context.OwnerWindow) ==
				        DialogResult.OK)
				    {
					    context.LogDebugMessage(LogLevel.Debug,
						    $"Item returned = {browse_folders.SelectedItem.FullPath}");

					    // Writes into an existing slot, so display_values must already hold at
					    // least one element; an empty list throws ArgumentOutOfRangeException,
					    // which the catch turns into Failure.
					    display_values[0] = browse_folders.SelectedItem.FullPath;
					    return ActionResult.Success;
				    }
				    // Any dialog result other than OK, including closing the form, is reported as
				    // Cancel.
				    return ActionResult.Cancel;
			    }
		    }
		    catch (Exception ex)
		    {
			    context.LogException(LogLevel.Error, ex);
			    context.LogUserErrorMessage($"ShowBrowseDialog Ex: {ex.Message}");
			    return ActionResult.Failure;
		    }
	    }

		/// <summary>
		/// Runs for a browse on any setting of this action, but changes only DefaultPath; for other
		/// settings it still creates a client and leaves the event arguments as they were.
		/// </summary>
		protected void OnBrowseSetting(object sender, SettingBrowsingEventArgs e)
	    {
		    try
		    {
				var settings = new Settings(e.ActionSettings);
			    var connection = new Connector.Settings(e.ConnectionSettings);

				if (!_connector.CreateClient(e.Context, e.ConnectionSettings, out var client))
				{
					e.Cancel = true;
					return;
				}

			    if (e.CurrentSetting.Id == Settings.DEFAULT_PATH)
			    {
				    // Browses from the server root, since the default path is the value being
				    // chosen here.
				    using (var browse_folders = new BrowseFolders(client, connection.Server, true, false))
				    {
					    e.Context.LogDebugMessage(LogLevel.Debug, "Showing WebDAV browse form");

					    if (DialogHelper.ShowDialog(e.Context, browse_folders, settings.FormPosition, e.Context.OwnerWindow) == DialogResult.OK)
					    {
						    e.NewValue = browse_folders.SelectedItem.FullPath;
					    }
					    else
					    {
						    // Cancelling the form cancels the browse, so no new value is set.
						    e.Cancel = true;
					    }
				    }
			    }
			}
		    catch (Exception ex)
		    {
			    e.Context.LogException(LogLevel.Error, ex);
			    e.Context.LogUserErrorMessage($"OnBrowseSetting Ex: {ex.Message}");
			    e.Cancel = true;
		    }
		}
	}
}
