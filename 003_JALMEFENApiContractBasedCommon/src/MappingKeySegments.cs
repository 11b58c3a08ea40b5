/*
 * Builds and parses the slash-separated keys of mapping rows. An entity key is "E/{entityId}", an
 * action key adds an "A{actionId}" segment, and a field segment is either a plain field id or an
 * inheritance segment "{entityId}I{fieldId}", used when the field is defined on another entity.
 * GetEntityFieldTuple turns the segments that follow the leading ones into an (entity, field,
 * action) tuple used for grouping.
 */
using System;
using System.Linq;

namespace JALMEFEN.Api.ContractBased.Common
{
    public static class MappingKeySegments
    {
        public const string Separator = "/";
        private static readonly char SeparatorChar = Separator[0];
        public const string I = "I";
        const string E = "E";
        public const string A = "A";

        public static string Concat(string key, string segment)
        {
            return key + Separator + segment;
        }
        /// <summary>
        /// A null id becomes an empty segment, so the key ends with a bare separator.
        /// </summary>
        public static string Concat(string key, int? id)
        {
            return Concat(key, id.ToString());
        }
        public static string Concat(int? parentId, int? id)
        {
            return Concat(parentId.ToString(), id);
        }

        public static string[] Split(string key) => key.Split(SeparatorChar);

        public static string CreateInheritanceSegment(int entityId, int fieldId)
        {
            return entityId.ToString("0") + I + fieldId.ToString("0");
        }
        /// <summary>
        /// Detected by an "I" anywhere in the segment; IsActionSegment does the same with "A".
        /// </summary>
        public static bool IsInheritanceSegment(string segment)
        {
            return segment.Contains(I);
        }
        public static bool IsActionSegment(string segment)
        {
            return segment.Contains(A);
        }

        public static string CreateMappingKey(string baseMappingKey, int entityId, int? entityDefiningField, int? fieldId)
        {
            // When the field belongs to entityId itself the segment is the field id, such as "7";
            // otherwise it is a segment such as "3I9", and both nullable ids must then have values
            // or Value throws.
            return Concat(baseMappingKey, entityDefiningField == entityId ? fieldId.ToString() : CreateInheritanceSegment(entityDefiningField.Value, fieldId.Value));
        }
        public static string CreateEntityMappingKey(int entityId)
        {
            return Concat(E, new int?(entityId));
        }
        public static string CreateEntityActionMappingKey(int entityId, int actionId)
        {
            return Concat(CreateEntityMappingKey(entityId), A + actionId.ToString("0"));
        }

        public static Tuple<int?, int?, int?> GetEntityFieldTuple(string[] mappingKeySplit)
        {
            // A single segment yields (id, null, null).
            if (mappingKeySplit.Length == 1)
                return Tuple.Create<int?, int?, int?>(int.Parse(mappingKeySplit[0]), null, null);
            string secondSegment = mappingKeySplit[1];
            int? entityId;
            int? entityFieldId = null;
            int? actionId = null;
            // The inheritance check runs first: "3I9" gives (3, 9, null) and ignores the first
            // segment, "A2" after "5" gives (5, null, 2), and a plain "7" after "5" gives (5, 7,
            // null).
            if (IsInheritanceSegment(secondSegment))
            {
                var ids = secondSegment.Split(new[] { I }, StringSplitOptions.RemoveEmptyEntries);
                entityId = int.Parse(ids[0]);
                entityFieldId = int.Parse(ids[1]);
            }
            else if (IsActionSegment(secondSegment))
            {
                var ids = secondSegment.Split(new[] { A }, StringSplitOptions.RemoveEmptyEntries);
                entityId = int.Parse(mappingKeySplit[0]);
                actionId = int.Parse(ids[0]);
            }
            else
            {
                entityId = int.Parse(mappingKeySplit[0]);
                entityFieldId = int.Parse(mappingKeySplit[1]);
            }
            return Tuple.Create<int?, int?, int?>(entityId, entityFieldId, actionId);
        }
    }
}
