/*
 * Describes one message column: it reads a value from a MessageProxy, compares two proxies on it,
 * writes edited text back, and asks a System.Messaging property filter to fetch the matching MSMQ
 * property. Create turns a name into a field. The order number, body size, body text and extension
 * are hard-wired cases, and other names come from reflecting over public MessageProxy fields that
 * carry a Displayable attribute. The stored MSMQ property name links both sides: SetPropertyFilter
 * requests it before reading, and SetValue(MessageProxy, Message) copies it from a Message into
 * the proxy field.
 */
using System.Reflection;
using MQExplorer.MQ;
using System;
using System.Messaging;
using System.Text;
using Evbevik.Common;
using Evbevik.Common.Utils;
using Message = System.Messaging.Message;

namespace Evbevik.MSMQ
{
	public class MSMQMessageField : DisplayableField, ISettableField
	{
		public const string BodyTextPropertyName = "BodyText";
		public const string ExtensionPropertyName = "Extension";

		/// <summary>
		/// Name of the property on System.Messaging.Message and MessagePropertyFilter; body size
		/// and body text both map to Body.
		/// </summary>
		private string msmqPropertyName;
		private PropertyInfo msmqProperty;
		private bool isSettingAllowed;
		private FieldInfo messageProxyField;

		public MSMQMessageField(string messagePropertyName, string msmqPropertyName, string displayName,
								bool isSettingAllowed, Type type)
			: base(messagePropertyName, displayName, type)
		{
			this.msmqPropertyName = msmqPropertyName;
			// Null when Message has no property of that name, which turns SetValue(MessageProxy,
			// Message) into a no-op.
			this.msmqProperty = typeof(Message).GetProperty(msmqPropertyName);
			this.isSettingAllowed = isSettingAllowed;
			// Null when MessageProxy has no public field of that name; GetValue then returns null
			// for non-special names and the copy in SetValue is skipped.
			this.messageProxyField = typeof(MessageProxy).GetField(messagePropertyName);
		}

		public static DisplayableField Create(string propertyName)
		{
			// Special names are checked before reflection, so they win over any MessageProxy field
			// of the same name.
			if (propertyName == "_$OrderNumber")
			{
				return new OrderedNumberMessageField();
			}

			if (propertyName == "BodySize")
			{
				return new MSMQMessageField(
					"BodySize", "Body", "Body size", false, typeof(uint))
				{ Formatter = new KilobyteFormatterFromBytesToKB() };
			}

			if (propertyName == BodyTextPropertyName)
			{
				return new MSMQMessageField(BodyTextPropertyName, "Body", "Body text", false, typeof(string));
			}

			if (propertyName == ExtensionPropertyName)
			{
				return new MSMQMessageField(ExtensionPropertyName, ExtensionPropertyName, ExtensionPropertyName, false, typeof(string));
			}

			// Stays null when the name matches no public MessageProxy field or the field lacks a
			// Displayable attribute.
			MSMQMessageField result = null;
			var field = typeof(MessageProxy).GetField(propertyName);
			if (field != null)
			{
				var isSettable = field.GetCustomAttributes(typeof(MessageGet), false).Length > 0
					|| field.GetCustomAttributes(typeof(MessageGetSet), false).Length > 0;
				var displayableAttributes = field.GetCustomAttributes(
					typeof(Displayable), false);
				if (displayableAttributes.Length > 0)
				{
					var displayableAttribute = (Displayable)displayableAttributes[0];
					// An attribute without its own PropertyName means proxy field and MSMQ
					// property share a name, e.g. a field Label maps to Message.Label.
					var msmqPropName = (displayableAttribute.PropertyName == null) ?
						field.Name :
						displayableAttribute.PropertyName;

					result = new MSMQMessageField(field.Name,
												msmqPropName,
												displayableAttribute.DisplayName,
												isSettable,
												field.FieldType);
				}
			}

			return result;
		}

		public void SetPropertyFilter(MessagePropertyFilter propertyFilter)
		{
			// Sets to true the filter property named like the MSMQ property, so reads fetch it; a
			// name the filter lacks is ignored.
			typeof(MessagePropertyFilter).GetProperty(msmqPropertyName)
					?.SetValue(propertyFilter, true, null);
		}

		public override object GetValue(object displayableObject)
		{
			try
			{
				var messageProxy = displayableObject as MessageProxy;
				if (messageProxy == null)
				{
					return null;
				}

				// Special fields read proxy members directly; Extension bytes are decoded as UTF-8
				// without a byte order mark.
				if (this.PropertyName == "BodySize")
				{
					return messageProxy.Size;
				}

				if (this.PropertyName == BodyTextPropertyName)
				{
					return messageProxy.BodyString;
				}

				if (this.PropertyName == ExtensionPropertyName)
				{
					return EncodingUtil.UTF8WithoutBOM.GetString(messageProxy.Extension);
				}

				if (messageProxyField == null)
				{
					return null;
				}

				return messageProxyField.GetValue(messageProxy);
			}
			catch
			{
				// Fall through
			}

			// Any failure while reading, such as a null Extension array, yields null instead of an
			// exception.
			return null;
			}

		public void SetValue(MessageProxy messageProxy, Message message)
		{
			// BodySize, BodyText and Extension are created with isSettingAllowed false, so only
			// reflected settable fields are copied.
			if (isSettingAllowed && msmqProperty != null && messageProxyField != null)
			{
				var value = msmqProperty.GetValue(message, null);
				messageProxyField.SetValue(messageProxy, value);
			}
		}

		public int Compare(MessageProxy messageX, MessageProxy messageY)
		{
			try
			{
				if (this.PropertyName == "BodySize")
				{
					var bodySizeX = messageX.Size;
					return bodySizeX.CompareTo(messageY.Size);
				}

				if (this.PropertyName == BodyTextPropertyName)
				{
					return messageX.BodyString.CompareTo(messageY.BodyString);
				}

				if (this.PropertyName == ExtensionPropertyName)
				{
					return EncodingUtil.UTF8WithoutBOM.GetString(messageX.Extension)
						.CompareTo(EncodingUtil.UTF8WithoutBOM.GetString(messageY.Extension));
				}

				var valueX = messageProxyField.GetValue(messageX);
				var valueY = messageProxyField.GetValue(messageY);

				// Values are compared natively when both are IComparable, otherwise by their
				// ToString text.
				var comparable = valueX as IComparable;
				if (comparable != null && valueY is IComparable)
				{
					return comparable.CompareTo(valueY);
				}

				return string.Compare(valueX.ToString(), valueY.ToString());
			}
			catch
			{
				// Fall through
			}

			// Any exception, such as a null value or a missing proxy field, makes the two messages
			// compare as equal.
			return 0;
		}

		public override Type GetFieldType()
		{
			if (messageProxyField != null)
			{
				return messageProxyField.FieldType;
			}

            return PropertyName == "BodySize" ? typeof(int) : typeof(string);
        }

		public void SetValue(object displayableObject, object value)
		{
			var valueText = value as string;
			var messageProxy = displayableObject as MessageProxy;
			// Null or empty text is ignored, so a field can't be cleared through this path.
			if (messageProxy == null || string.IsNullOrEmpty(valueText))
			{
				return;
			}

			if (this.PropertyName == BodyTextPropertyName)
			{
				messageProxy.BodyString = valueText;
			}
			else if (this.PropertyName == ExtensionPropertyName)
			{
				messageProxy.Extension = EncodingUtil.UTF8WithoutBOM.GetBytes(valueText);
			}
			else
			{
				if (isSettingAllowed && messageProxyField != null)
				{
					object convertedValue;

					// Enum fields are parsed from a member name; other types go through
					// Convert.ChangeType, which throws on text it can't convert.
					if (messageProxyField.FieldType.IsEnum)
					{
						convertedValue = Enum.Parse(messageProxyField.FieldType, ((value as string)));
					}
					else
						convertedValue = Convert.ChangeType(value, messageProxyField.FieldType);

					messageProxyField.SetValue(displayableObject, convertedValue);
				}
			}
		}

		public override DisplayableFieldType DisplayableFieldType
		{
			get { return DisplayableFieldType.AsString; }
		}

		/// <summary>
		/// Reported settable for every field, even where SetValue(object, object) then drops the
		/// value because isSettingAllowed is false.
		/// </summary>
		public override bool IsSettable
		{
			get
			{
				return true;
			}
		}
	}
}
