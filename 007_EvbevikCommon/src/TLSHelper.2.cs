/*
 * Translates an SslProtocols setting into the matching SecurityProtocolType value and into a short
 * protocol name. SslTls13, SecurityTls13 and SystemDefault are declared as casts rather than as
 * named enum members.
 */
using System.Net;
using System.Security.Authentication;

namespace Evbevik.Common
{
    public static class TLSHelper
    {
        private const SslProtocols SslTls13 = (SslProtocols)12288;
        private const SecurityProtocolType SecurityTls13 = (SecurityProtocolType)12288;
        private const SecurityProtocolType SystemDefault = 0;

        public static SecurityProtocolType GetSecurityProtocolType(SslProtocols sslProtocol)
        {
            // Only exact values match, so a combination such as Tls11 | Tls12 falls to the default
            // and yields Tls; None maps to SystemDefault.
            switch (sslProtocol)
            {
                case SslProtocols.None:
                    return SystemDefault;
                case SslTls13:
                    return SecurityTls13;
                case SslProtocols.Tls12:
                    return SecurityProtocolType.Tls12;
                case SslProtocols.Tls11:
                    return SecurityProtocolType.Tls11;
                default:
                    return SecurityProtocolType.Tls;
            }
        }

        public static string GetSecurityProtocolString(SslProtocols sslProtocol)
        {
            // None has no case here, so like any unlisted or combined value it returns "Tls".
            switch (sslProtocol)
            {
                case SslProtocols.Tls12:
                    return nameof(SslProtocols.Tls12);
                case SslProtocols.Tls11:
                    return nameof(SslProtocols.Tls11);
                case SslTls13:
                    return "Tls13";
                default:
                    return nameof(SslProtocols.Tls);
            }
        }
    }
}
