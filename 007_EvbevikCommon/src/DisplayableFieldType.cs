namespace Evbevik.Common
{
    /// <summary>
    /// Kinds of grid columns. Every built-in column (Predefined, None, DataBase, Property, MQ,
    /// AsString) is a DotNetField, so saved column sets reload; CustomProperty is the other
    /// spelling of CustomPropertyField.
    /// </summary>
    public enum DisplayableFieldType
    {
        DotNetField = 0,
        Predefined = DotNetField,
        None = DotNetField,
        DataBase = DotNetField,
        Property = DotNetField,
        MQ = DotNetField,
        AsString = DotNetField,
        CustomPropertyField,
        CustomProperty = CustomPropertyField,
        CustomXPath,
        CustomJSON,
        CustomRegex,
        CustomDotNetProperty
    }

    /// <summary>
    /// The part of a message a custom field reads. Body is the fallback.
    /// </summary>
    public enum FieldSourceType
    {
        Body,
        Extension,
        Label
    }

    public enum HAlign
    {
        Left,
        Right
    }
}
