/*
 * Supplies connection-analytics parameters whose identification combines a machine identifier with
 * the product instance's device hash. The machine identifier is resolved once, in the constructor,
 * through the chain of fallbacks in GetMachineId. Each failure is logged before the next source is
 * tried.
 */
using System;
using System.Runtime.CompilerServices;
using Foundation.Analytics.Identification;
using Foundation.Common.Data;
using NLog;
using Foundation.Vpn.Sdk;
using Foundation.Common.Security;
using Foundation.Analytics.ConnectionAnalytics;

#nullable enable

namespace Srv.Infrastructure
{
    internal sealed class ConnectionAnalyticsParameters : ConnectionAnalyticsParametersBase
    {
        private static readonly NLog.ILogger Logger;
        private readonly IAnalyticsIdentification _identification;
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ConnectionAnalyticsParameters(IProductInstance productInstance, IAnalyticsIdentificationFactory identificationFactory, IDataContainer dataContainer)
        {
            if (productInstance == null) throw new ArgumentNullException(nameof(productInstance));
            if (identificationFactory == null) throw new ArgumentNullException(nameof(identificationFactory));
            if (dataContainer == null) throw new ArgumentNullException(nameof(dataContainer));
            var machineId = GetMachineId(dataContainer);
            var deviceHash = productInstance.DeviceHash;
            _identification = identificationFactory.Mixed(machineId, deviceHash);
        }
        
        public override IAnalyticsIdentification Identification
        {
            [MethodImpl(MethodImplOptions.NoInlining)] get => _identification;
        }
        
        public override string TrackingId
        {
            [MethodImpl(MethodImplOptions.NoInlining)] get => "";
        }
        
        /// <summary>
        /// Tries three sources in order: the system MachineGuid, then a secure value kept in the
        /// data container, then a provider of Guid.Empty when both fail. The stored value defaults
        /// to Guid.Empty, which is treated as no id yet, so a new Guid is assigned only while the
        /// stored value is still empty.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static IValueProvider<Guid> GetMachineId(IDataContainer dataContainer)
        {
            try
            {
                return ValueProvider.Create(MachineGuid.Value);
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "MANIIJGFMDEEDACIODODJOJPCJMHEOIHDLHK");
            }
            try
            {
                var storedId = dataContainer.CreateSecureValuable("BENIPGGIPCK", Guid.Empty);
                if (storedId.Value == Guid.Empty)
                {
                    storedId.Value = Guid.NewGuid();
                }
                // Returns the stored value object itself rather than a copy of its Guid, so the
                // caller sees any Guid assigned just above.
                return storedId;
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "CGCINOLMCGBNPPPJENFFABFFEBJMGFMDBMHD");
            }
            return ValueProvider.Create(Guid.Empty);
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        static ConnectionAnalyticsParameters()
        {
            // Runs before any static member is used, so Logger is set before GetMachineId can log.
            Logger = NLog.LogManager.GetCurrentClassLogger();
        }
    }
}
