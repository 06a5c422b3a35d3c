using System.Collections.Generic;

namespace Evbevik.Common
{
    /// <summary>
    /// Gives the columns a grid can show for one kind of object, and the ones shown by default.
    /// </summary>
    public interface IDisplayableFieldsFactory
    {
        DisplayableField[] AllAvailableFields { get; }
        DisplayableField[] DefaultFields { get; }
    }

    public interface IDisplayableFieldFormatter
    {
        object PrepareValue(object value);
        string Format(object value);
    }

    public interface ISettableField
    {
        void SetValue(object displayableObject, object value);
    }

    public interface IDisplayableProperties
    {
        Dictionary<string, object> GetProperties();
    }

    public interface ITooltipProvider
    {
        string GetTooltip();
    }

    /// <summary>
    /// What a broker service loaded of a machine; each messaging system has its own.
    /// </summary>
    public interface ILoadedMachine
    {
    }
}
