/*
 * Bit flags classing a command by its action and by the object or data it touches. Members are
 * distinct powers of two, so Update | Data is 4 | 4096 = 4100, and the two Ddl masks group several
 * members.
 */
using System;

namespace JALMEFEN.DbServices.Commands
{
	[Flags]
	public enum CommandType
	{
		Create = 1,
		Delete = 2,
		Update = 4,
		Select = 8,

		Table = 16,
		Column = 32,
		Index = 64,
		Default = 128,
		ForeignKey = 256,

		Procedures = 512,
		Database = 1024,
		ServerVariables = 2048,

		Data = 4096,
		Users = 8192,
		
		Partitions = 16384,
		Trigger = 32768,
		Special=65536,
		Conditional = 131072,
		Constraints = 262144,
		WithIdentity = 524288,

		DdlCommands = Create | Delete | Update | Special,
		DdlObjects = Table | Procedures | Partitions | Index | Column | Default | ForeignKey | Trigger | Constraints
	}
}
