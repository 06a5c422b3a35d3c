/*
 * Translates an SslProtocols choice into the matching SecurityProtocolType value and into a short
 * name. The Tls13 and system-default entries of both enums are reached through the private named
 * constants cast from integers.
 */
using System.Net;
using System.Security.Authentication;

namespace Evbevik.Common
{
    public static class TLSHelper
    {
        private const SslProtocols SslProtocolTls13 = (SslProtocols)12288;
        private const SecurityProtocolType SecurityProtocolTls13 = (SecurityProtocolType)12288;
        private const SecurityProtocolType SecurityProtocolSystemDefault = (SecurityProtocolType)0;

        /// <summary>
        /// None maps to SecurityProtocolSystemDefault, and Tls13, Tls12 and Tls11 map to their
        /// counterparts. Any other value, including a combination such as Tls12 with Tls11, matches
        /// no case and falls back to plain Tls.
        /// </summary>
        public static SecurityProtocolType GetSecurityProtocolType(SslProtocols sslProtocol)
        {
            switch(sslProtocol)
            {
                case SslProtocols.None:
                    return SecurityProtocolSystemDefault;
                case SslProtocolTls13:
                    return SecurityProtocolTls13;
                case SslProtocols.Tls12:
                    return SecurityProtocolType.Tls12;
                case SslProtocols.Tls11:
                    return SecurityProtocolType.Tls11;
                default:
                    return SecurityProtocolType.Tls;
            }
        }

        /// <summary>
        /// Unlike GetSecurityProtocolType, None gets no case of its own here and reads "Tls", like
        /// every other unlisted value.
        /// </summary>
        public static string GetSecurityProtocolString(SslProtocols sslProtocol)
        {
            switch (sslProtocol)
            {
                case SslProtocols.Tls12:
                    return "Tls12";
                case SslProtocols.Tls11:
                    return "Tls11";
                case SslProtocolTls13:
                    return "Tls13";
                default:
                    return "Tls";
            }
        }
    }
}
