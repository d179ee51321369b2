using System;
using System.Reflection;

namespace Foundation.Extensions
{
	public static class AssemblyExtensions
	{
		/// <summary>
		/// The assembly's product name, or its simple name when it has none.
		/// </summary>
		public static string GetProductName(this Assembly assembly)
		{
			var product = assembly.GetCustomAttribute<AssemblyProductAttribute>();
			return string.IsNullOrEmpty(product?.Product) ? assembly.GetName().Name : product.Product;
		}

		/// <summary>
		/// The numeric part of the informational version, or the assembly version when it has none.
		/// </summary>
		public static Version GetProductVersion(this Assembly assembly)
		{
			var release = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? string.Empty;
			return Version.TryParse(release.Split('-', '+')[0], out var version) ? version : assembly.GetName().Version;
		}

		/// <summary>
		/// The informational version (the release as built), or the assembly version when it has none.
		/// </summary>
		public static string GetProductRelease(this Assembly assembly)
		{
			var release = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
			return string.IsNullOrEmpty(release) ? assembly.GetName().Version.ToString() : release;
		}
	}
}
