/*
 * Disposable contract that displays a dialog and reports whether to continue.
 */
using System;

namespace Evbevik.GUI.Shared.Utils
{
    public interface ILicenseDialog : IDisposable
    {
        void Display();

        bool ShouldContinue { get; }
    }
}
