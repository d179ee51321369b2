using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace Calnoren.Client.UI.Auxiliary
{
    /// <summary>
    /// Sets this process's web browser control features in the current user's registry.
    /// </summary>
    public static class WebBrowserControl
    {
        private const string FeatureControlKey = @"Software\Microsoft\Internet Explorer\Main\FeatureControl\";

        // Internet Explorer 11 in edge mode, whatever the page's DOCTYPE.
        private const int Ie11EdgeMode = 11001;

        public static void EnablePopupManagement(bool enable)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(FeatureControlKey + "FEATURE_WEBOC_POPUPMANAGEMENT"))
            {
                key.SetValue(ProcessName, enable ? 1 : 0, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// On, the control renders as Internet Explorer 11; off, the setting is removed.
        /// </summary>
        public static void SetEmulationMode(bool enable)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(FeatureControlKey + "FEATURE_BROWSER_EMULATION"))
            {
                if (enable)
                {
                    key.SetValue(ProcessName, Ie11EdgeMode, RegistryValueKind.DWord);
                }
                else
                {
                    key.DeleteValue(ProcessName, false);
                }
            }
        }

        // The features are keyed by the executable's file name.
        private static string ProcessName => Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
    }
}
