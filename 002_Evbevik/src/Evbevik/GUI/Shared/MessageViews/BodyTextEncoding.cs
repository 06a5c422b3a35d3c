namespace Evbevik.GUI.Shared.MessageViews
{
    /// <summary>
    /// AUTO detects the encoding; the last two are serialization formats.
    /// </summary>
    public enum BodyTextEncoding
    {
        AUTO, // automatic detection 
        ASCII, 
        UTF7, 
        UTF8, 
        UTF16, 
        NET_BINARY, // .NET binary serialization
        WCF // WCF serialization
    }
}
