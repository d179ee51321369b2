/*
 * Keeps a running flag in the injected data container and records, once at construction, whether
 * that flag was clear.
 */
using System.Runtime.CompilerServices;
using Foundation.Common.Data;

namespace Service
{
    internal sealed class SrvService : Calnoren.Service.Common.IGracefulChecker
    {
        readonly Foundation.Common.Data.IValuable<bool> isRunningValue;
        readonly bool isGraceful;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public SrvService([Foundation.Vpn.Sdk.IoC.Container("Fx")] Foundation.Common.Data.IDataContainer container)
        {
            // Init logging.
            LoggerHolder.Init();

            // Inject container.
            container.AddData("Fx", container);

            // Must come before the next line, because IsRunning reads through this field.
            isRunningValue = container.CreateValuable<bool>(HostDataContainerKeys.IsRunning, false);
            // Captured once: IsGraceful stays true only if the flag read false here, whatever
            // IsRunning later becomes.
            isGraceful = !IsRunning;
        }

        /// <summary>
        /// Reads and writes pass straight to the container-held valuable, not a local copy.
        /// </summary>
        public bool IsRunning
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return isRunningValue.Value; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { isRunningValue.Value = value; }
        }

        public bool IsGraceful
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return isGraceful; }
        }
    }
}
