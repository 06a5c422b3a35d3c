/*
 * Memberless field marker; MessageReflectionField sets HasGetSetAttribute when it is present.
 */
using System;

namespace MQExplorer.MQ
{
	[AttributeUsage(AttributeTargets.Field)]
	public class MessageGetSet : Attribute
	{
	}
}
