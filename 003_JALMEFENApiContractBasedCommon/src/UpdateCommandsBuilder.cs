/*
 * Builds the ordered list of insert, update and delete commands that publish a contract-based API
 * endpoint definition into the metadata tables for one company, or that remove such an endpoint.
 * It only reads the current rows through the point to decide between inserting and updating, and
 * to find rows the definition no longer contains. The commands are returned to the caller and
 * nothing is written here. Every read and write is limited to the company by CompanyIdFilter. New
 * entity and action ids continue from the table-wide maximum. Field and parameter ids continue per
 * parent row. Mapping rows are always deleted and then inserted again.
 */
using JALMEFEN.Api.ContractBased.Common.Model;
using JALMEFEN.DbServices.Commands;
using JALMEFEN.DbServices.Commands.Data;
using JALMEFEN.DbServices.Model;
using JALMEFEN.DbServices.Model.Entities;
using JALMEFEN.DbServices.Model.Schema;
using JALMEFEN.DbServices.Points;
using JALMEFEN.DbServices.Points.DbmsBase;
using JALMEFEN.DbServices.QueryObjectModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace JALMEFEN.Api.ContractBased.Common
{
	/// <summary>
	/// One instance is bound to a single point and company, and it can build several command lists.
	/// Each build reads the database again, so its result depends on the rows present when it is
	/// called.
	/// </summary>
	internal class UpdateCommandsBuilder
	{
		/// <summary>
		/// Used for schema checks, for reading existing rows and for the MAX queries that seed new
		/// ids.
		/// </summary>
		private readonly PointDbmsBase _point;
		private readonly int _companyId;
		/// <summary>
		/// Holds the negated company id. CompanyIdFilter matches rows stored under either id, so
		/// every lookup and every update or delete condition also reaches rows kept under the
		/// negated value.
		/// </summary>
		private readonly int _removedCompanyId;
		/// <summary>
		/// When this is null, GetExtendedFields falls back to the hierarchy that the point reports.
		/// </summary>
		private readonly List<CompanyHeader> _hierarchyToBe;
		/// <summary>
		/// Used for the field, action and parameter lookups, so names that differ only in case
		/// count as the same name.
		/// </summary>
		private readonly StringComparer _nameComparer = StringComparer.CurrentCultureIgnoreCase; // Sql is Case insensitive by default

		/// <summary>
		/// If Tenant hierarchy will change during contract-based API endpoint publish, provide new tenant hierarchy as a hierarchyToBe parameter
		/// </summary>
		public UpdateCommandsBuilder(PointDbmsBase point, int companyId, List<CompanyHeader> hierarchyToBe = null)
		{
			_point = point;
			_companyId = companyId;
			_removedCompanyId = -companyId;
			_hierarchyToBe = hierarchyToBe;
		}

		/// <summary>
		/// Lists deletes that run from child rows up to parent rows. Mappings come first, then
		/// fields, action parameters, actions and entity descriptions. The endpoint row is listed
		/// first. All existing rows are read before any command runs, so they reflect the state
		/// before the removal.
		/// </summary>
		public List<CommandBase> BuildCommandsForRemove(string endpointName, string endpointVersion)
		{
			CheckSchema(_point.Schema);

			// Matches the endpoint by version and name within the company filter. The same
			// condition selects the endpoint's EntityDescription rows.
			var endpointCondition = Yaql.and(Yaql.and(Yaql.eq<string>(Yaql.column("GateVersion"), endpointVersion), Yaql.eq(Yaql.column("InterfaceName"), endpointName)), CompanyIdFilter());
			var commands = new List<CommandBase>();

			var existingEndpoints = _point
				.GetTable("EntityEndpoint", FileMode.Open)
				.ReadRows(endpointCondition);
			// SingleOrDefault throws if more than one endpoint row matches, for example when one
			// row exists under each company id.
			if (existingEndpoints.SingleOrDefault() != null) // Remove endpoint with current InterfaceName and GateVersion properties
			{
				commands.Add(new CmdDelete((YaqlSchemaTable)"EntityEndpoint") { Condition = endpointCondition });
			}

			// Build mapping keys for deleted entities
			var existingEntities = GetExistingEntities(_point, endpointCondition);
			commands.AddRange(DeleteExistingEntitiesMappings(existingEntities));

			// Runs once per entity of the endpoint. Actions are read here, so that their parameter
			// rows can be deleted by ActionId before the action rows themselves.
			foreach (int entityId in existingEntities.Values.Select(c => (int)c["EntityId"]))
			{
				commands.Add(new CmdDelete((YaqlSchemaTable)"EntityFieldDescription") { Condition = Yaql.and(Yaql.eq(Yaql.column("EntityId"), entityId), CompanyIdFilter()) });

				var existingActionIds = GetActionsOfEntity(entityId).Values.Select(c => c["ActionId"]);
				commands.AddRange(existingActionIds.Select(existingActionId => new CmdDelete((YaqlSchemaTable)"EntityActionParameterDescription")
				{
					Condition = Yaql.and(Yaql.eq(Yaql.column("ActionId"), existingActionId), CompanyIdFilter())
				}));

				commands.Add(new CmdDelete((YaqlSchemaTable)"EntityActionDescription") { Condition = Yaql.and(Yaql.eq(Yaql.column("EntityId"), entityId), CompanyIdFilter()) });
			}
			// A single delete removes all entity descriptions of the endpoint. It comes last,
			// after every row that carries their EntityId.
			commands.Add(new CmdDelete((YaqlSchemaTable)"EntityDescription") { Condition = endpointCondition });

			return commands;
		}

		/// <summary>
		/// Works in two passes. The first pass upserts every entity and its fields, and records
		/// them in a name-keyed map. The second pass handles actions, parameters and mappings,
		/// because nested mappings must look up entities that may appear later in endpoint.Items.
		/// The entity rows themselves are emitted last.
		/// </summary>
		public List<CommandBase> BuildCommands(Endpoint endpoint)
		{
			CheckSchema(_point.Schema);

			var endpointCondition = Yaql.and(Yaql.and(Yaql.eq<string>(Yaql.column("GateVersion"), endpoint.version), Yaql.eq(Yaql.column("InterfaceName"), endpoint.name)), CompanyIdFilter());
			var commands = new List<CommandBase>();

			commands.Add(UpsertEndpoint(endpointCondition, endpoint));

			var existingEntities = GetExistingEntities(_point, endpointCondition);

			int entityIdCounter;
			{
				// The MAX query has no company condition, so new ids continue from the highest id
				// in the whole table. If MAX returns 41, the counter starts at 42. On an empty
				// table, GetValueOrDefault gives 0 and the first id is 1. The counter is shared by
				// all entities of this build.
				var maxId = _point.selectScalar<int>(String.Format("SELECT MAX({0}) FROM {1}", "EntityId", "EntityDescription"));
				entityIdCounter = maxId.GetValueOrDefault() + 1;
			}

			int actionIdCounter;
			{
				var maxId = _point.selectScalar<int>(String.Format("SELECT MAX({0}) FROM {1}", "ActionId", "EntityActionDescription"));
				actionIdCounter = maxId.GetValueOrDefault() + 1;
			}

			// Mapping keys must be unique, even if they are going to be deleted
			// Cannot reuse MappingKeys, just delete everything in the entities
			commands.AddRange(DeleteExistingEntitiesMappings(existingEntities));

			// Uses the default comparer, unlike the other dictionaries here. Later entities[...]
			// lookups therefore need the exact ObjectName string. Adding the same ObjectName twice
			// throws.
			var entities = new Dictionary<string, EntityWithFields>();

			// Collect map info
			foreach (var sourceEntity in endpoint.Items)
			{
				// Item1 is the mutable description row and Item2 tells whether it is new. The row
				// is kept and mutated later, for example DefaultActionId, before its insert or
				// update command is built.
				var mapResult = MapEntity(endpoint, existingEntities, sourceEntity, ref entityIdCounter);
				int entityId = (int)mapResult.Item1["EntityId"];

				var existingFields = GetEntityFieldDescriptions(entityId);
				var fieldNames = new Dictionary<string, IDictionary<string, object>>(_nameComparer);

				// Field ids are numbered per entity. Existing ids 1, 2 and 5 make the next new
				// field 6. With no fields, Max over an empty sequence of int? is null, so the
				// first field gets 1.
				int fieldIdCounter = existingFields.Values.Select(c => (int?)c["EntityFieldId"]).Max().GetValueOrDefault() + 1;
				foreach (var field in sourceEntity.Fields ?? Enumerable.Empty<EntityField>())
				{
					IDictionary<string, object> fieldDescription;
					commands.Add(CreateUpsertFieldCommand(mapResult.Item1, out fieldDescription, existingFields, field, ref fieldIdCounter));
					// Keys by the FieldName after MapValues. Dictionary.Add throws when the
					// definition repeats a field name, with case ignored.
					fieldNames.Add((string)fieldDescription["FieldName"], fieldDescription);
				}

				// Deletes each existing field whose name no longer appears among the definition's
				// fields for this entity.
				commands.AddRange(existingFields.Values
					.Where(f => !fieldNames.ContainsKey((string)f["FieldName"]))
					.Select(f => (string)f["FieldName"])
					.Select(deleted => new CmdDelete(Yaql.schemaTable("EntityFieldDescription"))
					{
						Condition = Yaql.and(Yaql.and(Yaql.eq(Yaql.column("EntityId"), entityId), Yaql.eq(Yaql.column("FieldName"), deleted)), CompanyIdFilter())
					}));

				// It is better to do it in SQL
				var extendedFields = Enumerable.ToDictionary(
					GetExtendedFields(_point, endpoint.ExtendsEndpoint, (string)mapResult.Item1["ObjectName"], _companyId, _hierarchyToBe),
					c => (string)c["FieldName"]);

				// Stores each entity's own fields and the fields inherited from base endpoints.
				// ProcessMappings resolves mapping targets against both.
				entities.Add((string)mapResult.Item1["ObjectName"], new EntityWithFields(mapResult.Item1, fieldNames, extendedFields, mapResult.Item2));
			}

			// Existing entities dropped from the definition are deleted. Their mappings went
			// earlier through DeleteExistingEntitiesMappings.
			commands.AddRange(
				existingEntities.Values.Where(e => !entities.ContainsKey((string)e["ObjectName"]))
					.Select(deleted => new CmdDelete(Yaql.schemaTable("EntityDescription")) { Condition = Yaql.and(Yaql.eq(Yaql.column("EntityId"), deleted["EntityId"]), CompanyIdFilter()) }));

			// OfType skips items that are not MappedEntity, so those entities get no actions or
			// mappings. The entities lookup throws if source.name does not exactly equal an
			// ObjectName key.
			foreach (var entityPair in endpoint.Items.OfType<MappedEntity>().Select(source => new { source, target = entities[source.name] }))
			{
				var targetEntity = entityPair.target.Entity;
				int entityId = (int)targetEntity["EntityId"];

				var toplevelEntity = entityPair.source as EndpointTopLevelEntity;

				if (toplevelEntity != null)
				{
					// Only top-level entities carry actions. Actions are read per entity and
					// matched by name, with case ignored.
					var existingActions = GetActionsOfEntity(entityId);
					var actionNames = new HashSet<string>(_nameComparer);

					foreach (var sourceAction in toplevelEntity.Actions ?? Enumerable.Empty<EndpointTopLevelEntityAction>())
					{
						int actionId;
						// Passing the shared counter by ref lets ids of new actions keep
						// increasing across all entities. An existing action keeps its stored
						// ActionId.
						commands.Add(CreateUpsertActionCommand(targetEntity, existingActions, sourceAction, ref actionIdCounter, out actionId));
						actionNames.Add(sourceAction.name);

						var existingParameters = GetParametersOfAction(actionId);

						// Parameter ids are numbered per action, in the same way as field ids per
						// entity.
						int actionParameterIdCounter = existingParameters.Values.Select(c => (int?)c["ActionParameterId"]).Max().GetValueOrDefault() + 1;
						var parameterNames = new Dictionary<string, IDictionary<string, object>>(_nameComparer);

						// Parameters and their mappings are processed only when both Fields and
						// Mappings are present. Only mappings with exactly one item produce a row.
						// The parameterNames lookup throws KeyNotFoundException if a mapping names
						// a parameter that is not in Fields.
						if (sourceAction.Fields != null && sourceAction.Mappings != null)
						{
							foreach (var parameter in sourceAction.Fields)
							{
								IDictionary<string, object> parameterDescription;
								commands.Add(CreateUpsertParameterCommand(actionId, out parameterDescription, existingParameters, parameter, ref actionParameterIdCounter));

								parameterNames.Add((string)parameterDescription["ParameterName"], parameterDescription);
							}

							// Currently parameter mappings of certain level are independent
							commands.AddRange(sourceAction.Mappings
								.Select(parameterMapping => new
								{
									mapping = parameterMapping,
									parameterId = (int)parameterNames[parameterMapping.field]["ActionParameterId"]
								})
								.Where(a => a.mapping.Items.Length == 1)
								.Select(a => CreateInsertCommandForParameterMapping(a.parameterId, actionId, entityId, a.mapping.Items)));
						}

						// When Fields or Mappings is null, parameterNames stays empty. Every
						// existing parameter of the action is then deleted.
						commands.AddRange(existingParameters.Values
							.Where(f => !parameterNames.ContainsKey((string)f["ParameterName"]))
							.Select(f => (string)f["ParameterName"])
							.Select(deleted => new CmdDelete(Yaql.schemaTable("EntityActionParameterDescription"))
							{
								Condition = Yaql.and(Yaql.and(Yaql.eq(Yaql.column("ActionId"), actionId), Yaql.eq(Yaql.column("ParameterName"), deleted)), CompanyIdFilter())
							}));
					}

					// Deletes actions that are no longer in the definition. If Actions is null,
					// all existing actions of the entity are deleted.
					commands.AddRange(existingActions.Values
						.Where(a => !actionNames.Contains((string)a["ActionName"]))
						.Select(deleted => new CmdDelete(Yaql.schemaTable("EntityActionDescription"))
						{
							Condition = Yaql.and(Yaql.eq(Yaql.column("ActionId"), deleted["ActionId"]), CompanyIdFilter())
						}));
				}

				// ProcessMappings is lazy, so its lookups and any "Field not found" exception
				// happen while this loop enumerates it.
				foreach (var mappingCommand in ProcessMappings(entities, entityPair.target, MappingKeySegments.CreateEntityMappingKey(entityId), entityPair.source.Mappings))
				{
					commands.Add(mappingCommand);
				}
			}

			var entityDescriptionSchema = Yaql.schemaTable("EntityDescription");
			// Built last because CreateUpsertActionCommand may have set DefaultActionId on the
			// entity row. Values are copied into constants when each command is created, so an
			// earlier command would miss that value.
			commands.AddRange(entities.Values
				.Select(entity => entity.IsNew
					? CreateInsertCommand(entityDescriptionSchema, entity.Entity)
					: CreateUpdateCommand(entityDescriptionSchema, entity.Entity, "EntityId")));

			return commands;
		}

		/// <summary>
		/// Pairs an entity row with its own fields and the fields inherited from base endpoints.
		/// Both dictionaries are keyed by FieldName.
		/// </summary>
		private class EntityWithFields
		{
			public EntityWithFields(IDictionary<string, object> entity, IDictionary<string, IDictionary<string, object>> proximateFields, IDictionary<string, IDictionary<string, object>> inheritedFields, bool isNew)
			{
				this.Entity = entity;
				this.ProximateFields = proximateFields;
				this.InheritedFields = inheritedFields;
				this.IsNew = isNew;
			}

			public bool IsNew { get; private set; }
			public IDictionary<string, object> Entity { get; private set; }
			public IDictionary<string, IDictionary<string, object>> ProximateFields { get; private set; }
			public IDictionary<string, IDictionary<string, object>> InheritedFields { get; private set; }
		}

		private CommandBase CreateInsertCommandForParameterMapping(int parameterId, int actionId, int entityId, object[] items)
		{
			// Single throws unless the items contain exactly one MappingTO.
			var mapping = items.OfType<MappingTO>().Single();
			// The key is the entity-action key extended by the parameter id. Parameter mappings
			// therefore do not use the field-based key scheme.
			var mappingKey = MappingKeySegments.Concat(MappingKeySegments.CreateEntityActionMappingKey(entityId, actionId), parameterId);

			return CreateInsertCommand(
				Yaql.schemaTable("EntityMapping"),
				new Dictionary<string, object>(_nameComparer)
				{
					{ "MappingKey", mappingKey },
					{ "MappedObject", mapping.@object },
					{ "MappedField", mapping.@field }
				});
		}

		/// <summary>
		/// Matches rows stored under either the company id or its negation.
		/// </summary>
		private YaqlCondition CompanyIdFilter()
		{
			return Yaql.or(
				Yaql.eq(Yaql.column("CompanyID"), _companyId),
				Yaql.eq(Yaql.column("CompanyID"), _removedCompanyId)
			);
		}

		/// <summary>
		/// Yields one EntityMapping insert for each mapping that ends in a MappingTO. It recurses
		/// into complex fields, and the key grows by one segment per nesting level.
		/// </summary>
		private IEnumerable<CommandBase> ProcessMappings(Dictionary<string, EntityWithFields> entities, EntityWithFields entity, string baseMappingKey, IEnumerable<Mapping> mappings)
		{
			if (mappings == null)
			{
				yield break;
			}

			// Mappings without items are skipped silently and produce no row.
			foreach (var mapping in mappings.Where(m => m.Items != null && m.Items.Length != 0))
			{
				IDictionary<string, object> fieldDescription;
				// The entity's own fields are checked before inherited ones, so an own field
				// shadows an inherited field of the same name.
				if (!entity.ProximateFields.TryGetValue(mapping.field, out fieldDescription) && !entity.InheritedFields.TryGetValue(mapping.field, out fieldDescription))
				{
					throw new InvalidOperationException(string.Format("Field {0} not found", mapping.field));
				}

				// The key records the entity being mapped and the entity that owns the field. For
				// an inherited field, the field's EntityId belongs to the base endpoint's entity,
				// so the two ids differ.
				string mappingKey = MappingKeySegments.CreateMappingKey(baseMappingKey, (int)entity.Entity["EntityId"], (int)fieldDescription["EntityId"], (int)fieldDescription["EntityFieldId"]);

				// SingleOrDefault throws if a mapping holds more than one MappingTO.
				var mappingTO = mapping.Items.OfType<MappingTO>().SingleOrDefault();
				if (mappingTO != null)
				{
					yield return CreateInsertCommand(
						Yaql.schemaTable("EntityMapping"),
						new Dictionary<string, object>(_nameComparer)
						{
							{ "MappingKey", mappingKey },
							{ "MappedObject", mappingTO.@object },
							{ "MappedField", mappingTO.@field }
						});

					continue;
				}

				// Support arrays, but skip "[]" suffix
				var fieldType = (string)fieldDescription["FieldType"];
				// An array field maps into its element type. For example, "Order[]" becomes
				// "Order".
				if (fieldType.EndsWith("[]"))
				{
					fieldType = fieldType.Substring(0, fieldType.Length - 2);
				}

				// The field type must be the ObjectName of an entity in this build, or the indexer
				// throws KeyNotFoundException.
				var complexField = entities[fieldType];

				// The nested Mapping items are processed against the complex entity, under a key
				// extended by that entity's id.
				foreach (var complexMapping in ProcessMappings(entities, complexField, MappingKeySegments.Concat(mappingKey, (int)complexField.Entity["EntityId"]), mapping.Items.OfType<Mapping>()))
				{
					yield return complexMapping;
				}
			}
		}

		private IDictionary<string, IDictionary<string, object>> GetParametersOfAction(int actionId)
		{
			var table = _point.GetTable("EntityActionParameterDescription", FileMode.Open);
			var schema = table.Header.Columns;
			// ToDictionary throws if two rows share a ParameterName, with case ignored. This
			// includes rows under both company ids.
			return table.ReadRows(Yaql.and(Yaql.eq(Yaql.column("ActionId"), actionId), CompanyIdFilter()))
				.Select(r => r.AsDictionary(schema))
				.ToDictionary(a => (string)a["ParameterName"], _nameComparer);
		}

		private IDictionary<string, IDictionary<string, object>> GetActionsOfEntity(int entityId)
		{
			var table = _point.GetTable("EntityActionDescription", FileMode.Open);
			var schema = table.Header.Columns;
			// Keyed by ActionName, with case ignored. Duplicate names throw in the same way.
			return table.ReadRows(Yaql.and(Yaql.eq(Yaql.column("EntityId"), entityId), CompanyIdFilter()))
				.Select(r => r.AsDictionary(schema))
				.ToDictionary(a => (string)a["ActionName"], _nameComparer);
		}

		/// <summary>
		/// Returns the field descriptions of the same-named entity in every base endpoint along the
		/// extension chain. The company condition covers the company and its parent chain. The
		/// result is materialized, so the queries run once, inside this call.
		/// </summary>
		public static IEnumerable<IDictionary<string, object>> GetExtendedFields(PointDbmsBase point, EndpointExtendsEndpoint extendsEndpoint, string entityObjectName, int companyId, List<CompanyHeader> hierarchyToBe = null)
		{
			var hierarchy = hierarchyToBe ?? point.getCompanies();
			var parentChain = CompanyHeader.getParentsChain(companyId, hierarchy);

			// Without a base endpoint there is nothing to inherit. The hierarchy is still loaded
			// above.
			if (extendsEndpoint == null)
			{
				return Enumerable.Empty<IDictionary<string, object>>();
			}

			IEnumerable<Tuple<string, string>> endpointExtensionChain = GetEndpointExtensionChain(extendsEndpoint, point, companyId, hierarchyToBe);

			// The subquery selects EntityId from EntityDescription joined to EntityEndpoint on
			// interface name and version.
			var query = new YaqlVectorQuery(Yaql.schemaTable("EntityDescription", "desc"),
				new List<YaqlJoin> { Yaql.innerJoin(Yaql.schemaTable("EntityEndpoint", "endpoint"), Yaql.and(Yaql.eq(Yaql.column("InterfaceName", "desc"), Yaql.column("InterfaceName", "endpoint")), Yaql.eq(Yaql.column("GateVersion", "desc"), Yaql.column("GateVersion", "endpoint")))) })
			{
				// The condition starts as false so that each chain item can be OR-ed in. The chain
				// always yields at least the direct base.
				Column = Yaql.column("EntityId"),
				Condition = Yaql.falseCondition
			};

			foreach (var chainItem in endpointExtensionChain)
			{
				query.Condition = Yaql.or(query.Condition,
					Yaql.and(Yaql.and(Yaql.eq(Yaql.column("InterfaceName", "endpoint"), chainItem.Item1), Yaql.eq(Yaql.column("GateVersion", "endpoint"), chainItem.Item2)),
					Yaql.companyIdEq(companyId, parentChain, true, "desc", false)));
			}
			// The ObjectName test is AND-ed onto the whole OR, so it applies to every chain item.
			query.Condition = Yaql.and(query.Condition, Yaql.eq(Yaql.column("ObjectName", "desc"), entityObjectName));

			YaqlCondition condition = Yaql.and(Yaql.isIn(Yaql.column("EntityId", "EntityFieldDescription"), query),
											   Yaql.companyIdEq(companyId, parentChain, true));

			var table = point.GetTable("EntityFieldDescription", FileMode.Open);
			var schema = table.Header.Columns;

			// Field rows are kept when their EntityId is among the subquery's ids and the company
			// condition allows the row.
			return point.selectTable(new YaqlTableQuery(Yaql.schemaTable("EntityFieldDescription", "EntityFieldDescription"), null, null) { Condition = condition }, table.Header.Columns)
				.Select(row => row.AsDictionary(schema))
				.ToArray();
		}

		/// <summary>
		/// Lazy iterator. The endpoint rows are read, and a missing base endpoint throws, only when
		/// the caller enumerates it.
		/// </summary>
		private static IEnumerable<Tuple<string, string>> GetEndpointExtensionChain(EndpointExtendsEndpoint extendsEndpoint, PointDbmsBase point, int companyId, List<CompanyHeader> hierarchyToBe)
		{
			var hierarchy = hierarchyToBe ?? point.getCompanies();
			var parentChain = CompanyHeader.getParentsChain(companyId, hierarchy);

			var endpointTable = point.GetTable("EntityEndpoint", FileMode.Open);
			var endpointColumns = endpointTable.Header.Columns;
			// Keyed by the (InterfaceName, GateVersion) pair with default tuple equality.
			// ToDictionary throws if the company chain holds two rows with the same pair.
			var rows = endpointTable.ReadRows(Yaql.companyIdEq(companyId, parentChain, true))
								.Select(row => row.AsDictionary(endpointColumns))
								.ToDictionary(c => Tuple.Create((string)c["InterfaceName"], (string)c["GateVersion"]));

			// The direct base is yielded first, then each further base in turn. For example, if
			// Base 1.0 extends Core 1.0 and Core's Extends columns are null, the chain is (Base,
			// 1.0) then (Core, 1.0).
			var endpoint = Tuple.Create(extendsEndpoint.name, extendsEndpoint.version);
			IDictionary<string, object> endpointDescription = GetEndpointDescription(rows, endpoint);

			yield return endpoint;

			// The walk stops as soon as either Extends column is null.
			while (endpointDescription["ExtendsName"] != null && endpointDescription["ExtendsVersion"] != null)
			{
				endpoint = Tuple.Create((string)endpointDescription["ExtendsName"], (string)endpointDescription["ExtendsVersion"]);
				endpointDescription = GetEndpointDescription(rows, endpoint);

				yield return endpoint;
			}
		}

		/// <summary>
		/// Throws InvalidOperationException with the message "version#name" when the pair is not
		/// among the endpoint rows loaded for the company chain.
		/// </summary>
		private static IDictionary<string, object> GetEndpointDescription(Dictionary<Tuple<string, string>, IDictionary<string, object>> rows, Tuple<string, string> endpointKeys)
		{
			IDictionary<string, object> endpointDescription;
			if (!rows.TryGetValue(endpointKeys, out endpointDescription))
			{
				throw new InvalidOperationException("The " + endpointKeys.Item2 + "#" + endpointKeys.Item1 + " base endpoint does not exist in the database");
			}
			return endpointDescription;
		}

		/// <summary>
		/// Upserts one action row. A new row takes the next id from the shared counter. The counter
		/// only moves when a row is created.
		/// </summary>
		private CommandBase CreateUpsertActionCommand(IDictionary<string, object> entity, IDictionary<string, IDictionary<string, object>> actions, EndpointTopLevelEntityAction sourceAction, ref int actionIdCounter, out int actionId)
		{
			// Update fields, add if not exix
			IDictionary<string, object> actionDescription;
			bool isNew = false;
			if (!actions.TryGetValue(sourceAction.name, out actionDescription))
			{
				actionId = actionIdCounter;
				actionDescription = new Dictionary<string, object>(_nameComparer)
				{
					{ "EntityId", (int)entity["EntityId"] },
					{ "ActionId", actionId },
					{ "Active", true }
				};
				isNew = true;
				++actionIdCounter;
			}

			// Either path leaves actionId holding the row's ActionId, which callers use to key
			// parameters and parameter mappings.
			actionId = (int)actionDescription["ActionId"];

			MapValues(sourceAction.GetColumnValues(), actionDescription);

			// Writes into the caller's entity row, which is emitted last in BuildCommands. If
			// several actions are marked default, the last one processed wins.
			if (sourceAction.isDefault)
			{
				entity["DefaultActionId"] = (int)actionDescription["ActionId"];
			}

			var schema = Yaql.schemaTable("EntityActionDescription");

			if (!isNew)
			{
				return CreateUpdateCommand(schema, actionDescription, "ActionId");
			}

			return CreateInsertCommand(schema, actionDescription);
		}

		/// <summary>
		/// Returns the field row through the out parameter so the caller can record the name it
		/// ends up with. An existing row is updated by EntityId and FieldName.
		/// </summary>
		private CommandBase CreateUpsertFieldCommand(IDictionary<string, object> entity, out IDictionary<string, object> field, IDictionary<string, IDictionary<string, object>> fields, EntityField sourceField, ref int fieldIdCounter)
		{
			// Update fields, add if not exix
			bool isNew = false;
			// Looks up the existing field by the source name, with case ignored, because the
			// fields dictionary uses the name comparer.
			if (!fields.TryGetValue(sourceField.name, out field))
			{
				field = new Dictionary<string, object>(_nameComparer)
				{
					{ "EntityId", (int)entity["EntityId"] },
					{ "EntityFieldId", fieldIdCounter }
				};
				++fieldIdCounter;
				isNew = true;
			}

			MapValues(sourceField.GetColumnValues(), field);

			var schema = Yaql.schemaTable("EntityFieldDescription");

			if (!isNew)
			{
				return CreateUpdateCommand(schema, field, "EntityId", "FieldName");
			}

			return CreateInsertCommand(schema, field);
		}

		/// <summary>
		/// Works like CreateUpsertFieldCommand, but takes its values from GetParameterColumnValues
		/// and updates by ActionId and ParameterName.
		/// </summary>
		private CommandBase CreateUpsertParameterCommand(int actionId, out IDictionary<string, object> parameter, IDictionary<string, IDictionary<string, object>> parameters, EntityField sourceParameter, ref int parameterIdCounter)
		{
			// Update parameters, add if not exix
			bool isNew = false;
			if (!parameters.TryGetValue(sourceParameter.name, out parameter))
			{
				parameter = new Dictionary<string, object>(_nameComparer)
				{
					{ "ActionId", actionId },
					{ "ActionParameterId", parameterIdCounter }
				};
				++parameterIdCounter;
				isNew = true;
			}

			MapValues(sourceParameter.GetParameterColumnValues(), parameter);

			var schema = Yaql.schemaTable("EntityActionParameterDescription");

			if (!isNew)
			{
				return CreateUpdateCommand(schema, parameter, "ActionId", "ParameterName");
			}

			return CreateInsertCommand(schema, parameter);
		}

		/// <summary>
		/// Existing entities are matched by sourceEntity.name, with case ignored. A new entity gets
		/// the endpoint's name and version and the next EntityId from the counter.
		/// </summary>
		private Tuple<IDictionary<string, object>, bool> MapEntity(Endpoint endpoint, IDictionary<string, IDictionary<string, object>> existingEntities, Entity sourceEntity, ref int entityIdCounter)
		{
			// Update entities, add if not exix
			bool isNew = false;
			IDictionary<string, object> entityDescription;
			if (!existingEntities.TryGetValue(sourceEntity.name, out entityDescription))
			{
				entityDescription = new Dictionary<string, object>(_nameComparer)
				{
					{ "InterfaceName", endpoint.name },
					{ "GateVersion", endpoint.version },
					{ "EntityId", entityIdCounter },
				};
				isNew = true;
				++entityIdCounter;
			}

			MapValues(sourceEntity.GetColumnValues(), entityDescription);

			return Tuple.Create(entityDescription, isNew);
		}

		/// <summary>
		/// Overwrites or adds each source column. Columns missing from the source keep their
		/// current values in the destination.
		/// </summary>
		private static void MapValues(IDictionary<string, object> source, IDictionary<string, object> destination)
		{
			foreach (var keyValue in source)
			{
				destination[keyValue.Key] = keyValue.Value;
			}
		}

		private IDictionary<string, IDictionary<string, object>> GetEntityFieldDescriptions(int entityId)
		{
			// Load existing fields
			var existingFieldsCondition = Yaql.and(Yaql.eq(Yaql.column("EntityId"), entityId), CompanyIdFilter());
			var table = _point.GetTable("EntityFieldDescription", FileMode.Open);
			var schema = table.Header.Columns;
			// ToDictionary throws on a null FieldName key or on names that repeat when case is
			// ignored.
			return table.ReadRows(existingFieldsCondition)
				.Select(row => row.AsDictionary(schema))
				.ToDictionary(c => c["FieldName"] as string, _nameComparer);
		}

		/// <summary>
		/// Updates every column of the row, key columns included. The condition folds the key
		/// columns onto a true condition. For keys EntityId and FieldName, it becomes true AND
		/// EntityId=row value AND FieldName=row value, then AND the company filter.
		/// </summary>
		private CommandBase CreateUpdateCommand(YaqlSchemaTable schemaTable, IDictionary<string, object> row, params string[] keyColumns)
		{
			var keyCondition = keyColumns
				.Aggregate(Yaql.trueCondition, (current, keyColumn) => Yaql.and(current, Yaql.eq(Yaql.column(keyColumn), row[keyColumn])));
			keyCondition = Yaql.and(keyCondition, CompanyIdFilter());

			var command = new CmdUpdate(schemaTable) { Condition = keyCondition };
			foreach (var keyValue in row)
			{
				var value = keyValue.Value;
				// CompanyID is always written as the positive company id. An updated row found
				// under the negated id therefore moves to the positive one.
				if (keyValue.Key.Equals("CompanyID", StringComparison.CurrentCultureIgnoreCase))
				{
					value = _companyId;
				}
				command.AssignValues.Add(keyValue.Key, Yaql.constant(value, SqlDbType.Variant));
			}
			return command;
		}

		/// <summary>
		/// Copies every column of the row as a constant, then adds CompanyID as the builder's
		/// company id.
		/// </summary>
		private CommandBase CreateInsertCommand(YaqlSchemaTable schemaTable, IDictionary<string, object> row)
		{
			var command = new CmdInsert(schemaTable);
			foreach (var keyValue in row)
			{
				command.AddColumnWithValue(keyValue.Key, Yaql.constant(keyValue.Value, SqlDbType.Variant));
			}

			command.AddColumnWithValue("CompanyID", Yaql.constant(_companyId, SqlDbType.Variant));

			return command;
		}

		/// <summary>
		/// Static so that BuildCommandsForRemove and BuildCommands share it. The result is keyed by
		/// ObjectName with case ignored. ToDictionary throws on a duplicate or null name.
		/// </summary>
		private static IDictionary<string, IDictionary<string, object>> GetExistingEntities(PointDbmsBase point, YaqlCondition endpointCondition)
		{
			var table = point.GetTable("EntityDescription", FileMode.Open);
			var schema = table.Header.Columns;
			return table.ReadRows(endpointCondition)
				.Select(row => row.AsDictionary(schema))
				.ToDictionary(c => c["ObjectName"] as string, StringComparer.CurrentCultureIgnoreCase);
		}

		private IEnumerable<CommandBase> DeleteExistingEntitiesMappings(IDictionary<string, IDictionary<string, object>> existingEntities)
		{
			// Each delete matches every mapping key that starts with the entity's key followed by
			// "/", using SQL LIKE with a trailing wildcard.
			return existingEntities.Values
				.Select(existingEntity => new CmdDelete((YaqlSchemaTable)"EntityMapping")
					{
						Condition = Yaql.and(Yaql.like(Yaql.column("MappingKey"), MappingKeySegments.CreateEntityMappingKey((int)existingEntity["EntityId"]) + "/%"), CompanyIdFilter())
					});

		}

		/// <summary>
		/// Emits one command for the endpoint row, chosen by whether a row currently matches the
		/// endpoint condition.
		/// </summary>
		private CommandBase UpsertEndpoint(YaqlCondition endpointCondition, Endpoint endpoint)
		{
			var existingEndpoints = _point
				.GetTable("EntityEndpoint", FileMode.Open)
				.ReadRows(endpointCondition);
			// SingleOrDefault throws if more than one endpoint row matches.
			if (existingEndpoints.SingleOrDefault() != null)
			{
				// The update only sets the Extends columns and CompanyID. SystemContractVersion is
				// written only when the row is inserted.
				return new CmdUpdate(Yaql.schemaTable("EntityEndpoint")) { Condition = endpointCondition, AssignValues = { { "ExtendsVersion", Yaql.constant(endpoint.ExtendsEndpoint != null ? endpoint.ExtendsEndpoint.version : null, SqlDbType.Variant) }, { "ExtendsName", Yaql.constant(endpoint.ExtendsEndpoint != null ? endpoint.ExtendsEndpoint.name : null, SqlDbType.Variant) }, { "CompanyID", Yaql.constant(_companyId, SqlDbType.Variant) } } };
			}

			var cmd = new CmdInsert(Yaql.schemaTable("EntityEndpoint"));

			cmd.AddColumnWithValue("GateVersion", Yaql.constant(endpoint.version, SqlDbType.Variant));
			cmd.AddColumnWithValue("InterfaceName", Yaql.constant(endpoint.name, SqlDbType.Variant));
			cmd.AddColumnWithValue("ExtendsVersion", Yaql.constant(endpoint.ExtendsEndpoint != null ? endpoint.ExtendsEndpoint.version : null, SqlDbType.Variant));
			cmd.AddColumnWithValue("ExtendsName", Yaql.constant(endpoint.ExtendsEndpoint != null ? endpoint.ExtendsEndpoint.name : null, SqlDbType.Variant));
			cmd.AddColumnWithValue("SystemContractVersion", Yaql.constant(endpoint.systemContractVersion, SqlDbType.Variant));
			cmd.AddColumnWithValue("CompanyID", Yaql.constant(_companyId, SqlDbType.Variant));

			return cmd;
		}

		/// <summary>
		/// Checks that all six metadata tables exist, comparing names with case ignored. It throws
		/// for the first missing table in the listed order before any row is read.
		/// </summary>
		private static void CheckSchema(IDataSchema schema)
		{
			var tables = schema.GetTableNames().ToArray();
			if (!tables.Contains("EntityEndpoint", StringComparer.OrdinalIgnoreCase))
			{
				throw new InvalidOperationException(String.Format("Cannot find {0} table", "EntityEndpoint"));
			}
			if (!tables.Contains("EntityActionDescription", StringComparer.OrdinalIgnoreCase))
			{
				throw new InvalidOperationException(String.Format("Cannot find {0} table", "EntityActionDescription"));
			}
			if (!tables.Contains("EntityActionParameterDescription", StringComparer.OrdinalIgnoreCase))
			{
				throw new InvalidOperationException(String.Format("Cannot find {0} table", "EntityActionParameterDescription"));
			}
			if (!tables.Contains("EntityDescription", StringComparer.OrdinalIgnoreCase))
			{
				throw new InvalidOperationException(String.Format("Cannot find {0} table", "EntityDescription"));
			}
			if (!tables.Contains("EntityFieldDescription", StringComparer.OrdinalIgnoreCase))
			{
				throw new InvalidOperationException(String.Format("Cannot find {0} table", "EntityFieldDescription"));
			}
			if (!tables.Contains("EntityMapping", StringComparer.OrdinalIgnoreCase))
			{
				throw new InvalidOperationException(String.Format("Cannot find {0} table", "EntityMapping"));
			}
		}
	}
}
