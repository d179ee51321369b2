using System;

namespace Foundation.Extensions
{
	public static class ObjectExtensions
	{
		/// <summary>
		/// Hands the value back, or throws ArgumentNullException naming it when it is null.
		/// </summary>
		public static T ThrowIfNull<T>(this T value, string parameterName) where T : class
		{
			return value ?? throw new ArgumentNullException(parameterName);
		}
	}
}
