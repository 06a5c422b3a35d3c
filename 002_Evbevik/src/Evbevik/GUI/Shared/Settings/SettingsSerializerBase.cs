/*
 * Gives every derived serializer one shared static cache that holds an XmlSerializer for each
 * type.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Evbevik.Common.Exceptions;

namespace Evbevik.GUI.Shared.Settings
{
    public class SettingsSerializerBase
    {
        protected static Dictionary<Type, XmlSerializer> xmlSerializerCache = new Dictionary<Type, XmlSerializer>();
    }
}
