/*
 * Declares a callback that receives progress as a plain text string.
 */
namespace MQExplorer.Utils
{
    public delegate void TextProgressChangedEventHandler(string progress);
}
