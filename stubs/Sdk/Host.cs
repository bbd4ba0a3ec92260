// Stand-in for the host program's side of the connector SDK: the plain classes a host hands to
// the connectors (context, settings, document references, action registry, upload fields). The
// example host and the tests drive the connectors through them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Forms;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Core;
using ClientSdk = PriraTor.Connectors.Sdk.Client;
using ServiceSdk = PriraTor.Connectors.Sdk.Service;

namespace PriraTor.Connectors.Sdk.Host
{
    /// <summary>
    /// Logs to the console (standard error) and keeps the user error messages.
    /// </summary>
    public class Context : ClientSdk.IContext, ServiceSdk.IContext
    {
        public IWin32Window OwnerWindow { get; set; }
        public IDocumentReferenceCollection PreviousDocumentReferences { get; } = new DocumentReferenceCollection();
        public List<string> UserErrors { get; } = new List<string>();

        public void LogDebugMessage(LogLevel log_level, string message, params object[] args)
        {
            Console.Error.WriteLine($"[{log_level}] {(args.Length > 0 ? string.Format(message, args) : message)}");
        }

        public void LogException(LogLevel log_level, Exception ex, bool log_inner_exceptions = false)
        {
            for (var exception = ex; exception != null; exception = log_inner_exceptions ? exception.InnerException : null)
            {
                Console.Error.WriteLine($"[{log_level}] {exception.GetType().Name}: {exception.Message}");
            }
        }

        public void LogUserErrorMessage(string message)
        {
            UserErrors.Add(message);
            Console.Error.WriteLine($"[User error] {message}");
        }
    }

    public class Setting : ClientSdk.ISetting, ServiceSdk.ISetting
    {
        private readonly string _checked_value;

        public string Id { get; }
        public string Label { get; }
        public string Value { get; set; }
        public bool Visible { get; set; } = true;
        public bool Checked => Value == _checked_value;

        public Setting(string id, string label, string value, string checked_value = null)
        {
            Id = id;
            Label = label;
            Value = value;
            _checked_value = checked_value;
        }
    }

    /// <summary>
    /// The settings a connector or action defines, in the order defined. A missing id throws
    /// KeyNotFoundException.
    /// </summary>
    public class SettingCollection : ClientSdk.ISettings, ServiceSdk.ISettings, IEnumerable<Setting>
    {
        private readonly List<Setting> _settings = new List<Setting>();

        public event EventHandler<SettingBrowsingEventArgs> SettingBrowsing;

        public Setting this[string id]
        {
            get { return _settings.FirstOrDefault(x => x.Id == id) ?? throw new KeyNotFoundException($"No setting '{id}'"); }
        }

        ClientSdk.ISetting ClientSdk.ISettings.this[string id] => this[id];
        ServiceSdk.ISetting ServiceSdk.ISettings.this[string id] => this[id];

        public void AddTextSetting(string id, string label, string description = "",
            ClientSdk.ConnectorTextBoxValidations validation = ClientSdk.ConnectorTextBoxValidations.None)
        {
            _settings.Add(new Setting(id, label, ""));
        }

        void ServiceSdk.ISettings.AddTextSetting(string id, string label, string description)
        {
            AddTextSetting(id, label, description);
        }

        public void AddPasswordSetting(string id, string label, string description)
        {
            _settings.Add(new Setting(id, label, ""));
        }

        public void AddBrowseSetting(string id, string label, string description)
        {
            _settings.Add(new Setting(id, label, ""));
        }

        public void AddCheckBoxSetting(string id, string label, string description, string checked_value, string unchecked_value, bool default_checked)
        {
            _settings.Add(new Setting(id, label, default_checked ? checked_value : unchecked_value, checked_value));
        }

        /// <summary>
        /// Presses the setting's browse button: raises SettingBrowsing and takes the new value
        /// unless a handler cancelled. Returns false when cancelled.
        /// </summary>
        public bool Browse(string id, ClientSdk.IContext context, ClientSdk.ISettings connection_settings)
        {
            var e = new SettingBrowsingEventArgs
            {
                Context = context,
                ConnectionSettings = connection_settings,
                ActionSettings = this,
                CurrentSetting = this[id],
            };
            SettingBrowsing?.Invoke(this, e);
            if (!e.Cancel && e.NewValue != null)
            {
                this[id].Value = e.NewValue;
            }
            return !e.Cancel;
        }

        public IEnumerator<Setting> GetEnumerator() => _settings.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DocumentReference : IDocumentReference
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string DisplayValue { get; set; }
        public string Value { get; set; }
        public string InternalValue { get; set; }
        public DocumentReferenceTypes ReferenceType { get; set; }
    }

    public class DocumentReferenceCollection : List<IDocumentReference>, IDocumentReferenceCollection
    {
        public void Add(string id, string name, string display_value, string value, string internal_value, DocumentReferenceTypes reference_type)
        {
            Add(new DocumentReference
            {
                Id = id,
                Name = name,
                DisplayValue = display_value,
                Value = value,
                InternalValue = internal_value,
                ReferenceType = reference_type,
            });
        }
    }

    /// <summary>
    /// Keeps what RegsiterType registered and builds an action from its factory on request.
    /// </summary>
    public class ConnectorActions : IConnectorActions
    {
        private readonly Dictionary<Type, Func<object>> _factories = new Dictionary<Type, Func<object>>();

        /// <summary>
        /// Each registered action interface with its implementation type.
        /// </summary>
        public Dictionary<Type, Type> Types { get; } = new Dictionary<Type, Type>();

        public void RegsiterType<TInterface, TImplementation>(Func<TImplementation> factory) where TImplementation : TInterface
        {
            Types[typeof(TInterface)] = typeof(TImplementation);
            _factories[typeof(TInterface)] = () => factory();
        }

        public TInterface Create<TInterface>()
        {
            return (TInterface)_factories[typeof(TInterface)]();
        }
    }

    /// <summary>
    /// A field with no value is ignored.
    /// </summary>
    public class TargetField : ITargetField
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string SelectedType { get; set; }
        public bool IsIgnored => Value == null;
    }

    public class TargetFieldCollection : KeyedCollection<string, ITargetField>, ITargetFieldCollection
    {
        protected override string GetKeyForItem(ITargetField item) => item.Name;
    }

    /// <summary>
    /// The upload fields: defined by the action, valued by the host.
    /// </summary>
    public class FieldSet : IFieldSet, ClientSdk.Actions.Upload.IFieldSetDefinition, ServiceSdk.Actions.Upload.IFieldSetDefinition
    {
        public ITargetFieldCollection Fields => FieldCollection;
        public TargetFieldCollection FieldCollection { get; } = new TargetFieldCollection();
        public string[] AvailableFieldTypes { get; set; }
        public bool AllowArbitraryFieldNameEntry { get; set; }

        public void AddField(string name, string label, bool required, string[] allowed_field_types, string default_field_type,
            int max_field_length, int max_value_length, ClientSdk.Actions.Upload.ValueRequiredTypes value_required_type, bool ignore_field_if_no_value)
        {
            FieldCollection.Add(new TargetField { Name = name, SelectedType = default_field_type });
        }

        public void AddField(string name, string label, bool required, string[] allowed_field_types, string default_field_type,
            int max_field_length, int max_value_length, ServiceSdk.Actions.Upload.ValueRequiredTypes value_required_type)
        {
            FieldCollection.Add(new TargetField { Name = name, SelectedType = default_field_type });
        }

        /// <summary>
        /// Values a defined field, or adds a custom one of the given type.
        /// </summary>
        public void SetValue(string name, string value, string field_type = null)
        {
            if (!FieldCollection.Contains(name))
            {
                FieldCollection.Add(new TargetField { Name = name });
            }
            var field = (TargetField)FieldCollection[name];
            field.Value = value;
            field.SelectedType = field_type ?? field.SelectedType ?? "String";
        }
    }
}
