using System;
using Microsoft.Win32;

namespace Foundation.Common.Runtime
{
    /// <summary>
    /// Versions of the browsers installed on this machine.
    /// </summary>
    public static class BrowserVersion
    {
        /// <summary>
        /// The installed Internet Explorer's version (svcVersion, else Version), or 0.0 when none is recorded.
        /// </summary>
        public static Version InternetExplorer
        {
            get
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer"))
                {
                    var text = (key?.GetValue("svcVersion") ?? key?.GetValue("Version")) as string;
                    return Version.TryParse(text, out var version) ? version : new Version(0, 0);
                }
            }
        }
    }
}
