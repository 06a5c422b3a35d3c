/*
 * Defines policy columns, each with a getter and a setter over a RawPolicy.
 */
using Evbevik.Common;
using EasyNetQ.Management.Client.Model;

namespace Evbevik.RabbitMQ
{
    /// <summary>
    /// Columns of a user or operator policy; all settable, so the schema import can fill them.
    /// </summary>
    public static class RMQPolicyFieldFactory
    {
        /// <summary>
        /// The setters cast the value directly, so a value of the wrong type throws
        /// InvalidCastException.
        /// </summary>
        public static readonly DisplayableField Name = new LambdaField<RawPolicy>("Name", typeof(string), p => p.Name, (p, value) => p.Name = (string)value);
        public static readonly DisplayableField Pattern = new LambdaField<RawPolicy>("Pattern", typeof(string), p => p.Pattern, (p, value) => p.Pattern = (string)value);
        /// <summary>
        /// The default value ApplyMode.All is used when nothing else is given.
        /// </summary>
        public static readonly DisplayableField ApplyTo = new LambdaField<RawPolicy>("ApplyTo", typeof(ApplyMode), p => p.ApplyTo, (p, value) => p.ApplyTo = (ApplyMode)value) { DefaultValue = ApplyMode.All };
        public static readonly DisplayableField Priority = new LambdaField<RawPolicy>("Priority", typeof(int), p => p.Priority, (p, value) => p.Priority = (int)value) { DefaultValue = 0 };
    }
}
