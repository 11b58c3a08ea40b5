/*
 * Brings exported XML entities up to a newer layout by running upgrader classes found through
 * reflection. The upgrader types are collected once, on first use, and grouped by the entity name
 * they handle along with the highest version any of them upgrades from. TryUpgradeEntity looks up
 * the upgraders for the template's root table and runs the applicable ones in version order. Each
 * one gets the element, template and layout left by the previous one, and the final values are
 * returned through ref parameters. When DataUploader.PreserveMissingNoteIds is set, NoteID
 * attributes that were not in the input are stripped afterwards.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.Collections.Generic;
using JALMEFEN.DbServices.Model.Schema;
using JALMEFEN.DbServices.Utils;

namespace JALMEFEN.DbServices.Model.ImportExport.Upgrade
{
    public class XmlEntityBeingUpgraded {
        public XElement Data;
        public ExportTemplate Template;
        public SchemaXmlLayout Layout;
    }
    public static class XmlUpgradeHelper
    {
        /// <summary>
        /// Built on first access and shared afterwards. Each entity name maps to the highest
        /// MaxVersionToUpgradeFrom among its upgraders, paired with all of their types.
        /// </summary>
        public static Lazy<IDictionary<string, Tuple<int, List<Type>>>> ClassesToUpdateEntity = new Lazy<IDictionary<string, Tuple<int, List<Type>>>>(collectAllClassesToUpdateEntities);
        private static IDictionary<string, Tuple<int, List<Type>>> collectAllClassesToUpdateEntities() {
            var output = new MultiMap<string, Type>(StringComparer.OrdinalIgnoreCase);
            var maxTimestampsProcessed = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var upgraderType in ReflectionUtils.EnumarateImplementationsAcrossAllLoadedAssemblies(typeof(XmlEntityUpgrader))) {
                try {
                    // An instance is made only to read its entity name and version. Any type that
                    // fails to construct or cast ends in the empty catch and is skipped silently.
                    var updater = Activator.CreateInstance(upgraderType) as XmlEntityUpgrader; 
                    output.Add(updater.EntityNameToUpgrade, upgraderType);
                    int maxTimeStamp;
                    // Keeps the largest version seen per entity: with upgraders at 20170101 and
                    // 20180101, the stored value is 20180101.
                    if (!maxTimestampsProcessed.TryGetValue(updater.EntityNameToUpgrade, out maxTimeStamp) || maxTimeStamp < updater.MaxVersionToUpgradeFrom) {
                        maxTimestampsProcessed[updater.EntityNameToUpgrade] = updater.MaxVersionToUpgradeFrom;
                    }
                } catch (Exception) {
                }
            }
            var result = new Dictionary<string, Tuple<int, List<Type>>>();
            foreach (var pair in output) {
                result.Add(pair.Key, Tuple.Create(maxTimestampsProcessed[pair.Key], pair.Value));
            }
            return result;
        }
        public static bool TryUpgradeEntity(XElement item, ref ExportTemplate tpl, ref SchemaXmlLayout layout) {
            // A template with no RelationsVersion counts as 20160101, so only upgraders with a
            // higher MaxVersionToUpgradeFrom apply.
            int effectiveTimeStamp = tpl.RelationsVersion.GetValueOrDefault(20160101);
            Tuple<int, List<Type>> updaters;
            if (!ClassesToUpdateEntity.Value.TryGetValue(tpl.RootTable, out updaters)) {
                return false;
            }
            // NoteIDs are gathered before any upgrader touches the element, so ones added later
            // can be told apart.
            var notesIdForExistingProperties = DataUploader.PreserveMissingNoteIds ? collectNoteIds(item) : null;
            bool anything = false;
            // Fresh upgrader instances are made on each call. Upgraders at or below the effective
            // version are skipped, and ties on version run by OrderNumber. With effective version
            // 20170101, upgraders at 20170101, 20180101 and 20190101 give two runs, starting with
            // 20180101.
            foreach (var upgrader in updaters.Item2.Select(t => Activator.CreateInstance(t) as XmlEntityUpgrader)
                .Where(u=> u.MaxVersionToUpgradeFrom > effectiveTimeStamp)
                .OrderBy(u=>u.MaxVersionToUpgradeFrom).ThenBy(u=>u.OrderNumber)) {
                var xmlEntity = new XmlEntityBeingUpgraded() { Data = item, Layout = layout, Template = tpl };
                bool result = upgrader.Upgrade(xmlEntity);
                // Only a successful upgrade's output is carried forward; a false result leaves
                // item, tpl and layout unchanged for the next upgrader.
                if (result) {
                    item = xmlEntity.Data;
                    tpl = xmlEntity.Template;
                    layout = xmlEntity.Layout;
                    anything = true;
                }
            }
            if (anything && notesIdForExistingProperties != null) {
                removeNoteIdsAddedByUpgraders(item, notesIdForExistingProperties);
            }
            return anything;
        }

        /// <summary>
        /// Gathers NoteID attribute values, with the name matched ignoring case, from the element
        /// and every descendant.
        /// </summary>
        private static HashSet<string> collectNoteIds(XElement item) {
            var sourceNoteIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var el in item.DescendantsAndSelf()) {
                foreach (var attr in el.Attributes()) {
                    if (attr.Name.LocalName.Equals("NoteID", StringComparison.OrdinalIgnoreCase)) {
                        sourceNoteIds.Add(attr.Value);
                    }
                }
            }
            return sourceNoteIds;
        }

        private static void removeNoteIdsAddedByUpgraders(XElement item, HashSet<string> sourceNoteIds) {
            foreach (var el in item.DescendantsAndSelf()) {
                // Attributes are copied to a list first, because removing them while enumerating
                // the live sequence would change it mid-loop.
                foreach (var attr in el.Attributes().ToList()) {
                    if (attr.Name.LocalName.Equals("NoteID", StringComparison.OrdinalIgnoreCase)) {
                        if (!sourceNoteIds.Contains(attr.Value)) {
                            attr.Remove();
                        }
                    }
                }
            }
        }
    }
}
