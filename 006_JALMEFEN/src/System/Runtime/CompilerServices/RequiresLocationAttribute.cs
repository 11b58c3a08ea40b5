using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Reserved to be used by the compiler to mark ref readonly parameters.
    /// This class should not be used by developers in source code.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
    [ExcludeFromCodeCoverage]
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal sealed class RequiresLocationAttribute : Attribute
    {
        /// <summary>
        /// Empty constructor; the compiler emits this attribute itself on ref readonly parameters,
        /// so no arguments or state are needed.
        /// </summary>
        public RequiresLocationAttribute()
        { }
    }
}
