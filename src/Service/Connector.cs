/*
 * Service-side connector. It defines the Server, Username and Password connection settings and
 * registers browse, download and upload providers, each built by a factory that hands it this
 * connector. The providers get a client through CreateClient. CreateClient reads the three
 * settings back through the nested Settings class, builds a WebDavClient with the context, and
 * returns the result of its connection test. The connection settings must therefore be defined and
 * valued before any action asks for a client.
 */
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Service;
using PriraTor.Connectors.WebDav.Library;
using PriraTor.Connectors.WebDav.Service.Actions;

namespace PriraTor.Connectors.WebDav.Service
{
    /// <summary>
    /// Entry point the server host loads; it registers the actions and supplies connection settings.
    /// </summary>
    public class Connector : IConnector
    {
        #region Internal and Private Classes

        /// <summary>
        /// Reads the three connection values using the same constant ids that its
        /// SettingDefinitions registers, so the ids defined and the ids read always match.
        /// </summary>
        public class Settings
        {
            #region Constant members

            /// <summary>
            /// Each constant serves as both the setting id and its label.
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
            /// The values are copied once, here. Changes to the settings made after construction
            /// are not seen by this object.
            /// </summary>
            public Settings(ISettings action_settings)
            {
                Server = action_settings[SERVER].Value;
                Username = action_settings[USERNAME].Value;
                Password = action_settings[PASSWORD].Value;
            }

            public static bool SettingDefinitions(IContext context, ISettings setting_definitions)
            {
                setting_definitions.AddTextSetting(SERVER, SERVER, "Enter the WebDAV server's URL");
                setting_definitions.AddTextSetting(USERNAME, USERNAME, "Enter the WebDAV Username");
                setting_definitions.AddPasswordSetting(PASSWORD, PASSWORD, "Enter the WebDAV Password");

                // Always returns true.
                return true;
            }

            #endregion
        }

        #endregion
        #region Properties

        public string Id { get; } = "WebDav";

        public string DisplayName { get; } = "WebDAV";

        public string Description { get; } = "WebDAV Connector";

        #endregion

        #region IConnector interface

        /// <summary>
        /// Each factory builds a new provider per request, all sharing this connector for
        /// CreateClient.
        /// </summary>
        public void RegisterActions(IContext context, IConnectorActions actions)
        {
            actions.RegsiterType<IBrowse, DocumentAndFolderBrowseProvider>(() => new DocumentAndFolderBrowseProvider(this));
            actions.RegsiterType<IDownload, DocumentDownloadProvider>(() => new DocumentDownloadProvider(this));
            actions.RegsiterType<IUpload, UploadDocumentProvider>(() => new UploadDocumentProvider(this));
        }

        public bool SettingDefinitions(IContext context, ISettings setting_definitions)
        {
            // The definitions live in the nested Settings class, so the ids it reads back in
            // CreateClient are the ones defined here.
            return Settings.SettingDefinitions(context, setting_definitions);
        }

        #endregion

        #region Internal methods

        /// <summary>
        /// Builds a client from settings and logs on to the server. Exceptions, such as no server
        /// or a refused log-on, go on to the caller.
        /// </summary>
        internal WebDavClientResult CreateClient(IContext context, ISettings connection_settings, out WebDavClient client)
        {
            // The settings are read on every call, so each client uses the values current at the
            // time of the call.
            var settings = new Connector.Settings(connection_settings);
            // The three values are passed to ConnectionParams.Create in this order: server, user
            // name, password.
            ConnectionParams connection_params = ConnectionParams.Create(settings.Server, settings.Username, settings.Password);

            // client is assigned before the test, so the caller still gets the client when
            // TestConnection returns a failing result.
            client = new WebDavClient(connection_params, context);

            return client.TestConnection();
        }

        #endregion
    }
}
