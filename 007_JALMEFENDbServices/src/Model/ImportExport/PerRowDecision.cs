/*
 * Holds the planned action for one row during an import and the rule that chooses it. whatToDoWith
 * maps four inputs to an action: whether the row came from the database, whether it matches a row
 * on the other side, the import mode and its nesting depth. The decision object carries the row
 * values, the columns picked for a selective update, and its place in a parent chain set by
 * SetParent. Two flags record whether the row was reached in the database pass and in the XML
 * pass.
 */
using JALMEFEN.DbServices.Model.ImportExport.Links;
using JALMEFEN.DbServices.Model.Schema;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JALMEFEN.DbServices.Model.ImportExport
{
    public class PerRowDecision
    {
        /// <summary>
        /// Action is fixed at construction, while RowData and the update-related fields stay
        /// writable afterwards.
        /// </summary>
        public readonly PerRowAction Action;
        public object[] RowData;
        public HashSet<string> ColumnsForSelectiveUpdate;
        public bool CanUpdateByPrimaryKeyOnly;
        public PerRowDecision Parent { get; private set; }
        public int Depth { get; private set; }
        public TableLinkBase ParentLink { get; private set; }
        public bool VisitedInDbPass;
        public bool VisitedInXmlPass;

        /// <summary>
        /// Database rows are never inserted or updated here: they are either kept (Skip) or removed
        /// (Drop). Update drops unmatched database rows, updates matched source rows and inserts
        /// unmatched ones, so fromDatabase=false with intersects=true gives Update. A mode not
        /// listed falls through to Skip.
        /// </summary>
        public static PerRowAction whatToDoWith(bool fromDatabase, bool intersects, RecordImportMode mode, int depth) {
            switch (mode) {
                case RecordImportMode.InsertAllUnconditional: {
                        if (fromDatabase) {
                            return PerRowAction.Skip;
                        } else {
                            return PerRowAction.Insert;
                        }
                    }
                case RecordImportMode.Update: {
                        if (fromDatabase && !intersects) {
                            return PerRowAction.Drop;
                        } else {
                            if (fromDatabase) {
                                return PerRowAction.Skip;
                            } else if (intersects) {
                                return PerRowAction.Update;
                            } else {
                                return PerRowAction.Insert;
                            }
                        }
                    }
                case RecordImportMode.Replace: {
                        // At the root, Replace drops every database row and inserts every source
                        // row whether or not they match. Below the root it follows the same rules
                        // as Update.
                        if (depth == 0) {
                            if (fromDatabase) {
                                return PerRowAction.Drop;
                            } else {
                                return PerRowAction.Insert;
                            }
                        } else {
                            //current rule is to require all nested tables to have replacements in source for all rows
                            if (fromDatabase && !intersects) {
                                return PerRowAction.Drop;
                            } else {
                                if (fromDatabase) {
                                    return PerRowAction.Skip;
                                } else if (intersects) {
                                    return PerRowAction.Update;
                                } else {
                                    return PerRowAction.Insert;
                                }
                            }
                        }
                    }
                // Only source rows with no match are inserted; matched source rows and all
                // database rows are left alone.
                case RecordImportMode.InsertOnlyComplement: {
                        if (fromDatabase) {
                            return PerRowAction.Skip;
                        } else if (intersects) {
                            return PerRowAction.Skip;
                        } else {
                            return PerRowAction.Insert;
                        }
                    }
                // Same as Update, except that unmatched database rows are kept instead of dropped.
                case RecordImportMode.InsertUpdateIntersection: {
                        if (fromDatabase) {
                            return PerRowAction.Skip;
                        } else if (intersects) {
                            return PerRowAction.Update;
                        } else {
                            return PerRowAction.Insert;
                        }
                    }
            }
            return PerRowAction.Skip;
        }

        public PerRowDecision(
            PerRowAction action,
            object[] rowData = null
            ) {
            VisitedInDbPass = false;
            VisitedInXmlPass = false;
            Action = action;
            RowData = rowData;
        }

        public override string ToString() {
            // A null RowData prints as empty brackets.
            return Action.ToString() + " row [" + string.Join(",", RowData ?? new object[0])+"]";
        }
        /// <summary>
        /// Sets only the flag for the given pass and leaves the other unchanged, so both flags can
        /// end up true.
        /// </summary>
        internal void SetVisited(bool isDb) {
            if (isDb) {
                VisitedInDbPass = true;
            } else {
                VisitedInXmlPass = true;
            }
        }
        internal void SetParent(PerRowDecision parent, TableLinkBase parentLink) {
            Parent = parent;
            ParentLink = parentLink;
            // Depth is one more than the parent's, so a decision without a parent is 0 and its
            // child is 1.
            Depth = parent == null ? 0 : (parent.Depth + 1);
        }
    }

}
