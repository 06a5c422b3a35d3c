/*
 * Splits a semicolon-separated connection string into a dictionary of its settings, keyed by the
 * lower-cased names listed in the constants, which callers use to look settings up.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evbevik.ASB.Internal
{
    public class ASBConnectionStringParser
    {
        #region Connectionstring property names

        public const string ConnectionStringUri = "uri";
        public const string ConnectionStringNameSpace = "namespace";
        public const string ConnectionStringServicePath = "servicepath";
        public const string ConnectionStringIssuerName = "issuername";
        public const string ConnectionStringIssuerSecret = "issuersecret";
        public const string ConnectionStringOwner = "owner";
        public const string ConnectionStringEndpoint = "endpoint";
        public const string ConnectionStringSharedAccessKeyName = "sharedaccesskeyname";
        public const string ConnectionStringSharedAccessKey = "sharedaccesskey";
        public const string ConnectionStringStsEndpoint = "stsendpoint";
        public const string ConnectionStringSharedSecretIssuer = "sharedsecretissuer";
        public const string ConnectionStringSharedSecretValue = "sharedsecretvalue";
        public const string ConnectionStringTransportType = "transporttype";
        public const string ConnectionStringEntityPath = "entitypath";

        #endregion
        

        public static Dictionary<string, string> GetConnectionStringParts(string connectionString)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                return null;
            }

            var parts = new Dictionary<string, string>();
            foreach (var part in connectionString.Split(';'))
            {
                if (part.Contains("="))
                {
                    var key = part.Substring(0, part.IndexOf('=')).ToLower();
                    var value = part.Substring(part.IndexOf('=') + 1);
                    parts[key] = value;
                }
                else
                {
                    parts[part] = "";
                }
            }
            return parts;
        }
    }
}
