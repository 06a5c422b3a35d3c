/*
 * Contract for showing an error message with its exception and description parameters.
 */
using System;

namespace Evbevik.GUI.Shared.Utils
{
    public interface IErrorDisplayer
    {
        void DisplayError(string message, Exception exception, params object[] descriptionParams);
    }
}
