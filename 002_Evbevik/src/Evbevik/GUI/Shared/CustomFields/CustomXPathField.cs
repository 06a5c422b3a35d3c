/*
 * Runs a stored XPath expression over an XML message body and returns either the first matching
 * node's inner XML or the expression's scalar value. Before evaluating, it walks every element to
 * collect each in-scope namespace prefix, so the expression can use those prefixes. The default
 * namespace is mapped to the prefix _default. The field is saved to a PersistableField as its
 * expression, type name and field source, and rebuilt from one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Xml;
using System.Xml.XPath;
using Evbevik.Common;

namespace Evbevik.GUI.Shared.CustomFields
{
    public class CustomXPathField : CustomFieldBase
    {
        public string XPath;

        public CustomXPathField(string xpath, string displayName, Type fieldType, FieldSourceType fieldSource)
            : base(displayName, displayName, fieldType, fieldSource)
        {
            XPath = xpath;
        }

        public override object GetMatchedValue(TextReader streamReader)
        {
            // With no resolver set, external DTDs and entities are not fetched, but internal DTD
            // declarations are still parsed.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Parse, XmlResolver = null };
            var doc = new XPathDocument(XmlReader.Create(streamReader, settings));

            var navigator = doc.CreateNavigator();

            List<IDictionary<string, string>> namespaceList = new List<IDictionary<string, string>>();

            // Each call moves past the current element, so the loop visits every element in
            // document order and stops after the last one.
            while (navigator.MoveToFollowing(XPathNodeType.Element))
            {
                // store namespaces in list
                namespaceList.Add(navigator.GetNamespacesInScope(XmlNamespaceScope.All));
            }

            // If a prefix is bound to different URIs on different elements, only the earliest
            // binding in document order is kept.
            var namespaces = namespaceList
                .SelectMany(dict => dict) // flatten dictionaries
                .ToLookup(pair => pair.Key, pair => pair.Value) // group by namespace abbrev
                .ToDictionary(group => group.Key, group => group.First()); // squash duplicates

            // add namespaces to manager
            XmlNamespaceManager mgr = new XmlNamespaceManager(navigator.NameTable);
            if (namespaces != null)
            {
                foreach (var key in namespaces.Keys)
                {
                    // Expressions must write /_default:item to match elements in a default
                    // namespace, because unprefixed XPath names only match elements with no
                    // namespace.
                    if (key == string.Empty)
                    {
                        //doesn't work with empty string, so use a unique string
                        mgr.AddNamespace("_default", namespaces[key]);
                    }
                    else
                    {
                        mgr.AddNamespace(key, namespaces[key]);
                    }
                }
            }

            // use the manager in the evaluate
            navigator.MoveToRoot();
            // The element walk left the navigator on the last element, so it is first reset to the
            // root; relative paths would otherwise start from that last element.
            var obj = navigator.Evaluate(XPath, mgr);

            XPathNodeIterator iterator = obj as XPathNodeIterator;

            // A node-set gives only the first node's inner XML, or null when it is empty; number,
            // string and boolean results are returned unchanged.
            if (iterator != null)
            {
                if (iterator.MoveNext())
                    return iterator.Current?.InnerXml;
                return null;
            }

            return obj;
        }

        public override PersistableField GetPersistableField()
        {
            var f = base.GetPersistableField();

            f["XPath"] = XPath;
            f["Type"] = fieldType.FullName;
            FieldSourceHelper.SaveFieldSource(FieldSource, f);

            return f;
        }

        public static CustomXPathField CreateFromPersistableField(PersistableField savedField)
        {
            // Reads back the keys that GetPersistableField writes, using the saved field name as
            // the display name.
            return new CustomXPathField(savedField["XPath"], savedField.Name, Type.GetType(savedField["Type"]), FieldSourceHelper.LoadFieldSource(savedField));
        }


        public override DisplayableFieldType DisplayableFieldType
        {
            get { return DisplayableFieldType.CustomXPath; }
        }

        public override string ToString()
        {
            return "XPath: '" + XPath + "'";
        }

        public override string ColumnPickerName
        {
            get
            {
                return DisplayName + " (XPath)";
            }
        }
    }

}
