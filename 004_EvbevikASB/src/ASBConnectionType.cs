/*
 * Enumerates three connection kinds: connection string, Azure login, emulator.
 */
namespace Evbevik.ASB
{
    public enum ASBConnectionType
    {
        ConnectionString,
        AzureLogin,
        Emulator
    }

}
