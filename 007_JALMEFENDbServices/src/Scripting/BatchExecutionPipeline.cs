namespace JALMEFEN.DbServices.Scripting
{
	/// <summary>
	/// How a script batch is run: parsed and translated by the VM (Query, QuerySmart), sent as it is
	/// (Native), replaced by a static method (Code), skipped, or ending the script (Abort).
	/// </summary>
	public enum BatchExecutionPipeline
	{
		Query = 0,
		QuerySmart = 1,
		Native = 2,
		Code = 3,
		Skip = 4,
		Abort = 5,

		Default = Query,
		VmSQL = Query,
		ParsedScripts = Query,
		SqlServerWideVariablesWithStaticCorrections = Query,
		SmartSql = QuerySmart,
		Scripter = Native,
		StaticMethod = Code,
	}
}
