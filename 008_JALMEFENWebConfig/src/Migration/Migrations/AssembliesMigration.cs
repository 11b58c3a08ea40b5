using System;
using System.Collections.Generic;
using System.Xml;
using JALMEFEN.WebConfig.Migration.Code;
using JALMEFEN.WebConfig.Tools;

namespace JALMEFEN.WebConfig.Migration.Migrations
{
  /// <summary>
  /// Migration for updating assemblies section in Web.config
  /// </summary>
  internal sealed class AssembliesMigration : WebConfigMigrationBase
  {
    internal AssembliesMigration(WebMigrationOptions options)
      : base(options) { }

    /// <summary>
    /// Rebuilds the assembly list in the default order, keeping the current file's entries where
    /// the names match.
    /// </summary>
    internal override int ImplementDate => 20250901;

    internal override bool Process()
    {
      // Skips the migration if the current file has no assemblies section while the default one
      // has it.
      const string assembliesXPath = "configuration/system.web/compilation/assemblies";
      
      // Get assemblies section from default Web.config
      XmlNode defaultAssembliesNode = _default.SelectSingleNode(assembliesXPath);
      if (defaultAssembliesNode == null)
      {
        // No assemblies section in default, nothing to migrate
        return true;
      }

      // Get assemblies section from current Web.config
      XmlNode currentAssembliesNode = _current.SelectSingleNode(assembliesXPath);
      if (currentAssembliesNode == null)
      {
        // No assemblies section in current, nothing to merge into
        return true;
      }

      // Get assemblies from default Web.config
      var defaultAssemblies = GetAssembliesFromNode(defaultAssembliesNode);

      // Get assemblies from current Web.config
      var currentAssemblies = GetAssembliesFromNode(currentAssembliesNode);

      // Merge: maintain default order, but use current version for existing assemblies
      // and append any current assemblies not in default
      var mergedAssemblies = MergeAssembliesWithOrder(defaultAssemblies, currentAssemblies, defaultAssembliesNode);

      // Replace the assemblies section in current Web.config
      RebuildAssembliesSection(currentAssembliesNode, mergedAssemblies);

      return true;
    }

    /// <summary>
    /// Extracts all assemblies from an assemblies node
    /// </summary>
    private Dictionary<string, XmlNode> GetAssembliesFromNode(XmlNode assembliesNode)
    {
      var assemblies = new Dictionary<string, XmlNode>();

      foreach (XmlNode child in assembliesNode.ChildNodes)
      {
        if (child.NodeType != XmlNodeType.Element || child.Name != "add")
          continue;

        var assemblyAttr = child.Attributes["assembly"];
        if (assemblyAttr == null)
          continue;

        string assemblyValue = assemblyAttr.Value;
        // Extract assembly name (part before the comma)
        string assemblyName = GetAssemblyName(assemblyValue);
        
        // Assemblies are keyed by simple name, so version differences count as the same assembly
        // and the first entry wins.
        if (!assemblies.ContainsKey(assemblyName))
        {
          assemblies[assemblyName] = child;
        }
      }

      return assemblies;
    }

    /// <summary>
    /// Extracts assembly name from full assembly string
    /// Format: "AssemblyName, Version=..., Culture=neutral, PublicKeyToken=..."
    /// </summary>
    private string GetAssemblyName(string fullAssemblyString)
    {
      int commaIndex = fullAssemblyString.IndexOf(',');
      // A leading comma or a missing comma keeps the whole trimmed string as the name.
      if (commaIndex > 0)
      {
        return fullAssemblyString.Substring(0, commaIndex).Trim();
      }
      return fullAssemblyString.Trim();
    }

    /// <summary>
    /// Merges assemblies maintaining default order, using current version when it exists,
    /// and appending current assemblies not in default
    /// </summary>
    private List<KeyValuePair<string, XmlNode>> MergeAssembliesWithOrder(
      Dictionary<string, XmlNode> defaultAssemblies, 
      Dictionary<string, XmlNode> currentAssemblies,
      XmlNode defaultAssembliesNode)
    {
      var result = new List<KeyValuePair<string, XmlNode>>();

      // First, process assemblies in default order
      foreach (XmlNode child in defaultAssembliesNode.ChildNodes)
      {
        if (child.NodeType != XmlNodeType.Element || child.Name != "add")
          continue;

        var assemblyAttr = child.Attributes["assembly"];
        if (assemblyAttr == null)
          continue;

        string assemblyValue = assemblyAttr.Value;
        string assemblyName = GetAssemblyName(assemblyValue);

        // Use current version if it exists, otherwise use default
        XmlNode nodeToUse = currentAssemblies.ContainsKey(assemblyName)
          ? currentAssemblies[assemblyName]
          : defaultAssemblies[assemblyName];

        // The default's full assembly string is used as the key even when the current node is
        // chosen.
        result.Add(new KeyValuePair<string, XmlNode>(assemblyValue, nodeToUse));
      }

      // Then append current assemblies that are NOT in default
      foreach (var currentAssembly in currentAssemblies)
      {
        // Current-only assemblies are appended in the order the dictionary returns them.
        if (!defaultAssemblies.ContainsKey(currentAssembly.Key))
        {
          var assemblyAttr = currentAssembly.Value.Attributes["assembly"];
          if (assemblyAttr != null)
          {
            result.Add(new KeyValuePair<string, XmlNode>(assemblyAttr.Value, currentAssembly.Value));
          }
        }
      }

      return result;
    }

    /// <summary>
    /// Rebuilds the assemblies section with properly ordered items
    /// </summary>
    private void RebuildAssembliesSection(XmlNode assembliesNode, List<KeyValuePair<string, XmlNode>> orderedAssemblies)
    {
      // Remove all existing add elements
      assembliesNode.RemoveAll();

      // Add assemblies in the merged order
      foreach (var assembly in orderedAssemblies)
      {
        // Import node from current document to new document if needed
        XmlNode importedNode = assembliesNode.OwnerDocument.ImportNode(assembly.Value, true);
        // RemoveAll also strips the section's own attributes and any remove or clear children, not
        // just add entries.
        assembliesNode.AppendChild(importedNode);
      }
    }
  }
}
