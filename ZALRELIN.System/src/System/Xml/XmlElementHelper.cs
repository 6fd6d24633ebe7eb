/*
 * Reads and writes simple values kept as the text of named child elements of an XmlElement. Child
 * names are matched ignoring case under the current culture, and the first match wins. GetValue
 * looks only at element children, but FindChild matches any child node by name. SetValue,
 * RemoveChild and CheckAddChild all go through FindChild, so a setter can land on a node that a
 * getter skips. SetValue creates a missing child through CheckAddChild before writing its text.
 */
using System;
using System.Globalization;
using System.Xml;

namespace System.Xml
{
    /// <summary>
    /// Xml 元素辅助方法类
    /// </summary>
    public static class XmlElementHelper
    {
        public static string GetValue(this XmlElement This, string childNodeName)
        {
            // A missing child reads as an empty string.
            return GetValue(This, childNodeName, string.Empty);
        }

        public static string GetValue(this XmlElement This, string childNodeName,string defaultValue)
        {
            foreach (XmlNode child in This.ChildNodes)
            {
                // Text, comment and other non-element nodes are skipped even if their name
                // matches.
                if (child.NodeType == XmlNodeType.Element
                    && string.Equals(child.Name, childNodeName, StringComparison.CurrentCultureIgnoreCase))
                {
                    return child.InnerText;
                }
            }
            return defaultValue;
        }

        /// <summary>
        /// When the child is found the result is its text as a string; only the fallback keeps the
        /// type of defaultValue.
        /// </summary>
        public static object GetValue(this XmlElement This, string childNodeName, object defaultValue)
        {
            foreach (XmlNode child in This.ChildNodes)
            {
                if (child.NodeType == XmlNodeType.Element
                    && string.Equals(child.Name, childNodeName, StringComparison.CurrentCultureIgnoreCase))
                {
                    return child.InnerText;
                }
            }
            return defaultValue;
        }

        public static void SetValue(this XmlElement This, string childNodeName, int value)
        {
            // The number is formatted with the current culture, so reading it back elsewhere
            // should parse with the same culture.
            This.SetValue(childNodeName, value.ToString(CultureInfo.CurrentCulture));
        }

        public static void SetValue(this XmlElement This, string childNodeName, string value)
        {
            XmlNode valueNode = This.CheckAddChild(childNodeName);
            // CheckAddChild gives null when the matched node is not an element, and then nothing
            // is written.
            if (valueNode != null)
            {
                valueNode.InnerText = value;
            }
        }

        public static void SetValue(this XmlElement This, string childNodeName, object value)
        {
            XmlNode valueNode = This.CheckAddChild(childNodeName);
            if (valueNode != null)
            {
                if (value != null)
                {
                    valueNode.InnerText = value.ToString();
                }
                else
                {
                    // A null value leaves the child present but with no text.
                    valueNode.InnerText = string.Empty;
                }
            }
        }

        public static void RemoveChild(this XmlElement This, string childNodeName)
        {
            XmlNode child = This.FindChild(childNodeName);
            if (child != null)
            {
                // Only the first matching child is removed; later ones with the same name stay.
                This.RemoveChild(child);
            }
        }

        public static XmlNode FindChild(this XmlElement This, string childNodeName)
        {
            foreach (XmlNode child in This.ChildNodes)
            {
                if (string.Equals(child.Name, childNodeName, StringComparison.CurrentCultureIgnoreCase))
                {
                    return child;
                }
            }
            return null;
        }

        public static XmlElement CheckAddChild(this XmlElement This, string childNodeName)
        {
            XmlNode child = This.FindChild(childNodeName);
            if (child == null)
            {
                child = This.OwnerDocument.CreateElement(childNodeName);
                This.AppendChild(child);
            }
            // The as cast yields null when the match is not an element, for example childNodeName
            // "#text" matching a text node.
            return child as XmlElement;
        }

        public static XmlElement AddChild(this XmlElement This, string childNodeName)
        {
            // Always appends, even when a child of that name exists; GetValue then still reads the
            // first one.
            XmlElement child = This.OwnerDocument.CreateElement(childNodeName);
            This.AppendChild(child);
            return child;
        }
    }
}
