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
	}
}
