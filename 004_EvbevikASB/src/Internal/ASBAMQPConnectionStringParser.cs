using System;

namespace Evbevik.ASB.Internal
{
    public class ASBAMQPConnectionStringParser
    {
        public static string Parse(string amqpConnectionString)
        {
            if (string.IsNullOrWhiteSpace(amqpConnectionString)) return null;

            Uri uri;
            try
            {
                uri = new Uri(amqpConnectionString);
            }
            catch (UriFormatException)
            {
                return null;
            }

            if (!string.Equals(uri.Scheme, "amqps", StringComparison.OrdinalIgnoreCase))
                return null;

            var userInfo = uri.UserInfo;
            if (string.IsNullOrEmpty(userInfo) || !userInfo.Contains(":"))
                return null;

            // Splitting at the first colon only, so a colon inside the key stays in the key; the
            // key is then percent-decoded, e.g. "k%2By" becomes "k+y".
            var userInfoParts = userInfo.Split(new[] { ':' }, 2);
            var keyName = userInfoParts[0];
            var key = Uri.UnescapeDataString(userInfoParts.Length > 1 ? userInfoParts[1] : null);

            if (string.IsNullOrEmpty(keyName) || string.IsNullOrEmpty(key))
                return null;

            var host = uri.Host;
            // The port is only checked here; the string built below carries the host alone.
            var port = uri.Port > 0 ? uri.Port.ToString() : null;

            if (string.IsNullOrEmpty(host) || string.IsNullOrEmpty(port))
                return null;

            return $"ENDPOINT=sb://{host}/;SharedAccessKeyName={keyName};SharedAccessKey={key};TransportType=Amqp";
        }
    }
}
