/*
 * Memberless field marker; MessageReflectionField treats it exactly like MessageGetSet.
 */
using System;

namespace MQExplorer.MQ
{
	[AttributeUsage(AttributeTargets.Field)]
	public class MessageGet : Attribute
	{
	}
}
