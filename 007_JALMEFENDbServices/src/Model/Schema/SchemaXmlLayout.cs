using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using JALMEFEN.DbServices.Model.DataSet;
using JALMEFEN.DbServices.Model.ImportExport;
using JALMEFEN.DbServices.Model.ImportExport.Links;

namespace JALMEFEN.DbServices.Model.Schema
{
    public class SchemaXmlLayout : IEnumerable<SchemaXmlLayout.Node>
   {
      private const int MAX_DEPTH = 10;//safegard against broken tables - seems reasonable

      public readonly Node Root = new Node("==Root==");

      private SchemaXmlLayout() { }

      public static SchemaXmlLayout fromExportTemplate(ExportTemplate relations)
      {
         var tree = buildTree(relations);
         var schemaXmlLayout = new SchemaXmlLayout();
         schemaXmlLayout.Root.Children.AddRange(tree);
         // Validation runs on the complete tree, so unique keys must agree across every place a
         // table appears, not just along one branch.
         schemaXmlLayout.Root.CheckAndGetUniqueKeys(new Dictionary<string, HashSet<string>>());
         return schemaXmlLayout;
      }

      private static IEnumerable<Node> buildTree(ExportTemplate template)
      {
         // A set is used so that a table forced to become a root more than once, by the same name
         // and link, is added only once.
         var ret = new HashSet<Node>();

         //build the root node first (the table has the table name that is unique, not the link)
         var rootNode = new Node(template.RootTable, null, null, ExportTemplate.XmlSerializer.ParseAndChekUniqueKeys(template.RootTableUniqueKeysStr, template.RootTable));
         //is the root node recursive?
         var rootSelfLink = template.GetLinksBetween(rootNode.Name, rootNode.Name).FirstOrDefault();
         // Only the first self-link is kept as the root's circular link. Further self-links
         // between the same table are ignored here.
         if (rootSelfLink != null)
         {
            rootNode.CircularLink = new LinkAndItsDirection(rootSelfLink.Link, LinkDirection.SourceToTarget);
         }
         ret.Add(rootNode);

         //links may force one of their sides to become a root of its own
         foreach (var forcingLink in template.Links)
         {
            var side = forcingLink.GetSideForcedToBecomeRoot();
            if (side.HasValue)
            {
               var forcedTableName = forcingLink.GetTableNameFor(side.Value);
               var forcedRoot = new Node(forcedTableName, null, null, ExportTemplate.XmlSerializer.ParseAndChekUniqueKeys(forcingLink.UniqueKeysString, forcedTableName));
               var forcedCircular = template.GetLinksBetween(forcedRoot.Name, forcedRoot.Name).FirstOrDefault();
               if (forcedCircular != null)
               {
                  forcedRoot.CircularLink = new LinkAndItsDirection(forcedCircular.Link, LinkDirection.SourceToTarget);
               }
               ret.Add(forcedRoot);
            }
         }

         //loop over the waves of children until no new nodes are produced; tables that are never reached are reported
         HashSet<string> leftOver = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
         foreach (var tableName in template.Tables) { leftOver.Add(tableName); }
         List<Node> lineageRoots = new List<Node>(ret);
         // At most MAX_DEPTH waves are expanded. A table deeper than 10 levels below every root
         // stays in leftOver and causes the exception below.
         for (int i = 0; lineageRoots.Any() && i < MAX_DEPTH; lineageRoots = IterateWave(template, lineageRoots), i++)//do at maximum MAX_DEPTH iterations
         {
            foreach (var n in lineageRoots)
            {
               leftOver.Remove(n.Name);
            }
         }

         // Every table of the template must be reached by some wave; tables never placed anywhere
         // abort the layout build instead of being silently dropped.
         if (leftOver.Any())
         {
            throw new Exception("Unassigned nodes remaining (must be caused by circular references or parents in different branches - please ask QZ to fix this)");
         }

         return ret;
      }

      private static List<Node> IterateWave(ExportTemplate template, IEnumerable<Node> thisWave)
      {
         List<Node> nextWave = new List<Node>();

         foreach (var n in thisWave)
         {
            string name = n.Name;
            foreach (LinkAndItsDirection linkAndDirection in template.GetAllLinksDirectedFrom(name, includeOnlyNonEmptyLinks : false))
            {
               //skip encountered circularity (alsoremove (fake) relations to same tables in the filters, we don't like them as roots! Also: circularities are the TREE structure
               var direction = linkAndDirection.Direction;//get those outside of lambda
               var link = linkAndDirection.Link;
               // Self-links are never turned into children. Recursion is carried by CircularLink
               // and expanded during traversal instead.
               if (!link.CanBeNested(direction) || link.IsCircular)
               {
                  continue;
               }

               //now check, whether we didn't visit that part of tree already (most common: scalar children, e.g. filter's organization)
               var tableName = link.GetTableNameFor(direction.Destination());
               // A child with the same table and link name under this parent is added only once,
               // even if several links lead to it.
               if (n.Children.Any(c => c.Name.Equals(tableName) && string.Equals(c.LinkName, link.LinkName)))
               {
                  continue;
               }

               //now: see whether multiple links exist for this child table and check whether any of them has a independently combinable (sub-)parent (such that wee have to look for more)
               bool addToTree = true;
               TableLinkBase circularLink = null;
               var allDirLinks = template.GetAllLinksDirectedFrom(tableName, false);
               //link: the one for that currently iterate...
               //direction: ... with this direction
               foreach (var linkAndDirectionNeighbor in allDirLinks)
               {
                  // The neighbour that is just the reverse of the link being followed leads back
                  // to the parent, so it must not block the child.
                  if (linkAndDirectionNeighbor.Link == link
                      && linkAndDirectionNeighbor.Direction.Destination() == direction.Origin())
                  {
                     continue;// same link and same direction as the currently parsed node is used to create the child
                  }

                  //if the link currently observed if a generated one, we don't want to trigger anything due to the fact that it's purpose has to be in catching
                  //data before it's written into XML (to the root of the tree).  If the table has an uplink already, everything is processed as it should be and
                  //we do not have to swoop up anything anything additional. All in all, writing out the data from one generated root table will always result in
                  //pulling out the rest of it's XML (aka catching and discarding it). For every root that may require this, exactly one hand-made "uplink" entry
                  //shall be inserted.
                  if (link is TableLinkGenerated)
                  {
                     continue;
                  }

                  //Only care if they can separately prevent nesting of the already visited (child) node into this layout tree position
                  if (linkAndDirectionNeighbor.Link.CanPreventNestingOf(link, direction))
                  {
                     //ignore circular links, but are stored for the current node via +=
                     if (linkAndDirectionNeighbor.Link.IsCircular)
                     {
                        // A circular neighbour does not block nesting; it is remembered and
                        // becomes the new child's CircularLink.
                        circularLink = linkAndDirectionNeighbor.Link;
                        continue;
                     }

                     //found the other direction leading to the same child table (e.g. CashAccount has CashAccountID and BAccountID, both are referenced from CashAccountEtc)
                     var outgoingTableOther = linkAndDirectionNeighbor.Link.GetTableNameFor(linkAndDirectionNeighbor.Direction.Destination());
                     // Another incoming link blocks nesting here only if it comes from a table
                     // outside the current branch, points elsewhere, is not a self-reference and
                     // does not split location. In that case the child is left for the wave that
                     // reaches it through the other parent.
                     if (!n.hasParent(outgoingTableOther)  //if the other link doesn't lead to a table that already exists in the branch
                         && linkAndDirectionNeighbor.Direction.Destination() != direction.Destination() //and doesn't point to the direction leading to the current child
                         && outgoingTableOther != name //and doesn't link back to itself
                         && !linkAndDirectionNeighbor.Link.CanSplitLocation) //and it doesn't split location, in which case a new node has to start at its child as root)
                     {
                        addToTree = false;
                     }
                  }
               }

               if (addToTree)
               {
                  var child = new Node(tableName, n, linkAndDirection.Link.LinkName, ExportTemplate.XmlSerializer.ParseAndChekUniqueKeys(linkAndDirection.Link.UniqueKeysString, tableName))
                  {
                     RelationToParent = linkAndDirection
                  };
                  if (circularLink != null)
                  {
                     child.CircularLink = new LinkAndItsDirection(circularLink, LinkDirection.SourceToTarget);
                  }
                  n.Children.Add(child);
                  nextWave.Add(child);
               }
            }
         }

         return nextWave;
      }

      public class Node
      {
         public readonly string Name;
         public readonly string LinkName;
         public readonly Node Parent;
         public LinkAndItsDirection RelationToParent;
         public LinkAndItsDirection CircularLink;
         public readonly List<Node> Children = new List<Node>();
         public bool HasMultipleLinksFromChild;
         public bool IsLinkedByNonChildren;
         public HashSet<string> UniqueKeys;

         public Node(string name, Node parent = null, string linkName = null, List<string> uniqueKeys = null)
         {
            Name = name;
            Parent = parent;
            LinkName = linkName;
            if (uniqueKeys != null)
            {
               UniqueKeys = new HashSet<string>(uniqueKeys, StringComparer.OrdinalIgnoreCase);
            }
         }

         /// <summary>
         /// Search whether a parent node is on the tree path.
         /// </summary>
         /// <param name="lookFor">Table name to look for</param>
         /// <returns>True if it's in the path to root, false otherwise</returns>
         public bool hasParent(string lookFor)
         {
            var node = this;
            while (node.Parent != null)
            {
               node = node.Parent;
               if (node.Name.Equals(lookFor, StringComparison.OrdinalIgnoreCase))
               {
                  return true;
               }
            }
            return false;
         }

         /// <summary>
         /// Search whether node n is a child of this node
         /// </summary>
         /// <param name="n">Node to search</param>
         /// <returns>True if it's in the path to root, false otherwise</returns>
         public bool isParentOf(Node n)
         {
            var node = n;
            while (node.Parent != null)
            {
               node = node.Parent;
               if (node.Equals(this))
               {
                  return true;
               }
            }
            return false;
         }

         /// <summary>
         /// The synthetic root has depth 0 and its direct children depth 1.
         /// </summary>
         public int Depth
         {
            get
            {
               var node = this;
               int depth = 0;
               while (node.Parent != null)
               {
                  node = node.Parent;
                  depth++;
               }
               return depth;
            }
         }

         internal static bool areOnSameBranch(Node n1, Node n2)
         {
            return n1.isParentOf(n2) || n2.isParentOf(n1);
         }

         internal Node FindChild(string tableName, String linkName = null)
         {
            // A match on this node's own name is checked case-sensitively, while children are
            // matched ignoring case; the first matching child wins.
            if (tableName == Name)
            {
               return this;
            }

            foreach (var c in Children.Where(n => n.Name.Equals(tableName, StringComparison.OrdinalIgnoreCase)))
            {
               return c;
            }

            throw new InvalidOperationException("Layout node contains no child named " + tableName);
         }

         public override int GetHashCode()
         {
            int parentHash = Parent == null ? 0 : Parent.GetHashCode();
            int nameHash = Name != null ? Name.GetHashCode() : 0;
            int linkNameHash = LinkName != null ? LinkName.GetHashCode() : 0;
            // Rotates the parent's hash left by 7 bits and mixes in name and link name, so equal
            // names under different parents usually hash differently.
            return ((parentHash << 7) | (parentHash >> (32 - 7))) ^ (nameHash * 31 + linkNameHash);
         }

         public override bool Equals(object obj)
         {
            return obj != null && (this == obj || (obj.GetType() == GetType() && Equals(obj as Node)));
         }

         public string GetFullPath(char separator = '/')
         {
            string thisPath = string.IsNullOrEmpty(LinkName) ? Name : Name + " '" + LinkName + "'";
            // Builds the path from the top down. For example, a child Orders with link name x
            // under the root gives "/==Root==/Orders 'x'".
            return (Parent == null ? string.Empty : Parent.GetFullPath(separator)) + separator + thisPath;
         }

         public override string ToString()
         {
            return $"TreeNode: {GetFullPath('-')} (with {Children.Count} immediate children)";
         }

         protected bool Equals(Node other)
         {
            return string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase) && 
                   string.Equals(LinkName, other.LinkName, StringComparison.OrdinalIgnoreCase);
         }

         internal Node MakeRecursiveNode()
         {
            // The copy is a child of this node and shares the same child Node objects, so a change
            // to one of them is seen through both.
            var result = new Node(Name, this);
            result.Children.AddRange(Children);
            result.CircularLink = CircularLink;
            // The inverted circular link serves as the copy's uplink, so the recursive child nests
            // under its own table through the self-relation.
            result.RelationToParent = CircularLink.Invert();
            return result;
         }

         /// <summary>
         /// Walks the tree in pre-order, with result mapping table names to unique keys. The first
         /// node seen for a table fixes its keys, including an empty set when it has none. Any
         /// later node of the same table with a different set throws.
         /// </summary>
         internal void CheckAndGetUniqueKeys(Dictionary<string, HashSet<string>> result)
         {
            HashSet<string> uniqueKeys;
            result.TryGetValue(Name, out uniqueKeys);
            if (UniqueKeys?.Any() == true)
            {
               if (uniqueKeys != null)
               {
                  if (!uniqueKeys.SetEquals(UniqueKeys))
                  {
                     // An empty recorded set is shown as "{empty}" so the exception names both
                     // sides clearly.
                     throw new XMLUniqueKeysInconsistentException(Name, new IEnumerable<string>[] { uniqueKeys.Any() ? uniqueKeys.AsEnumerable() : new []{ "{empty}"}, UniqueKeys });
                  }
               }
               else
               {
                  result.Add(Name, UniqueKeys);
               }
            }
            else
            {
               if (uniqueKeys?.Any() == true)
               {
                  throw new XMLUniqueKeysInconsistentException(Name, new IEnumerable<string>[] { uniqueKeys.AsEnumerable(), new []{ "{empty}"} });
               }
               if (uniqueKeys == null)
               {
                  result.Add(Name, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
               }
            }

            Children.ForEach(x => x.CheckAndGetUniqueKeys(result));
         }
      }

      public class TreeVisitor : IEnumerator<Node>
      {
         private struct InNode
         {
            public Node node;
            public int iChild;
            public int cntChildren;
            public bool recursiveVisited;

            public override string ToString()
            {
               return $"{(node == null ? "---" : node.Name)}: {iChild}/{cntChildren}";
            }


         }
         private InNode[] Path;

         /// <summary>
         /// Represents the root node the enumeration starts from.
         /// </summary>
         public readonly Node Root;

         private int Depth;
         private Node current;

         private const int ARRAY_INCREMENT = 4;

         public TreeVisitor(Node root)
         {
            Root = root;
            Path = new InNode[ARRAY_INCREMENT];
            Reset();
         }

         object IEnumerator.Current { get { return current; } }
         Node IEnumerator<Node>.Current { get { return current; } }

         public bool MoveNext()
         {
            // Each level's child index starts at -1. The first call at a level therefore lands on
            // -1 and returns that level's node itself, which is how the root is yielded before any
            // child.
            Path[Depth].iChild++; //starts at -1, so that first Depth==0 maps to the root node
            InNode node = Path[Depth];
            if (node.iChild < 0)
            {
               current = node.node;//pass the root node
               return true;
            }

            bool addingAdditionalRecursiveChild = false;

            //detect that we scanned all children already
            if (node.iChild == node.cntChildren)
            {
               // A level is popped when its children are exhausted and either its recursive copy
               // was already emitted, the level just above is itself in its recursive pass, or the
               // node has no circular link. Otherwise one extra recursive node is emitted before
               // popping.
               if ((Depth > 1 && Path[Depth - 1].recursiveVisited)
                     || node.recursiveVisited //already made the recrucive child, but not moved up yet! (the detection for that that got us right into this branch and went to add another child)
                     || node.node.CircularLink == null)//non-recursive node. Stop that level.
               {
                  Path[Depth].node = null;
                  Path[Depth].recursiveVisited = false;
                  Depth--;
                  // Popping resumes the parent's scan by calling MoveNext again; once Depth drops
                  // below zero the whole tree has been visited and enumeration ends.
                  return Depth >= 0 && MoveNext();
               }

               //if not moved up (we checked previously, we need the recursive child first!
               addingAdditionalRecursiveChild = true;
               // The flag ensures the recursive copy is produced only once per visit of this
               // level. Without it the index rewind below would emit copies forever.
               Path[Depth].recursiveVisited = true;
            }

            Node newNode;
            if (addingAdditionalRecursiveChild)
            {
               // The recursive node is returned but never pushed onto Path, so its own children
               // are not walked by this visitor.
               newNode = node.node.MakeRecursiveNode();
               // The rewind makes the next call see iChild == cntChildren again. With
               // recursiveVisited now set, that call pops the level instead of descending.
               Path[Depth].iChild--;//further increased in next call of movenext after we return - we need to re-invoke this very same child (so that it gets attached to the tree at some point), and then move on.
               current = newNode;
               return true;
            }

            //found a node
            newNode = (node.node.Children[node.iChild]);
            Depth++;
            // Path is a manual stack that grows in steps of ARRAY_INCREMENT. For example, a depth
            // of 4 grows a 4-slot array to 8.
            if (Depth >= Path.Length)
            {
               var newPath = new InNode[Path.Length + ARRAY_INCREMENT];//grow the stack array
               Array.Copy(Path, newPath, Path.Length);
               Path = newPath;
            }
            Path[Depth].node = newNode;
            Path[Depth].iChild = -1;
            Path[Depth].cntChildren = newNode.Children.Count;
            current = newNode;
            return true;
         }

         public void Reset()
         {
            Path[0] = new InNode { node = Root, iChild = -1, cntChildren = Root.Children.Count };
            Depth = 0;
            current = null;
         }

         public void Dispose()
         {

         }
      }

      public IEnumerator<Node> GetEnumerator()
      {
         return new TreeVisitor(Root);
      }

      public static Dictionary<object[], object[][]> GetNestedRows(PxDataSet ds, Node n)
      {
         // The root and top-level entries have no parent table, so there is nothing to nest and
         // null is returned.
         if (n.Parent == null) return null;
         var outerTable = ds.GetTable(n.Parent.Name);
         var nestedTable = ds.GetTable(n.Name);

         //a recursive link that cannot be nested recursively yields no nested rows
         if (n.CircularLink != null && n.RelationToParent.Link.Equals(n.CircularLink.Link) == true &&
             n.CircularLink.Link.CanRecursivellyNest == false)
         {
             return new Dictionary<object[], object[][]>();
         }

         // In present functionality, table that has generated data 
         // should not have any nested objects, in other words returned data is empty
         if (n.RelationToParent.Link is TableLinkGenerated)
         {
             return null;
         }

         return GetNestedNodes(outerTable, nestedTable, n.RelationToParent);
      }

      private static Dictionary<object[], object[][]> GetNestedNodes(PxDataTable outerTable, PxDataTable nestedTable, LinkAndItsDirection linkToParent)
      {
         var link = linkToParent.Link;
         var comparer = link.GetProjectionComparer();
         // Both grouping dictionaries use the link's projection comparer, so multi-column keys
         // compare by value rather than by array reference.
         var outerTableRowsByKey = new Dictionary<object[], List<object[]>>(comparer);
         var nestedRowsByOuterKey = new Dictionary<object[], List<object[]>>(comparer);

         // Keys are projected in the same order as Rows, so keyIndex pairs each row with its own
         // key. Both sequences must stay in step.
         var outerKeys = link.SelectProjectionForNesting(outerTable.Rows, outerTable.Columns, linkToParent.Direction.Origin()).ToArray();
         int keyIndex = 0;
         foreach (var row in outerTable.Rows)
         {
            var key = outerKeys[keyIndex++];
            // Outer rows whose key is entirely null cannot match any child, so they are left out
            // of the result altogether, not even with an empty child array.
            if (key.All(t => t == null))
            {
               //wrong result from link - we expected not to get such anomaly
               continue;
            }

            if (!outerTableRowsByKey.TryGetValue(key, out var outerRowsWithKey))
            {
               outerTableRowsByKey.Add(key, outerRowsWithKey = new List<object[]>());
            }
            outerRowsWithKey.Add(row);
         }



         var nestedKeys = link.SelectProjectionForNesting(nestedTable.Rows, nestedTable.Columns, linkToParent.Direction.Destination()).ToArray();
         keyIndex = 0;
         foreach (var row in nestedTable.Rows)
         {
            var key = nestedKeys[keyIndex++];
            if (!nestedRowsByOuterKey.TryGetValue(key, out var key2Children))
            {
               nestedRowsByOuterKey.Add(key, key2Children = new List<object[]>());
            }
            key2Children.Add(row);
         }

         var result = new Dictionary<object[], object[][]>();
         // Every outer row sharing a key receives the same children array instance. Two orders
         // with the same customer key both point at one array of that customer's rows.
         foreach (var key in outerTableRowsByKey.Keys)
         {
            var children = nestedRowsByOuterKey.TryGetValue(key, out var lst) ? lst.ToArray() : PxDataSet.EmptyArrayOfArrays;
            foreach (var row in outerTableRowsByKey[key])
            {
               // The result is keyed by row array instances using the default comparer, so lookups
               // must pass the very row object taken from outerTable.Rows.
               result.Add(row, children);
            }
         }

         var orphans = new List<object[]>();
         foreach (var kv in nestedRowsByOuterKey.Where(kv => !outerTableRowsByKey.ContainsKey(kv.Key)))
         {
            orphans.AddRange(kv.Value);
         }

         if (orphans.Any())
         {
            // Nested rows whose key matches no outer row are collected under a fresh empty array
            // key. That key can only be found by enumerating the dictionary, never by lookup with
            // another array.
            result.Add(new object[0], orphans.ToArray());
         }

         return result;
      }

      //Find the closest common parent for a table node
      internal static Node findCommonParent(Node n1, Node n2)
      {
         var depth1 = n1.Depth;
         var depth2 = n2.Depth;
         // Both nodes are first lifted to the same depth, then climbed in step until they meet.
         // The result is null when they share no ancestor, since != compares references.
         while (depth2 > depth1)
         {
            n2 = n2.Parent;
            depth2--;
         }

         while (depth1 > depth2)
         {
            n1 = n1.Parent;
            depth1--;
         }

         while (n1 != n2 && n1 != null)
         {
            n1 = n1.Parent;
            n2 = n2.Parent;
         }

         return n1;

      }

      IEnumerator IEnumerable.GetEnumerator()
      {
         return new TreeVisitor(Root);
      }

      public static class XmlWriter
      {
         internal static void WriteAllNodes(System.Xml.XmlWriter xs, SchemaXmlLayout Layout)
         {
            foreach (var node in Layout.Root.Children)
            {
               writeLayoutNode(xs, node);
            }
         }

         private static void writeLayoutNode(System.Xml.XmlWriter xs, Node node)
         {
            xs.WriteStartElement("table");
            xs.WriteAttributeString("name", node.Name);
            if (node.HasMultipleLinksFromChild)
            {
               xs.WriteAttributeString("multiple-links-from-child", "true");
            }
            if (node.IsLinkedByNonChildren)
            {
               xs.WriteAttributeString("linked-by-non-children", "true");
            }
            if (node.RelationToParent != null)
            {
               xs.WriteAttributeString("uplink", node.RelationToParent.AllColumnsToString());
            }
            if (node.CircularLink != null)
            {
               xs.WriteAttributeString("recursion", node.CircularLink.AllColumnsToString());
            }
            if (!string.IsNullOrWhiteSpace(node.LinkName))
            {
               xs.WriteAttributeString("linkname", node.LinkName);
            }

            if (node.UniqueKeys?.Any() == true)
            {
               xs.WriteAttributeString("unique-key", ExportTemplate.XmlSerializer.SideToString(node.Name, node.UniqueKeys));
            }

            if (node.Children.Any())
            {
               foreach (var child in node.Children)
               {
                  writeLayoutNode(xs, child);
               }
            }

            xs.WriteEndElement();
         }
      }

      public static class XmlReader
      {
         internal static SchemaXmlLayout ReadLayout(XElement xLayout, ExportTemplate Relations)
         {
            var ret = new SchemaXmlLayout();
            foreach (var xNode in xLayout.Elements())
            {
               ret.Root.Children.Add(readLayoutNode(xNode, null, Relations));
            }

            return ret;
         }

         private static Node readLayoutNode(XElement elt, Node parent, ExportTemplate relations)
         {
            string tableName = elt.Attribute("name").Value;
            var xLinkName = elt.Attribute("linkname");
            string linkName = xLinkName?.Value;
            var uniqueKeyAttr = elt.Attribute("unique-key");
            var ret = new Node(tableName, parent, linkName, ExportTemplate.XmlSerializer.ParseAndChekUniqueKeys(uniqueKeyAttr?.Value, tableName));
            foreach (var child in elt.Elements())
            {
               ret.Children.Add(readLayoutNode(child, ret, relations));
            }
            var xUplink = elt.Attribute("uplink");
            // The uplink attribute is ignored on top-level tables because they have no parent to
            // link to.
            if (xUplink != null && parent != null)
            {
               ret.RelationToParent = relations.FindLink(tableName, parent.Name, parseColumns(xUplink.Value));
            }
            var xRecursion = elt.Attribute("recursion");
            if (xRecursion != null)
            {
               ret.CircularLink = relations.FindLink(tableName, tableName, parseColumns(xRecursion.Value));
            }

            return ret;
         }

         private static List<Tuple<string, string>> parseColumns(String encodedLink)
         {
            var ret = new List<Tuple<string, string>>();
            // The expected form is "(a,b)=(c,d)", which yields the pairs (a,c) and (b,d). Pairs
            // are matched by position, so the right side needs at least as many columns as the
            // left.
            var components = encodedLink.Split('=');
            components[0] = components[0].Trim(' ', ')', '(');
            components[1] = components[1].Trim(' ', ')', '(');
            var left = components[0].Split(',');
            var right = components[1].Split(',');
            for (int i = 0; i < left.Length; i++)
            {
               ret.Add(Tuple.Create(left[i].Trim(), right[i].Trim()));
            }

            return ret;
         }
      }
   }
}
