/*
 * Upgrades a config file in place. Upgrade loads the file at the given path and sets two
 * compilation attributes. It rewrites four appSettings values and appends an httpCompression block
 * to system.webServer if none exists. It then walks the whole tree with AddRemoveNodes and saves
 * back to the same path. AddRemoveNodes handles children before their parent: in each element,
 * every named add without a matching named remove gets a new remove prepended.
 * CreateAttributeIfNotExists sets that remove's name attribute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using JALMEFEN.WebConfig.Migration.Code;
using JALMEFEN.WebConfig.Tools;

namespace JALMEFEN.WebConfig
{
    public class BuildWebConfig
    {
        /// <summary> Excluded sections that already contain remove tags.</summary>
        private const string excludeRemoveTags = ";httpModules;httpHandlers;multiAuth;";

        public static void Upgrade(string webConfig, string buildVersion)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(webConfig);

            // Update System.Web Section
            XmlNode compilationNode = doc.SelectSingleNode("configuration/system.web/compilation");
            // The compilation element and both of these attributes must already exist, because the
            // indexer returns null for an absent attribute.
            compilationNode.Attributes["batch"].Value = "True";
            compilationNode.Attributes["optimizeCompilations"].Value = "False";

            // Update Application Settings
            var appSettings = XmlCommandWrapper.GetAppSettings(doc);
            foreach (XmlNode item in appSettings.ChildNodes)
            {
                // Non-element children such as comments have null Attributes, so the key is null
                // and no case matches.
                switch (item.Attributes?["key"]?.Value)
                {
                    case "Version":
                        // Each matched add must carry a value attribute.
                        item.Attributes["value"].Value = buildVersion;
                        break;
                    case "CompilePages":
                        item.Attributes["value"].Value = "True";
                        break;
                    case "DisableScheduleProcessor":
                        item.Attributes["value"].Value = "False";
                        break;
                    case "EnableWorkflowValidationOnStartup":
                        item.Attributes["value"].Value = "False";
                        break;
                }
            }

            // Added web server compression settings
            XmlNode webServerNode = doc.SelectSingleNode("configuration/system.webServer");
            // This text is appended only when system.webServer has no httpCompression element yet.
            if (webServerNode.SelectSingleNode("httpCompression") == null)
            webServerNode.InnerXml += @"
  <httpCompression directory=""%SystemDrive%\inetpub\temp\IIS Temporary Compressed Files"">
             <scheme name=""gzip"" dll=""%Windir%\system32\inetsrv\gzip.dll"" dynamicCompressionLevel=""9"" />
             <dynamicTypes>
                 <add mimeType=""text/*"" enabled=""true"" />
                 <add mimeType=""message/*"" enabled=""true"" />
                 <add mimeType=""application/x-javascript"" enabled=""true"" />
                 <add mimeType=""application/javascript"" enabled=""true"" />
                 <add mimeType=""application/xslt+xml"" enabled=""true"" />
                 <add mimeType=""*/*"" enabled=""false"" />
             </dynamicTypes>
             <staticTypes>
                 <add mimeType=""text/*"" enabled=""true"" />
                 <add mimeType=""message/*"" enabled=""true"" />
                 <add mimeType=""application/javascript"" enabled=""true"" />
                 <add mimeType=""*/*"" enabled=""false"" />
             </staticTypes>
         </httpCompression>";

            // This runs after the compression block is added, but the add elements there carry
            // mimeType rather than name, so they get no remove tags.
            AddRemoveNodes(doc, doc.DocumentElement);

            doc.Save(webConfig);
        }

        /// <summary>
        /// The method recursively bypasses the nodes of the document and
        /// adds the <c>remove</c> tag with the required value to the nodes that only contain the <c>add</c> tag.
        /// </summary>
        /// <param name="doc">Work document.</param>
        /// <param name="node">Working node in the document.</param>
        private static void AddRemoveNodes(XmlDocument doc, XmlNode node)
        {
            // Names are wrapped in semicolons so only whole names match; an excluded element gets
            // no remove tags, and neither does anything under it.
            if (
                // Exclude required nodes.
                excludeRemoveTags.Contains($";{node.Name};")
            )
            {
                return;
            }

            foreach (XmlNode childNode in node.ChildNodes)
            {
                // Only children that have children of their own are visited, so leaf add elements
                // are not recursed into.
                if (childNode.ChildNodes.Count > 0)
                {
                    AddRemoveNodes(doc, childNode);
                }
            }

            // All names of <c>add</c> tags.
            List<string> addNodeNames = new List<string>();
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.Name != "add")
                {
                    continue;
                }

                XmlAttribute attribute = child.Attributes["name"];
                if (attribute != null)
                {
                    addNodeNames.Add(attribute.Value);
                }
            }

            // Exclude the existing names of the <c>remove</c> tags.
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.Name != "remove")
                {
                    continue;
                }

                XmlAttribute attribute = child.Attributes["name"];
                // Removes without a name, or naming no add in this element, leave the list
                // unchanged.
                if (attribute == null || !addNodeNames.Contains(attribute.Value))
                {
                    continue;
                }

                // List.Remove drops one occurrence per matching remove tag.
                addNodeNames.Remove(attribute.Value);
            }

            foreach (var nodeName in addNodeNames)
            {
                // The new element takes the parent's prefix and namespace.
                var newNode = doc.CreateElement(node.Prefix, "remove", node.NamespaceURI);
                CreateAttributeIfNotExists(newNode, "name", nodeName);
                // Prepending puts the removes before the adds and in reverse collection order:
                // adds named a then b yield remove b, remove a, add a, add b.
                node.PrependChild(newNode);
            }
        }

        /// <summary>
        /// Returns the existing attribute if present, otherwise appends a new one; a null value
        /// leaves an existing value untouched.
        /// </summary>
        private static XmlAttribute CreateAttributeIfNotExists(XmlNode node, string name, string valueToAssign = null)
        {
            XmlAttribute attr = node.Attributes[name];
            if (attr == null)
            {
                attr = node.OwnerDocument.CreateAttribute(name);
                node.Attributes.Append(attr);
            }

            if (valueToAssign != null)
            {
                attr.Value = valueToAssign;
            }
            return attr;
        }
    }
}
