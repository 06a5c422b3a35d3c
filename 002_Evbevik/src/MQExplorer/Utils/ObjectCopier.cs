/*
 * Deep-copies an object by writing it with a DataContractSerializer to an in-memory stream and
 * reading it back. The serializer uses the runtime type, so a derived object's copy keeps its
 * type.
 */
namespace MQExplorer.Utils
{
    using System;
    using System.Runtime.Serialization;
    using System.IO;

    public static class ObjectCopier
    {
       public static T Clone<T>(T source)
        {
            // Don't serialize a null object, simply return the default for that object
            if (Object.ReferenceEquals(source, null))
            {
                return default(T);
            }

            // Types that are not marked serializable raise ArgumentException before any writing
            // starts.
            if (!source.GetType().IsSerializable)
            {
                throw new ArgumentException("The type must be serializable.", "source");
            }

            DataContractSerializer serializer = new DataContractSerializer(source.GetType());
            Stream stream = new MemoryStream();
            using (stream)
            {
                serializer.WriteObject(stream, source);
                // Rewinds the stream so ReadObject reads what was just written.
                stream.Seek(0, SeekOrigin.Begin);
                return (T)serializer.ReadObject(stream);
            }
        }

    }
}
