/*
 * Marker attribute with no members; MessageReflectionField treats fields carrying it as values
 * read from a Message.
 */
using System;

namespace MQExplorer.MQ
{
  [AttributeUsage(AttributeTargets.Field)]
  public class MessageGet : Attribute
  {
  }
}
