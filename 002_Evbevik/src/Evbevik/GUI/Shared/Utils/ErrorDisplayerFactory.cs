/*
 * Exposes one shared IErrorDisplayer through a public static, assignable field.
 */
namespace Evbevik.GUI.Shared.Utils
{
    public class ErrorDisplayerFactory
    {
        public static IErrorDisplayer Instance;
    }
}
