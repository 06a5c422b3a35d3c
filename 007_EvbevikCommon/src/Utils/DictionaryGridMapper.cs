/*
 * Moves a string-keyed dictionary into a bindable list of DictionaryItem rows for grid editing and
 * writes edited rows back. Values with no natural text form are shown as text first, byte arrays
 * as UTF-8 and lists or dictionaries as JSON, with flags recording which conversion was used.
 * Writing back reverses that conversion only for rows whose value changed; untouched rows return
 * their original object.
 */
using Evbevik.Common.Utils.Extensions;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Evbevik.Common.Utils
{
    public static class DictionaryGridMapper
    {
        public static void SetListFromDictionary(IDictionary<string, object> dictionary, BindingList<DictionaryItem> list)
        {
            // Clears the list first, then adds one row per key in the dictionary's enumeration
            // order.
            list.Clear();
            list.AddRange(dictionary.Keys.Select((key) => { return GetDictionaryItem(key, dictionary[key]); }));
        }

        public static DictionaryItem GetDictionaryItem(string key, object value)
        {
            // SetDisplayValue also resets the editing baseline, so a converted row starts
            // unchanged; other value types keep their object as shown value.
            DictionaryItem item = new DictionaryItem(key, value);
            if (value == null)
            {
                item.SetDisplayValue("");
                item.IsNull = true;
            }
            else if (value is byte[])
            {
                item.SetDisplayValue(EncodingUtil.UTF8WithoutBOM.GetString((byte[])value));
                item.IsUtf8Decoded = true;
            }
            else if (value is IList || value is IDictionary)
            {
                item.SetDisplayValue(JsonHelper.ConvertToJSON(value));
                item.IsJson = true;
            }
            return item;
        }

        public static void SetDictionaryFromList(IDictionary<string, object> dictionary, IList<DictionaryItem> list)
        {
            // Rebuilds the dictionary from scratch, so keys missing from the list are dropped and
            // a duplicate key takes the last row's value.
            dictionary.Clear();

            foreach (DictionaryItem dictionaryItem in list)
            {
                object value = dictionaryItem.Value;

                if (!dictionaryItem.IsChanged)
                {
                    // Untouched rows get their original object back, so bytes and collections skip
                    // a lossy text round trip.
                    value = dictionaryItem.OriginalValue;
                }
                else
                {
                    string strvalue = value as string;
                    // A null row left empty stays null; a null row given text falls through all
                    // branches and, having no original value, is stored as that string.
                    if (dictionaryItem.IsNull && string.IsNullOrEmpty(strvalue))
                    {
                        value = null;
                    }
                    else if (dictionaryItem.IsUtf8Decoded && strvalue != null)
                    {
                        value = EncodingUtil.UTF8WithoutBOM.GetBytes(strvalue);
                    }
                    else if (dictionaryItem.IsJson && strvalue != null)
                    {
                        try
                        {
                            // Invalid JSON leaves the edited text as the value.
                            value = JsonHelper.GetObjectFromJSON(strvalue);
                        }
                        catch
                        {
                        }
                    }
                    else if (dictionaryItem.OriginalValue != null) // attempt to convert to the original type
                    {
                        try
                        {
                            // Example: original int 5 edited to "7" becomes int 7, while text that
                            // cannot convert, such as "x", stays a string. Guid needs its own
                            // branch because Guid is not IConvertible, so Convert.ChangeType
                            // cannot produce one.
                            if (dictionaryItem.OriginalValue is System.Guid)
                            {
                                value = new System.Guid(value.ToString());
                            }
                            else
                            {
                                value = System.Convert.ChangeType(value, dictionaryItem.OriginalValue.GetType());
                            }
                        }
                        catch
                        {
                        }
                    }
                }

                dictionary[dictionaryItem.Key] = value;
            }
        }
    }
}
