/*
 * Reads an adjustment rule's base UTC offset delta by reflection, whether that property is public
 * or not, and caches each rule's value in a shared thread-safe dictionary so repeat calls skip
 * reflection.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using static System.TimeZoneInfo;

namespace JALMEFEN.Common.Extensions
{
	public static class AdjustmentRuleExtensions
	{
		private static readonly PropertyInfo BaseUtcOffsetDeltaProperty = typeof(AdjustmentRule)
			.GetProperty("BaseUtcOffsetDelta", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

		private static readonly ConcurrentDictionary<AdjustmentRule, TimeSpan> OffsetDeltaDictionary =
			new ConcurrentDictionary<AdjustmentRule, TimeSpan>();

		public static TimeSpan GetBaseUftOffsetDelta(this AdjustmentRule rule)
		{
			// A null rule, or a property that is absent or not a TimeSpan, gives zero instead of
			// throwing.
			if (rule == null || BaseUtcOffsetDeltaProperty == null || BaseUtcOffsetDeltaProperty.PropertyType != typeof(TimeSpan))
				return TimeSpan.Zero;

			return OffsetDeltaDictionary.GetOrAdd(rule,
				r => (TimeSpan)BaseUtcOffsetDeltaProperty.GetValue(rule, null));
		}
	}
}
