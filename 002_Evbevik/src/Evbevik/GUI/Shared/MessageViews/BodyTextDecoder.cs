/*
 * Turns message body bytes into text according to the selected encoding, returning "" for null
 * bytes. The NET_BINARY and WCF cases call static hooks that other code assigns; while a hook is
 * unset, as for any enum value not listed, the result is null.
 */
using Evbevik.Plugin;
using Evbevik.Common.Utils;
using MessageProxyLib.MQ;
using System;
using System.Text;
using Evbevik.GUI.Shared.Utils;

namespace Evbevik.GUI.Shared.MessageViews
{
    public class BodyTextDecoder
    {
        public static Func<IMessage, IViewSettings, string> DotNetTextDecoder;
        public static Func<byte[], string> WcfTextDecoder;

        public static string Decode(IMessage message, byte[] bytes, BodyTextEncoding selectedEncoding, IViewSettings viewSettings)
        {
			string result = null;
			if (bytes == null)
			{
				return "";
			}

            switch (selectedEncoding)
            { 
                case BodyTextEncoding.AUTO:
					// AUTO lets EncodingResolver guess from the bytes and falls back to UTF-8
					// without a BOM when it finds nothing.
					result = (EncodingResolver.GetAutoEncoding(bytes)??EncodingUtil.UTF8WithoutBOM).GetString(bytes);
					break;
				case BodyTextEncoding.ASCII:
					result = Encoding.ASCII.GetString(bytes);
					break;
				case BodyTextEncoding.UTF7:
					result = Encoding.UTF7.GetString(bytes);
					break;
				case BodyTextEncoding.UTF8:
					result = EncodingUtil.UTF8WithoutBOM.GetString(bytes);
					break;
				case BodyTextEncoding.UTF16:
					result = Encoding.Unicode.GetString(bytes);
					break;
				case BodyTextEncoding.NET_BINARY:
					if (DotNetTextDecoder != null)
					{
						// The .NET binary decoder works from the message and view settings, not
						// from the passed bytes.
						result = DotNetTextDecoder(message, viewSettings);
					}
					break;
				case BodyTextEncoding.WCF:
					if (WcfTextDecoder != null)
					{
                        result = WcfTextDecoder(bytes);
					}
					break;
			}
			return result;
		}
	}
}
