using System;

namespace Dorsatix.EventSystem
{
    /// <summary>
    /// Application-wide values handed to event handlers.
    /// </summary>
    public interface IFrameworkContext
    {
        string AppName { get; }
        string CompanyName { get; }
        string UserName { get; }
        string UserDesc { get; }
        string WorkingDir { get; }
        DateTime CurrentDateTime { get; }
        void PrepareForConnectionUnavailability();
    }

    /// <summary>
    /// The data of the event being handled: the request, its rows, its item or its method call.
    /// Rows and method parameters are numbered from 1; values are the runtime's normalized text.
    /// </summary>
    public interface IFrameworkEventContext
    {
        string IDO { get; }
        string InitiatorType { get; }
        string InitiatorName { get; }
        string Initiator { get; }
        string FilterString { get; }
        string LoadFlags { get; }
        string PropertyNames { get; }
        string PostQueryActions { get; }
        string CustomInsert { get; set; }
        string CustomUpdate { get; set; }
        string CustomDelete { get; set; }
        string VariableName { get; }
        string VariableValue { get; set; }
        int RecordCap { get; }
        int Rows { get; }
        string PropertyValue(int rowNumber, string propertyName);
        byte[] PropertyValueAsBlob(int rowNumber, string propertyName);
        void SetPropertyValue(int rowNumber, string propertyName, string propertyValue);
        void SetPropertyValue(int rowNumber, string propertyName, byte[] propertyValue);
        string PropertyValue(string propertyName);
        byte[] PropertyValueAsBlob(string propertyName);
        void SetPropertyValue(string propertyName, string propertyValue);
        void SetPropertyValue(string propertyName, byte[] propertyValue);
        bool PropertyModified(string propertyName);
        Guid? GetRowPointer();
        string MethodName { get; }
        int MethodParms { get; }
        string MethodParm(int parmPosition);
        void SetMethodParm(int parmPosition, string internalValue);
        bool CustomInsertIsApplicable { get; }
        bool CustomUpdateIsApplicable { get; }
        bool CustomDeleteIsApplicable { get; }
        bool VariableNameIsApplicable { get; }
        bool VariableValueIsApplicable { get; }
        bool RecordCapIsApplicable { get; }
        bool PropertyValue_row_IsApplicable { get; }
        bool RowsIsApplicable { get; }
        bool PropertyValueIsApplicable { get; }
        bool PropertyModifiedIsApplicable { get; }
        bool MethodNameIsApplicable { get; }
        bool MethodParmsIsApplicable { get; }
        bool MethodParmIsApplicable { get; }
    }

    public class FrameworkEventContext
    {
        /// <summary>
        /// "Type.Name" of an initiator, or the one that is given; empty for none. The text never
        /// holds '~', which separates IDO and initiator in the runtime's event keys.
        /// </summary>
        public static string ConstructInitiator(string initiatorType, string initiatorName)
        {
            string type = initiatorType ?? string.Empty;
            string name = initiatorName ?? string.Empty;
            string initiator = type.Length > 0 && name.Length > 0 ? type + "." + name : type + name;
            return initiator.Replace('~', '-');
        }
    }
}
