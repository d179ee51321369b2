using System;
using System.Globalization;

namespace Foundation.Extensions
{
	public static class UriBuilderExtensions
	{
		/// <summary>
		/// Appends an escaped name=value pair to the query.
		/// </summary>
		public static UriBuilder AddQueryArgument(this UriBuilder builder, string name, object value)
		{
			// Invariant culture makes 1.5 become "1.5" everywhere; null becomes an empty value.
			string text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
			string argument = Uri.EscapeDataString(name) + "=" + Uri.EscapeDataString(text);
			// Query comes back with its leading '?', so it is stripped: "?a=1" plus b=2 gives
			// "a=1&b=2".
			string query = builder.Query.TrimStart('?');

			builder.Query = query.Length == 0 ? argument : query + "&" + argument;
			return builder;
		}
	}
}
