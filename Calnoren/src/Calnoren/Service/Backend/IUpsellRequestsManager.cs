using System.Collections.Generic;
using Calnoren.Common.Rpc;
using Foundation.Common;
using Foundation.Premium;

namespace Calnoren.Service.Backend
{
    /// <summary>
    /// The upsell offers waiting for the UI to show them.
    /// </summary>
    public interface IUpsellRequestsManager
    {
        event ValueEventHandler<UpsellRequest> UpsellRequested;

        /// <summary>
        /// The oldest waiting request, or the default when none waits.
        /// </summary>
        UpsellRequest TryGetRequest();

        /// <summary>
        /// The UI has shown the request: it waits no longer.
        /// </summary>
        void ConfirmRequest(UpsellRequest request);

        void RequestUpsell(UpsellRequest request);

        /// <summary>
        /// Requests the upsell unless the user is premium or the request already waits.
        /// </summary>
        void TryRequestUpsell(UpsellRequest request);
    }

    /// <summary>
    /// Keeps the waiting requests in order and reports each new one.
    /// </summary>
    internal sealed class UpsellRequestsManager : IUpsellRequestsManager
    {
        private readonly List<UpsellRequest> _waiting = new List<UpsellRequest>();
        private readonly IUserStatus _userStatus;

        public UpsellRequestsManager(IUserStatus userStatus)
        {
            _userStatus = Guard.NotNull(userStatus, nameof(userStatus));
        }

        public event ValueEventHandler<UpsellRequest> UpsellRequested;

        public UpsellRequest TryGetRequest()
        {
            lock (_waiting)
            {
                return _waiting.Count > 0 ? _waiting[0] : default;
            }
        }

        public void ConfirmRequest(UpsellRequest request)
        {
            lock (_waiting)
            {
                _waiting.Remove(request);
            }
        }

        public void RequestUpsell(UpsellRequest request)
        {
            lock (_waiting)
            {
                if (!_waiting.Contains(request))
                {
                    _waiting.Add(request);
                }
            }

            UpsellRequested?.Invoke(this, new ValueEventArgs<UpsellRequest>(request));
        }

        public void TryRequestUpsell(UpsellRequest request)
        {
            bool waits;
            lock (_waiting)
            {
                waits = _waiting.Contains(request);
            }

            if (!waits && !_userStatus.IsPremium)
            {
                RequestUpsell(request);
            }
        }
    }
}
