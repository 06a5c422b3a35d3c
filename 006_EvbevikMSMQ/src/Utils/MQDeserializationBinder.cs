using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using MessageProxyLib.MQ;
using MQExplorer.MQ;

namespace Evbevik.MSMQ.Utils
{
    /// <summary>
    /// Binder for messages that arrive from the remote agent as BinaryFormatter bytes: only the
    /// message types' own assemblies and the framework's are let in, and types that can run code on
    /// deserialization are refused.
    /// </summary>
    public class MQDeserializationBinder : SerializationBinder
    {
        private static readonly string[] AllowedAssemblies =
        {
            "mscorlib",
            "System",
            "System.Messaging",
            typeof(MessageProxy).Assembly.GetName().Name,
            typeof(BaseMessage).Assembly.GetName().Name
        };

        private static readonly string[] BlockedTypePrefixes =
        {
            "System.DelegateSerializationHolder",
            "System.Security.",
            "System.Reflection.",
            "System.Runtime.Remoting."
        };

        public override Type BindToType(string assemblyName, string typeName)
        {
            string simpleName = new AssemblyName(assemblyName).Name;
            if (Array.IndexOf(AllowedAssemblies, simpleName) < 0 || BlockedTypePrefixes.Any(prefix => typeName.StartsWith(prefix, StringComparison.Ordinal)))
            {
                throw new SerializationException("Type not allowed in a remote message: " + typeName);
            }
            return null;
        }
    }
}
