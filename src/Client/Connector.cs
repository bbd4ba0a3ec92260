/*
 * Supplies the connector's identity, declares the three connection settings (server URL, username
 * and password), registers the four action providers, and builds WebDavClient instances for those
 * providers. Each provider is constructed with this connector and later calls CreateClient with
 * the connection settings, which reads them back through the nested Settings class. The keys
 * written in SettingDefinitions must therefore match the keys read in the Settings constructor.
 * Heartbeat, Load and Unload do no work and always report success.
 */
using System;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.WebDav.Client.Actions;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.WebDav.Library;

namespace PriraTor.Connectors.WebDav.Client
{
    public class Connector : IConnector
    {
        #region Internal and Private Classes

        /// <summary>
        /// Reads the connection values by key, and also defines those keys for the host. The same
        /// constants serve both sides, so definition and reading cannot drift apart.
        /// </summary>
        public class Settings
        {
            #region Constant members

            /// <summary>
            /// Each key string is also passed as the setting's display label in SettingDefinitions.
            /// </summary>
            const string SERVER = "Server";
            const string USERNAME = "Username";
            const string PASSWORD = "Password";

            #endregion

            #region Properties

            public string Server { get; set; }
            public string Username { get; set; }
            public string Password { get; set; }
            #endregion

            #region Constructor

            /// <summary>
            /// Reads all three values through the indexer, so it expects the settings to have been
            /// defined by SettingDefinitions.
            /// </summary>
            public Settings(ISettings action_settings)
            {
                Server = action_settings[SERVER].Value;
                Username = action_settings[USERNAME].Value;
                Password = action_settings[PASSWORD].Value;
            }

            /// <summary>
            /// The context is not used, and the method returns true unconditionally.
            /// </summary>
            public static bool SettingDefinitions(IContext context, ISettings setting_definitions)
            {

                setting_definitions.AddTextSetting(SERVER, SERVER, "Enter the WebDAV server's URL");
                setting_definitions.AddTextSetting(USERNAME, USERNAME, "Enter the WebDAV Username");
                setting_definitions.AddPasswordSetting(PASSWORD, PASSWORD, "Enter the WebDAV Password");

                return true;
            }

            #endregion
        }

        #endregion
        #region Properties

        /// <summary>
        /// A unique identifier used by the PriraTor Core system to identify the
        /// connector application.
        /// </summary>
        public string Id { get; } = "WebDav";
        
        /// <summary>
        /// The display name of the connector shown in the PriraTor Core
        /// applications
        /// </summary>
        public string DisplayName { get; } = "WebDAV";
        
        /// <summary>
        /// An arbitrary description to identify the connector's funciton
        /// </summary>
        public string Description { get; } = "WebDAV Connector";
        
        /// <summary>
        /// If provided then this is the path that the connector documentation
        /// is available on disk to the Admin application. Generally this is
        /// in the form of a htm or html document.
        /// </summary>
        public string DocumentationPath { get; }
        #endregion

        #region IConnector interface
        public void RegisterActions(IContext context, IConnectorActions actions)
        {
            // Each registration passes a factory lambda, so every provider is built with this
            // connector and can call CreateClient.
            actions.RegsiterType<IJobImportDocument, JobImportDocumentProvider>(() => new JobImportDocumentProvider(this));
            actions.RegsiterType<IJobOutputDocument, JobOutputDocumentProvider>(() => new JobOutputDocumentProvider(this));            
            actions.RegsiterType<IKfiBrowse, DocumentAndFolderBrowseProvider>(() => new DocumentAndFolderBrowseProvider(this));
            actions.RegsiterType<IUploadDocument, UploadDocumentProvider>(() => new UploadDocumentProvider(this));
        }

        public bool SettingDefinitions(IContext context, ISettings setting_definitions)
        {
            return Settings.SettingDefinitions(context, setting_definitions);
        }
        #endregion

        #region IConnector Members

        ActionResult IConnector.Heartbeat(IContext context)
        {
            return ActionResult.Success;
        }

        ActionResult IConnector.Load(IContext context)
        {
            return ActionResult.Success;
        }

        ActionResult IConnector.Unload(IContext context)
        {
            return ActionResult.Success;
        }

        /// <summary>
        /// Returns false and leaves client null when building the settings or the connection
        /// parameters throws. The exception goes to both the log and the user message. No request
        /// is sent here; the client only holds the parameters until one of its methods runs.
        /// </summary>
        internal bool CreateClient(IContext context, ISettings connection_settings, out WebDavClient client)
        {
            // Set the out argument to null
            client = null;

            try
            {
                var settings = new Connector.Settings(connection_settings);
                ConnectionParams connection_params = ConnectionParams.Create(settings.Server, settings.Username, settings.Password);

                // The context is passed as the client's ILogger, so the client's debug and
                // exception logging flow back into this context.
                client = new WebDavClient(connection_params, context);

                return true;
            }
            catch (Exception ex) 
            {
                context.LogException(LogLevel.Error, ex);
                context.LogUserErrorMessage("CreateClient Ex: " + ex.Message);
            }
            return false;
        }

        #endregion
    }   
}
