// Stand-in for the host's connector SDK (the part both sides share). The host program that loads
// the connectors can't be had here, so this holds only the types and members the connector calls.
using System;
using System.Collections.Generic;

namespace PriraTor.Connectors.Sdk.Core
{
    public enum LogLevel
    {
        Error,
        Warning,
        Info,
        Debug,
        Verbose,
        Extended,
        Trace,
    }

    public interface ILogger
    {
        void LogDebugMessage(LogLevel log_level, string message, params object[] args);
        void LogException(LogLevel log_level, Exception ex, bool log_inner_exceptions = false);
    }

    /// <summary>
    /// The host's registry of a connector's actions: each action interface with a factory for its
    /// implementation.
    /// </summary>
    public interface IConnectorActions
    {
        void RegsiterType<TInterface, TImplementation>(Func<TImplementation> factory) where TImplementation : TInterface;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ActionDescriptorAttribute : Attribute
    {
        public string Id { get; }
        public string DisplayName { get; }
        public string Description { get; set; }

        public ActionDescriptorAttribute(string id, string display_name)
        {
            Id = id;
            DisplayName = display_name;
        }
    }

    public enum DocumentReferenceTypes
    {
        Document,
        DocumentId,
        Original,
    }

    public interface IDocumentReference
    {
        string InternalValue { get; }
    }

    public interface IDocumentReferenceCollection : IReadOnlyList<IDocumentReference>
    {
        void Add(string id, string name, string display_value, string value, string internal_value, DocumentReferenceTypes reference_type);
    }

    public interface ITargetField
    {
        string Name { get; }
        string Value { get; }
        string SelectedType { get; }
        bool IsIgnored { get; }
    }

    public interface ITargetFieldCollection : IEnumerable<ITargetField>
    {
        ITargetField this[string name] { get; }
    }

    public interface IFieldSet
    {
        ITargetFieldCollection Fields { get; }
    }

    public interface ICustomFields
    {
    }
}
