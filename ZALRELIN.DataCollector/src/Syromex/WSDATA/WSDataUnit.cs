/*
 * Builds XML messages in memory. WSDataUnit owns one XmlDocument with a UTF-8 declaration and a
 * root element named by the caller, and WSDataObject wraps an element of that same document so
 * nested children can be added under it. Values go in as element text, and dates go in as a child
 * holding Unix seconds and a zone offset. Objects from CreateObject or CreateObjectArray stay
 * detached until passed to an Append(WSDataObject) call, and GetContent serializes the whole
 * document. WsXMLHandler separately turns the five XML special characters into entities.
 */
using System;
using System.Xml;

namespace Syromex.WSDATA
{
    /// <summary>
    /// XML处理模块：
    /// 职责：替换XML中的特殊字符
    /// </summary>
    public class WsXMLHandler
    {
        public static string replaceSpecialChar(string strSource)
        {
            string strReturn = strSource;

            // The ampersand is replaced first; otherwise the & in entities added by the later
            // steps would be escaped again, turning < into &amp;lt; instead of &lt;.
            strReturn = strReturn.Replace("&", "&amp;");
            strReturn = strReturn.Replace("<", "&lt;");
            strReturn = strReturn.Replace(">", "&gt;");
            strReturn = strReturn.Replace("'", "&apos;");
            strReturn = strReturn.Replace("\"", "&quot;");
            return strReturn;
        }
    }

    public class WSDataObject
    {
        /// <summary>
        /// Both fields stay null on a default-constructed object, and then every Append returns
        /// null or does nothing. They are filled only by WSDataUnit or by another WSDataObject's
        /// Append.
        /// </summary>
        public XmlDocument doc = null;
        public XmlElement nodeRoot = null;

        public WSDataObject()
        {

        }

        /// <summary>
        /// Creates a child element in the same document, sets its text (the DOM escapes it on
        /// output) and attaches it here; the returned wrapper lets callers nest further children
        /// under the new element.
        /// </summary>
        public WSDataObject Append(string nodeName, string nodeValue)
        {
            if (doc == null || nodeRoot == null || nodeName.Length == 0)
            {
                return null;
            }

            WSDataObject nodeObject = new WSDataObject();
            nodeObject.doc = doc;
            nodeObject.nodeRoot = doc.CreateElement(nodeName);
            nodeObject.nodeRoot.InnerText = nodeValue;
            nodeRoot.AppendChild(nodeObject.nodeRoot);

            return nodeObject;
        }

        public void Append(string nodeName, DateTime dTime)
        {
            if (doc == null || nodeRoot == null || nodeName.Length == 0)
            {
                return;
            }

            // Append node.
            XmlElement nodeTime = doc.CreateElement(nodeName);
            // The epoch has no time-zone kind and subtraction ignores Kind, so dTime is counted as
            // it stands; one day and 65 seconds after the epoch gives 86465.
            TimeSpan ts = dTime - new DateTime(1970, 1, 1, 0, 0, 0);
            XmlElement nodeUnixTime = doc.CreateElement("time");
            // Math.Floor drops fractional seconds, so 86465.9 becomes 86465; times before 1970
            // give negative values.
            nodeUnixTime.InnerText = Convert.ToString(Math.Floor(ts.TotalSeconds));
            nodeTime.AppendChild(nodeUnixTime);

            XmlElement nodeZoneTime = doc.CreateElement("zone");
            // The single custom specifier %z yields the signed whole-hour UTC offset, such as +8
            // or -5.
            nodeZoneTime.InnerText = dTime.ToString("%z");
            nodeTime.AppendChild(nodeZoneTime);
            nodeRoot.AppendChild(nodeTime);

        }

        public WSDataObject Append(WSDataObject nodeObject)
        {
            if (doc == null || nodeRoot == null || nodeObject == null)
            {
                return null;
            }
            // The child must belong to this same XmlDocument, which holds for wrappers made by
            // CreateObject, CreateObjectArray or Append.
            nodeRoot.AppendChild(nodeObject.nodeRoot);
            return nodeObject;
        }

    }

    public class WSDataUnit
    {
        private XmlDocument doc = new XmlDocument();
        private XmlElement nodeRoot = null;

        public WSDataUnit(string messageNode)
        {
            // Create the xml declaration section.
            // <?xml version="1.0" encoding="UTF-8" ?>
            XmlDeclaration xmldecl = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
            doc.AppendChild(xmldecl);

            nodeRoot = doc.CreateElement(messageNode);
            doc.AppendChild(nodeRoot);
        }


        /// <summary>
        /// Unlike Append, the new element is not attached; the caller fills it and passes it to
        /// Append(WSDataObject), otherwise it never shows up in GetContent.
        /// </summary>
        public WSDataObject CreateObject(string nodeName)
        {
            if (nodeName.Length == 0)
            {
                return null;
            }

            WSDataObject nodeObject = new WSDataObject();
            nodeObject.doc = doc;
            nodeObject.nodeRoot = doc.CreateElement(nodeName);

            return nodeObject;
        }

        public WSDataObject CreateObjectArray()
        {

            WSDataObject nodeObject = new WSDataObject();
            nodeObject.doc = doc;
            // Each array entry is an element named item, so several can be appended under one
            // parent to form a list.
            nodeObject.nodeRoot = doc.CreateElement("item");

            return nodeObject;
        }

        public WSDataObject Append(string nodeName, string nodeValue)
        {
            if (nodeName.Length == 0)
            {
                return null;
            }

            WSDataObject nodeObject = new WSDataObject();
            nodeObject.doc = doc;
            nodeObject.nodeRoot = doc.CreateElement(nodeName);
            nodeObject.nodeRoot.InnerText = nodeValue;
            nodeRoot.AppendChild(nodeObject.nodeRoot);

            return nodeObject;
        }

        /// <summary>
        /// Same layout as WSDataObject.Append(string, DateTime): a child with time and zone
        /// elements, added directly under the root.
        /// </summary>
        public void Append(string nodeName, DateTime dTime)
        {
            if (doc == null || nodeRoot == null || nodeName.Length == 0)
            {
                return;
            }

            // Append node.
            XmlElement nodeTime = doc.CreateElement(nodeName);
            TimeSpan ts = dTime - new DateTime(1970, 1, 1, 0, 0, 0);
            XmlElement nodeUnixTime = doc.CreateElement("time");
            nodeUnixTime.InnerText = Convert.ToString(Math.Floor(ts.TotalSeconds));
            nodeTime.AppendChild(nodeUnixTime);

            XmlElement nodeZoneTime = doc.CreateElement("zone");
            nodeZoneTime.InnerText = dTime.ToString("%z");
            nodeTime.AppendChild(nodeZoneTime);
            nodeRoot.AppendChild(nodeTime);

        }

        public WSDataObject Append(WSDataObject nodeObject)
        {
            if (nodeObject == null)
            {
                return null;
            }
            nodeRoot.AppendChild(nodeObject.nodeRoot);
            return nodeObject;
        }

        public String GetContent()
        {
            // InnerXml includes the declaration, so the result begins with the <?xml ... ?> line,
            // followed by the root and every attached child.
            return doc.InnerXml;
        }
    }
}
