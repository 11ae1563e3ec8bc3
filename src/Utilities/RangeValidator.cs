/*
 * Guard helpers that throw an ArgumentException with a localized, culture-formatted message when a
 * value falls outside bounds or outside a set, and return silently when the check passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Localization.Base.Contracts;

namespace Replay.Common.Implementation.Utilities
{
	public static class RangeValidator
	{
		public static void CheckInRange<T>(T value, T min, T max, string propertyDisplayName) where T : IComparable
		{
			// Both bounds are inclusive, so 1 and 5 each pass for the range 1 to 5, while 0 and 6
			// throw.
			if (max.CompareTo(value) < 0 || min.CompareTo(value) > 0)
			{
				throw new ArgumentException(SafeFormatter.Format(UtilitiesLocalization.Culture, UtilitiesLocalization.ValueMustBeInRange, value, propertyDisplayName, min, max));
			}
		}

		public static void CheckMoreThen<T>(T value, T min, string propertyDisplayName) where T : IComparable
		{
			// The lower bound is inclusive, so a value equal to min passes.
			if (value.CompareTo(min) < 0)
			{
				throw new ArgumentException(SafeFormatter.Format(UtilitiesLocalization.Culture, UtilitiesLocalization.ValueMustBeMoreThen, value, propertyDisplayName, min));
			}
		}

		public static void CheckElementOfSet<T>(T value, IEnumerable<T> set, string propertyDisplayName)
		{
			if (!set.Contains(value))
			{
				// The set is enumerated a second time to list its members in the message, joined
				// by " ; ".
				throw new ArgumentException(SafeFormatter.Format(UtilitiesLocalization.Culture,
					UtilitiesLocalization.ValueMustBeElementOfSet, value, propertyDisplayName,
					String.Join(" ; ", set.Select(i => i.ToString()))));
			}
		}
	}
}
