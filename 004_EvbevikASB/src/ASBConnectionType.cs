namespace Evbevik.ASB
{
    /// <summary>
    /// How the browser authenticates to a namespace.
    /// </summary>
    public enum ASBConnectionType
    {
        SharedString,
        AzureLogin,
        Emulator
    }

}
