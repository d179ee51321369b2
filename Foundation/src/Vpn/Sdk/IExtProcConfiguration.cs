namespace Foundation.Vpn.Sdk
{
    /// <summary>
    /// Where the external helper programs live, and the product's per-purpose data folders.
    /// </summary>
    public interface IExtProcConfiguration
    {
        string Tools32Directory { get; }

        string Tools64Directory { get; }

        string GetOrCreateIsolatedStorageDirectory(string key);
    }
}
