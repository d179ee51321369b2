namespace Foundation.Common.Application
{
    /// <summary>
    /// Names shared by the product's programs.
    /// </summary>
    public static class ApplicationInfo
    {
        /// <summary>
        /// The NLog global-diagnostics-context item that holds the product name (layouts read ${gdc:item=ProductName}).
        /// </summary>
        public const string LOG_SETTING_TAG = "ProductName";
    }
}
