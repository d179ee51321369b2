using System;

namespace Foundation.Annotations
{
	/// <summary>
	/// Argument checks that hand the checked value back, so they can be used in assignments.
	/// </summary>
	internal static class Check
	{
		public static T NotNull<T>([ValidatedNotNull] T value, string parameterName) where T : class
		{
			if (value == null)
			{
				throw new ArgumentNullException(parameterName);
			}

			return value;
		}

		public static string NotEmpty([ValidatedNotNull] string value, string parameterName)
		{
			if (string.IsNullOrEmpty(NotNull(value, parameterName)))
			{
				throw new ArgumentException("Value cannot be empty.", parameterName);
			}

			return value;
		}
	}
}
