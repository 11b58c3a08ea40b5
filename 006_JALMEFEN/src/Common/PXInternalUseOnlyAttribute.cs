using System;

namespace JALMEFEN.Common
{
	/// <summary>
	/// Marks a type or member as meant for the product's own code only; it has no effect at run time.
	/// </summary>
	[AttributeUsage(AttributeTargets.All, Inherited = false)]
	public sealed class PXInternalUseOnlyAttribute : Attribute
	{
	}
}
