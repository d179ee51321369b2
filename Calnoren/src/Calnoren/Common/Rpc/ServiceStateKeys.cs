using System;
using System.Collections.Generic;
using System.Linq;

namespace Calnoren.Common.Rpc
{
    /// <summary>
    /// The keys QueryServiceState answers.
    /// </summary>
    public static class QueryStatesServiceKeys
    {
        public static readonly Guid HeartbeatStatusKey = new Guid("6f1d7a52-3c0e-4b8a-9d21-0a4c5e7b1f01");
        public static readonly Guid ConnectionStatusKey = new Guid("6f1d7a52-3c0e-4b8a-9d21-0a4c5e7b1f02");
        public static readonly Guid CurrentVirtualLocationStatusKey = new Guid("6f1d7a52-3c0e-4b8a-9d21-0a4c5e7b1f03");
        public static readonly Guid UserStatisticsName = new Guid("6f1d7a52-3c0e-4b8a-9d21-0a4c5e7b1f04");
    }

    /// <summary>
    /// Names the keys of <see cref="QueryStatesServiceKeys"/> for logs.
    /// </summary>
    public static class QueryStatesServiceKeysHelper
    {
        private static readonly Dictionary<Guid, string> Names = typeof(QueryStatesServiceKeys).GetFields()
            .ToDictionary(f => (Guid)f.GetValue(null), f => f.Name);

        public static string ToString(Guid key) => Names.TryGetValue(key, out var name) ? name : key.ToString();
    }

    /// <summary>
    /// The metadata names of the connection status.
    /// </summary>
    public static class ConnectionStatusKeyNames
    {
        public const string StatusName = "Status";
        public const string UserIdName = "UserId";
        public const string ExternalIPName = "ExternalIP";
        public const string UploadName = "Upload";
        public const string DownloadName = "Download";
        public const string PingName = "Ping";
    }

    /// <summary>
    /// The location the tunnel was asked for, as parameters of its endpoints.
    /// </summary>
    public sealed class CurrentVirtualLocationParameterses
    {
        public const string CurrentCityCodeParameterName = "CurrentCityCode";
        public const string CurrentCityNameParameterName = "CurrentCityName";
        public const string CurrentCountryCodeParameterName = "CurrentCountryCode";
        public const string CurrentCountryNameParameterName = "CurrentCountryName";

        public List<EndpointParameterses> Parameterses { get; set; }

        /// <summary>
        /// The parameters of every endpoint in one map; a later endpoint's value wins.
        /// </summary>
        public Dictionary<string, string> ToDictionary()
        {
            var result = new Dictionary<string, string>();
            foreach (var pair in Parameterses.Where(p => p.ParameterMap != null).SelectMany(p => p.ParameterMap))
            {
                result[pair.Key] = pair.Value;
            }
            return result;
        }
    }

    /// <summary>
    /// The parameters of one endpoint.
    /// </summary>
    public sealed class EndpointParameterses
    {
        public Dictionary<string, string> ParameterMap { get; set; }
    }
}
