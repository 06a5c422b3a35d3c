/*
 * Newtonsoft converter that writes header byte arrays to JSON as UTF-8 text and reads JSON strings
 * back as UTF-8 bytes.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Text;

namespace Evbevik.Common.Utils
{
    // Treat x-death headers in special way, workaround for https://github.com/rabbitmq/rabbitmq-dotnet-client/issues/1280
    public class JsonConverterForRMQHeaders : JsonConverter
    {

        public override bool CanConvert(Type objectType)
        {
            // Claims string as well as byte[], so string values also pass through WriteJson and
            // ReadJson.
            return (objectType == typeof(byte[]) || objectType == typeof(string));
        }

        // String values are returned as UTF-8 bytes
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.String)
            {
                string text = reader.Value as string;
                if (text != null)
                {
                    return EncodingUtil.UTF8WithoutBOM.GetBytes(text);
                }
            }
            // Non-string tokens, and strings whose text is null, leave existingValue as it was.
            return existingValue;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Byte arrays are written as their UTF-8 text; other values go through
            // JToken.FromObject, which does not use the serializer passed in.
            JToken jsonToken;
            var bytes = value as byte[];
            if (bytes != null)
            {
                jsonToken = JToken.FromObject(EncodingUtil.UTF8WithoutBOM.GetString(bytes));
            }
            else
            {
                jsonToken = JToken.FromObject(value);
            }
            jsonToken.WriteTo(writer);
        }
    }
}
