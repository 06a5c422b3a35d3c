/*
 * Round-trips an object through DataContractSerializer in memory so that any write or read failure
 * surfaces as an exception; the deserialized copy is not returned.
 */
using System.IO;
using System.Runtime.Serialization;

namespace Evbevik.Common.Utils
{
    public class DataContractSerializerDebugHelp<T>
    {
        public void EncodeDecode(T obj)
        {
            DataContractSerializer contractSerializer = new DataContractSerializer(typeof(T));

            byte[] result;
            using (MemoryStream stream = new MemoryStream())
            {
                contractSerializer.WriteObject(stream, obj);
                result = stream.ToArray();
            }

            // Reads from a new stream over the captured bytes, since the writing stream is already
            // disposed.
            using (MemoryStream stream = new MemoryStream(result))
            {
                T deserialized = (T)contractSerializer.ReadObject(stream);
            }
        }
    }
}
