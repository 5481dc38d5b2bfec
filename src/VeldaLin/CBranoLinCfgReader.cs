/*
 * Reads a settings XML file from the application's startup folder once, then returns the text of
 * every item under the items element whose config attribute matches a requested name. Load errors
 * are only printed.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Xml;

namespace VeldaLin
{
    internal sealed class CBranoLinCfgReader
    {
        private XmlDocument m_doc;
        public CBranoLinCfgReader()
        {
            try
            {
                // Created before Load, so after a failed load the document is empty and lookups
                // find nothing instead of hitting null.
                m_doc = new XmlDocument();
                m_doc.Load(Path.Combine(Application.StartupPath, "BranoLinConfig.xml"));
            }
            catch (Exception ex)
            {
                global::System.Console.WriteLine(ex.Message);
            }
        }
        public string[] GetList(string strConfig)
        {
            List<string> list = new List<string>();
            // Get all items from the <item> node
            XmlNodeList nodeList = m_doc.SelectNodes(string.Format("/BranoLinConfig/Body/items[@config='{0}']/item", strConfig));
            foreach (XmlNode node in nodeList)
            {
                list.Add(node.InnerText);
            }

            // An unknown config name and an items element with no item children both throw here,
            // never returning an empty array.
            if (list.Count > 0)
            {
                global::System.Console.WriteLine("{0} list is loaded", strConfig);
                return list.ToArray();
            }
            else
                throw new Exception("List not found in config xml");
        }
    }
}
