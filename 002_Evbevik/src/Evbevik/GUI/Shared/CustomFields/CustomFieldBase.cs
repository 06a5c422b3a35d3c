/*
 * Base for user-defined columns whose value is pulled out of one part of a message's content by a
 * subclass's GetMatchedValue. The object overload reads the part chosen by FieldSource as a stream
 * from FieldSourceHelper. The IMessage overload instead fetches raw bytes, decodes them with
 * BodyTextDecoder in the chosen encoding and strips a leading UTF-8 BOM before matching. Both
 * convert a non-null match to fieldType with Convert.ChangeType when the runtime type differs, and
 * both swallow every exception. Columns built on this base are never editable.
 */
using Evbevik.Common;
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using MessageProxyLib.MQ;
using Evbevik.GUI.Shared.MessageViews;
using Evbevik.Plugin;

namespace Evbevik.GUI.Shared.CustomFields
{
    public abstract class CustomFieldBase: DisplayableField
    {
        /// <summary>
        /// Selects which part of the message is read; subclasses save it with
        /// FieldSourceHelper.SaveFieldSource and restore it on load.
        /// </summary>
        public FieldSourceType FieldSource;

        public abstract object GetMatchedValue(TextReader textReader);

        protected CustomFieldBase(string propertyName, string displayName, Type fieldType, FieldSourceType fieldSource) : base(propertyName, displayName, fieldType)
        {
            FieldSource = fieldSource;
        }

        public override object GetValue(object displayableObject)
        {
            object value = null;
            // Any object that is not an IMessage yields null without reading anything.
            if (displayableObject is IMessage message)
            {
                try
                {
                    using (TextReader streamReader = FieldSourceHelper.GetSourceStream(message, FieldSource))
                    {
                        value = GetMatchedValue(streamReader);
                        // Example: a regex match returns the string "42" for an int column, so
                        // ChangeType turns it into 42. If the source, the matcher or the
                        // conversion throws, the catch returns whatever value held at that moment.
                        if (value != null && value.GetType() != fieldType)
                        {
                            value = Convert.ChangeType(value, fieldType);
                        }
                    }
                }
                catch { }
            }
            return value;
        }

        /// <summary>
        /// Gets the value of the field from a MQExplorer message
        /// </summary>
        /// <param name="message">The message from which the field value is to be obtained.</param>
        /// <param name="bodyTextEncoding">The body textencoding (only used if field source if the body text)</param>
        /// <param name="viewSettings">Viewsettings</param>
        /// <returns></returns>
        public object GetValue(IMessage message, BodyTextEncoding bodyTextEncoding, IViewSettings viewSettings)
        {
            object value = null;
            if (message != null)
            {
                try
                {
                    var bytes = FieldSourceHelper.GetSourceBytes(message, FieldSource);
                    var dataAsText = BodyTextDecoder.Decode(message, bytes, bodyTextEncoding, viewSettings);

                    // Remove the UTF8 BOM if there is one
                    var utf8bom = Encoding.UTF8.GetString(Encoding.UTF8.GetPreamble());
                    if (dataAsText.StartsWith(utf8bom, StringComparison.Ordinal))
                    {
                        dataAsText = dataAsText.Remove(0, utf8bom.Length);
                    }

                    value = GetMatchedValue(new StringReader(dataAsText));
                    if (value != null && value.GetType() != fieldType)
                    {
                        value = Convert.ChangeType(value, fieldType);
                    }
                }
                catch { }
            }
            return value;
        }

        /// <summary>
        /// Matches raw text directly: no source lookup, no type conversion and no exception
        /// handling.
        /// </summary>
        public object GetMatchedValue(string text)
        {
            return GetMatchedValue(new StringReader(text));
        }

        /// <summary>
        /// Values are derived from message content, so the grid must not offer to write them back.
        /// </summary>
        public override bool IsSettable => false;
    }
}
