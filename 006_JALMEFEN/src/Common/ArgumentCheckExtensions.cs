using System;

namespace JALMEFEN.Common
{
    public static class ArgumentCheckExtensions
    {
        /// <summary>
        /// Returns the value itself, so a check can stand inside an assignment or a call chain.
        /// </summary>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="value"/> is null.</exception>
        public static T CheckIfNull<T>(this T value, string paramName = null)
        {
            if (value == null)
            {
                throw new ArgumentNullException(paramName ?? nameof(value));
            }
            return value;
        }
    }
}
