/*
 * Builds an Endpoint object graph for one gate version and interface name by reading the endpoint
 * definition tables through the point, and every query is limited by the same company filter built
 * once in the constructor. GetEndpoint takes the single matching EntityEndpoint row and turns each
 * matching EntityDescription row into an entity of the kind its ObjectType names, then adds that
 * entity's fields. Top-level entities and reports also get mappings from EntityMapping rows, whose
 * slash-separated keys are parsed by MappingKeySegments, matched against the extended field list
 * and followed recursively into nested field types. Top-level entities also get their actions,
 * action parameters and action mappings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using JALMEFEN.Api.ContractBased.Common.Model;
using JALMEFEN.DbServices;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.QueryObjectModel;

namespace JALMEFEN.Api.ContractBased.Common
{
    /// <summary>
    /// Reads the various custom endpoint definition tables for a given gate version
    /// and interface name and assembles an Endpoint definition.
    /// </summary>
    public class EndpointDownloader
    {
        private readonly PointDbmsBase _point;
        private readonly int _companyId;
        /// <summary>
        /// Computed once from the company id and the point's companies and joined into every query
        /// below, so each table read is limited the same way.
        /// </summary>
        private readonly YaqlCondition _companyIdFilter;

        public YaqlCondition CompanyIdFilter => _companyIdFilter;

        public EndpointDownloader(PointDbmsBase point, int companyId)
        {
            _point = point;
            _companyId = companyId;
            // Calls the point's getCompanies while building the filter, so the point must be
            // usable when the downloader is created.
            _companyIdFilter = Yaql.companyIdEq(_companyId, _point.getCompanies(true), true, null, false);
        }

        public Endpoint GetEndpoint(string version, string name)
        {
            // The entity sequence is lazy, so ToArray here runs all entity, field, mapping and
            // action queries before the Endpoint is returned; GetEndpointData throws unless
            // exactly one endpoint row matches.
            return new Endpoint(GetEndpointData(version, name))
            {
                Items = GetEntityDescriptions(version, name).ToArray()
            };
        }

        private IEnumerable<Entity> GetEntityDescriptions(string version, string name)
        {
            var entityDescriptions = _point.GetTable("EntityDescription", FileMode.Open);

            // Uses the same version, name and company condition as the endpoint row, so only the
            // entities of that endpoint are read.
            var result = entityDescriptions.ReadRows(GetEndpointCondition(version, name), null, null);

            foreach (var entityDesc in result.Select(c => c.AsDictionary(entityDescriptions.Header.Columns)))
            {
                int entityId = (int)entityDesc["EntityId"];

                Entity entity;
                string type = (string)entityDesc["ObjectType"];
                // ObjectType selects the entity kind: T and R also read mappings, only T reads
                // actions, and any other letter throws, which also stops the enumeration inside
                // GetEndpoint.
                switch (type)
                {
                    case "T":
                        {
                            var e = new EndpointTopLevelEntity(GetEntityMappings(entityId, (string)entityDesc["ObjectName"], version, name), entityDesc);
                            // DefaultActionId is passed so that the matching action can be flagged
                            // as the default.
                            var actions = GetActions(entityId, e.DefaultActionId);
                            e.Actions = actions.ToArray();
                            // An entity with no action rows keeps Actions null rather than an
                            // empty array.
                            if (!e.Actions.Any())
                                e.Actions = null;
                            entity = e;
                        }
                        break;
                    case "R":
                        entity = new EndpointReport(GetEntityMappings(entityId, (string)entityDesc["ObjectName"], version, name), entityDesc);
                        break;
                    case "L":
                        entity = new LinkedEntity(entityDesc);
                        break;
                    case "D":
                        entity = new Detail(entityDesc);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException($"Unknown ObjectType: {type}");
                }

                var fields = GetFields(entityId);
                // Fields is left untouched when the entity has no field rows.
                if (fields != null && fields.Any())
                {
                    entity.Fields = fields;
                }

                yield return entity;
            }
        }

        private Mapping[] GetEntityMappings(int entityId, string objectName, string version, string name)
        {
            var entityMappings = _point.GetTable("EntityMapping", FileMode.Open);
            // For entity 5 the prefix is "E/5/"; the trailing separator keeps entity 51's keys
            // out, and the NOT LIKE drops action keys such as "E/5/A2/11", which GetActionMappings
            // reads instead.
            var prefix = MappingKeySegments.CreateEntityMappingKey(entityId) + MappingKeySegments.Separator;
            var mappingRows = entityMappings.ReadRows(Yaql.and(Yaql.and(
                Yaql.like(Yaql.column("MappingKey"), prefix + "%"),
                Yaql.notLike(Yaql.column("MappingKey"), prefix + MappingKeySegments.A + "%")),
                CompanyIdFilter), null, null);
            IDictionary<string, object>[] entityMappingRecords = mappingRows.Select(c => c.AsDictionary(entityMappings.Header.Columns)).ToArray();

            var extendedFields = UpdateCommandsBuilder.GetExtendedFields(_point, new EndpointExtendsEndpoint() { name = name, version = version }, objectName, _companyId, null);
            // Extended fields are keyed by (EntityId, EntityFieldId, null) to match the tuples
            // parsed from mapping keys; ToDictionary throws if two rows share that pair.
            var fields = extendedFields.ToDictionary(c => Tuple.Create((int?)c["EntityId"], (int?)c["EntityFieldId"], (int?)null));

            int baseCount = 1;
            // Skipping the leading "E" segment, key "E/5/7" gives (5, 7, null) and "E/5/3I9" gives
            // (3, 9, null), so all rows for one field, nested rows included, land in one group;
            // groups that yield no mapping leave null entries in the returned array.
            return entityMappingRecords.GroupBy(c => MappingKeySegments.GetEntityFieldTuple(MappingKeySegments.Split((string)c["MappingKey"]).Skip(baseCount).ToArray()))
                .Select(m => CreateMapping(fields, m, baseCount, name, version)).ToArray();
        }

        private Mapping CreateMapping(Dictionary<Tuple<int?, int?, int?>, IDictionary<string, object>> fields, IGrouping<Tuple<int?, int?, int?>, IDictionary<string, object>> entityMappingGroup, int baseCount, string name, string version)
        {
            // A group whose tuple has no matching field returns null, and the caller keeps that
            // null.
            if (!fields.TryGetValue(entityMappingGroup.Key, out var field))
            {
                return null;
            }
            var firstRecordInGroup = entityMappingGroup.First();

            // The lookup ignores case, since Enumerable.Contains defers to the HashSet's own
            // comparer.
            if (BasicTypes.Contains((string)field["FieldType"]))
            {
                // A scalar field maps directly to one object and field taken from the group's
                // first row only; if either value is null, no mapping is produced.
                string mappedField = (string)firstRecordInGroup["MappedField"];
                string mappedObject = (string)firstRecordInGroup["MappedObject"];

                if (mappedField != null && mappedObject != null)
                {
                    return new Mapping()
                    {
                        field = (string)field["FieldName"],
                        Items = new object[]
                        {
                            new MappingTO()
                            {
                                @object = mappedObject,
                                field = mappedField
                            }
                        }
                    };
                }
                return null;
            }

            // Each nesting level adds two key segments, the nested entity id and field id: for key
            // "E/5/7/12/3", skipping three segments here leaves "12/3". baseCount is a parameter
            // copy, so the caller's value is unchanged.
            baseCount += 2;
            var fieldType = (string)field["FieldType"];
            // An array type such as "X[]" is looked up by its element type "X".
            if (fieldType.EndsWith("[]"))
            {
                fieldType = fieldType.Substring(0, fieldType.Length - 2);
            }

            var extendedFields = UpdateCommandsBuilder.GetExtendedFields(_point, new EndpointExtendsEndpoint() { name = name, version = version }, fieldType, _companyId, null);
            // The nested type's own extended fields become the lookup for the recursive call.
            var innerFields = extendedFields.ToDictionary(c => Tuple.Create((int?)c["EntityId"], (int?)c["EntityFieldId"], (int?)null));

            return new Mapping()
            {
                field = (string)field["FieldName"],
                Items = entityMappingGroup
                .Select(c => new { split = MappingKeySegments.Split((string)c["MappingKey"]).Skip(baseCount).ToArray(), mapping = c })
                .Where(c => c.split.Length > 0)
                .GroupBy(c => MappingKeySegments.GetEntityFieldTuple(c.split), c => c.mapping)
                .Select(m => CreateMapping(innerFields, m, baseCount, name, version))
                .ToArray<object>()
            };
        }

        /// <summary>
        /// Lazily yields one action per EntityActionDescription row of the entity, with its
        /// parameters and action mappings attached.
        /// </summary>
        private IEnumerable<EndpointTopLevelEntityAction> GetActions(int entityId, int? defaultActionId)
        {
            var actionDescriptionTable = _point.GetTable("EntityActionDescription", FileMode.Open);
            var result = actionDescriptionTable.ReadRows(Yaql.and(
                Yaql.eq(Yaql.column("EntityId"), entityId),
                CompanyIdFilter), null, null)
                .Select(c => c.AsDictionary(actionDescriptionTable.Header.Columns));

            foreach (var actionDesc in result)
            {
                var actionId = (int)actionDesc["ActionId"];

                // The HasValue check stops a null default, which GetValueOrDefault turns into 0,
                // from marking an action with id 0 as the default.
                var action = new EndpointTopLevelEntityAction(actionDesc)
                {
                    isDefault = actionId == defaultActionId.GetValueOrDefault() && defaultActionId.HasValue
                };
                var parameters = GetParameters(actionId);
                // Actions without parameters get neither Fields nor mappings, because action
                // mappings are resolved through parameter ids.
                if (parameters.Any())
                {
                    action.Fields = parameters.Values.ToArray();

                    var mappings = GetActionMappings(entityId, actionId, parameters);
                    // Mappings stays unset when no non-null mapping was built.
                    if (mappings != null && mappings.Any(m => m != null))
                        action.Mappings = mappings;
                }

                yield return action;
            }
        }

        private Mapping[] GetActionMappings(int entityId, int actionId, Dictionary<int, EntityField> parameters)
        {
            var actionMappings = _point.GetTable("EntityMapping", FileMode.Open);
            // For entity 5 and action 2 the prefix is "E/5/A2/"; the trailing separator keeps
            // action 21's rows out.
            var rows = actionMappings.ReadRows(Yaql.and(
                Yaql.like(Yaql.column("MappingKey"), MappingKeySegments.CreateEntityActionMappingKey(entityId, actionId) + MappingKeySegments.Separator + "%"),
                CompanyIdFilter), null, null);
            var entityMappingRecords = rows.Select(c => c.AsDictionary(actionMappings.Header.Columns)).ToArray();

            return entityMappingRecords.Select(c =>
            {
                // The fourth segment of "E/5/A2/11" is the parameter id 11; a non-numeric segment
                // throws, and an id absent from parameters throws KeyNotFoundException.
                int parameterId = int.Parse(MappingKeySegments.Split((string)c["MappingKey"])[3]);
                EntityField field = parameters[parameterId];

                return new Mapping()
                {
                    field = field.name,
                    Items = new object[]
                        {
                            new MappingTO()
                            {
                                @object = (string)c["MappedObject"],
                                field = (string)c["MappedField"]
                            }
                        }
                };
            }).ToArray();
        }

        private Dictionary<int, EntityField> GetParameters(int actionId)
        {
            var actionParameterDescriptionTable = _point.GetTable("EntityActionParameterDescription", FileMode.Open);
            // Keyed by ActionParameterId so that action mappings can find their parameter;
            // duplicate ids throw.
            return actionParameterDescriptionTable.ReadRows(Yaql.and(
                Yaql.eq(Yaql.column("ActionId"), actionId),
                CompanyIdFilter), null, null)
                .Select(c => c.AsDictionary(actionParameterDescriptionTable.Header.Columns))
                .Select(c => new { id = (int)c["ActionParameterId"], parameter = EntityField.BuildParameterForAction(c) })
                .ToDictionary(c => c.id, c => c.parameter);
        }

        private EntityField[] GetFields(int entityId)
        {
            var fieldDescriptions = _point.GetTable("EntityFieldDescription", FileMode.Open);
            var fieldRecords = fieldDescriptions.ReadRows(Yaql.and(
                Yaql.eq(Yaql.column("EntityId"), entityId),
                CompanyIdFilter), null, null);

            return fieldRecords.Select(c => c.AsDictionary(fieldDescriptions.Header.Columns)).Select(c => new EntityField(c)).ToArray();
        }

        public IDictionary<string, object> GetEndpointData(string version, string name)
        {
            var endpoints = _point.GetTable("EntityEndpoint", FileMode.Open);
            // Single throws when no row or more than one row matches, so a version and name must
            // identify exactly one endpoint for the company.
            return endpoints.ReadRows(GetEndpointCondition(version, name), null, null).Single().AsDictionary(endpoints.Header.Columns);
        }

        private YaqlCondition GetEndpointCondition(string version, string name)
        {
            // Shared by the endpoint read and the entity-description read so both select the same
            // endpoint.
            return Yaql.and(
                Yaql.and(Yaql.eq(Yaql.column("GateVersion"), version),
                    Yaql.eq(Yaql.column("InterfaceName"), name)),
                CompanyIdFilter);
        }

        /// <summary>
        /// Field types treated as scalars in CreateMapping; any other type is resolved as a nested
        /// entity whose mappings sit deeper in the key.
        /// </summary>
        public static readonly IEnumerable<string> BasicTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "StringValue",
            "DecimalValue",
            "DateOnlyValue",
            "DateTimeValue",
            "BooleanValue",
            "IntValue",
            "LongValue",
            "ShortValue",
            "ByteValue",
            "DoubleValue",
            "GuidValue",
            "StringSingleSelectValue",
            "StringMultiSelectValue",
            "IntSingleSelectValue"
        };
    }
}
