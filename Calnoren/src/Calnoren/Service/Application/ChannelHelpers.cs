using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using Foundation.Common;
using Foundation.Common.Serialization;
using Foundation.Extensions;

namespace Calnoren.Service.Application
{
    /// <summary>
    /// Names of the product.
    /// </summary>
    internal static class Constants
    {
        public static readonly string ProductName = typeof(Constants).Assembly.GetProductName();
    }

    /// <summary>
    /// Recognises the version line the engine's program prints.
    /// </summary>
    internal static class VersionStringFilter
    {
        private static readonly Regex VersionRegex = new Regex(@"\bversion\s+\d+(\.\d+)+", RegexOptions.CultureInvariant);

        public static bool MatchesVersionRegex(string line) => VersionRegex.IsMatch(line);
    }

    /// <summary>
    /// Handles the machine's power events.
    /// </summary>
    internal interface IPowerHandler
    {
        void HandlePowerEvent(PowerBroadcastStatus powerStatus);
    }

    /// <summary>
    /// Makes an account the current one for the code inside the scope.
    /// </summary>
    internal sealed class AccountScope : IDisposable
    {
        private static readonly AsyncLocal<string> CurrentAccount = new AsyncLocal<string>();
        private readonly string _previous;

        public AccountScope(string accountId)
        {
            _previous = CurrentAccount.Value;
            CurrentAccount.Value = accountId;
        }

        /// <summary>
        /// Null outside any scope.
        /// </summary>
        public static string Current => CurrentAccount.Value;

        public void Dispose() => CurrentAccount.Value = _previous;
    }

    /// <summary>
    /// Well-known accounts.
    /// </summary>
    internal static class Globals
    {
        /// <summary>
        /// The machine's administrators, who own the settings shared by every user.
        /// </summary>
        public const string AdministratorsAccountId = "Administrators";
    }

    /// <summary>
    /// Small helpers of the channel's operations.
    /// </summary>
    internal static class ChannelExtensions
    {
        public static T EnsureNotNull<T>(this T value, string parameterName) where T : class => Guard.NotNull(value, parameterName);

        /// <summary>
        /// The properties of a JSON object.
        /// </summary>
        public static IDictionary<string, object> GetProperties(this string json) => ObjectFormatter.FromJson<Dictionary<string, object>>(json);
    }
}
