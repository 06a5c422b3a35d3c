/*
 * Splits a semicolon-separated connection string into a dictionary of settings. The constants are
 * the lowercase key names this dictionary uses, since GetConnectionStringParts lowercases every
 * key that has a value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evbevik.ASB.Internal
{
    public class ASBConnectionStringParser
    {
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

        // First parses into a list of the '=' separated key-value pairs. Then puts this into a dictionary,
        // with the part before the '=' as the key, and the part after as the value.
        public static Dictionary<string, string> GetConnectionStringParts(string connectionString)
        {

            // Null, empty or whitespace-only input gives null rather than an empty dictionary, so
            // callers must check for null.
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                return null;
            }
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            string[] splitConnectionString = connectionString.Split(';');
            // Parts are the part before the =, and the part after the =
            foreach (string part in splitConnectionString)
            {
                if (part.Contains('='))
                {
                    // Only the first '=' splits the part, so "B=x=y" gives key "b" and value
                    // "x=y". Neither side is trimmed, so " Endpoint=..." yields the key "
                    // endpoint", which no constant matches.
                    string key = part.Substring(0, part.IndexOf('=')).ToLower();
                    string value = part.Substring(part.IndexOf('=') + 1);
                    // A repeated key keeps its last value.
                    dictionary[key] = value;
                }
                else if (part.Length > 0)
                {
                    // A part with no '=' is kept as a key with an empty value and is not
                    // lowercased. Empty parts, such as one left by a trailing ';', are skipped.
                    dictionary[part] = "";
                }
            }
            return dictionary;
        }
    }
}
