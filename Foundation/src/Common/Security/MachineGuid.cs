using System;
using Microsoft.Win32;

namespace Foundation.Common.Security
{
    /// <summary>
    /// The Windows installation's machine GUID (HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid).
    /// </summary>
    public static class MachineGuid
    {
        /// <summary>
        /// Reads the GUID from the 64-bit registry view; throws when it is absent or malformed.
        /// </summary>
        public static Guid Value
        {
            get
            {
                using (var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    var value = key?.GetValue("MachineGuid") as string
                        ?? throw new InvalidOperationException("The machine GUID is not set.");
                    return Guid.Parse(value);
                }
            }
        }
    }
}
