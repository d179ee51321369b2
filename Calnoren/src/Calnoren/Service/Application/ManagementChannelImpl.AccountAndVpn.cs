/*
 * Serves the management channel's account and VPN requests: sign-in, sign-out, subscription
 * queries, and VPN connect and disconnect. Sign-in and sign-out each use their own interlocked
 * flag to turn away overlapping calls. Their errors are logged and rethrown as fault exceptions,
 * and a DNS name-resolution failure becomes a NoInternetOperationFault. The other requests go
 * through SafeInvokeAsync under their operation name. A failed connect raises a ConnectionFailed
 * network event before the exception is rethrown.
 */
using Foundation.Common;
using Foundation.Common.Rpc.Subscription;
using Foundation.Vpn.Common;
using Calnoren.Common.Rpc;
using System;
using System.Net;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;

namespace Calnoren.Service.Application
{
    public partial class ManagementChannelImpl : IManagementChannel, IAsyncDisposable
    {
        /// <summary>
        /// Asynchronously signs the user in to subscription service.
        /// The procedure is completed successfully, if user provides correct credentials. 
        /// Otherwise, an exception should be raised. 
        /// </summary>
        /// <param name="info">Sign in information</param>
        /// <returns>Subscription status</returns>
        public async Task<SubscriptionStatus> InternalSignIn(SignInInfo info)
        {
            // CompareExchange sets the flag to 1 only if it was 0 and returns the old value, so a
            // nonzero result means another sign-in is running and this call fails at once instead
            // of waiting.
            bool alreadySigningIn = Interlocked.CompareExchange(ref _isSigningIn, 1, 0) != 0;

            if (alreadySigningIn)
                throw CreateFaultException(nameof(InternalSignIn), "Already signing in");

            // The flag is cleared only in this try's finally, so the early throw above leaves the
            // running call's flag set.
            try
            {
                return await _authenticationService.SignIn(info.Login, info.Password);
            }
            catch (Exception cause)
            {
                Logger.Error(cause, "Sign in failed");

                // GetBaseException unwraps nested inner exceptions, so both the message and the
                // WebException check use the root cause rather than a wrapper.
                var baseException = cause.GetBaseException();
                var message = baseException.Message;
                // A name-resolution failure becomes a typed fault, so clients can tell "no
                // internet" apart from other failures such as rejected credentials.
                if (baseException is WebException wex && wex.Status == WebExceptionStatus.NameResolutionFailure)
                    throw new FaultException<NoInternetOperationFault>(new NoInternetOperationFault { Operation = nameof(InternalSignIn) });
                else
                    throw CreateFaultException(nameof(InternalSignIn), message);
            }
            finally
            {
                // Clearing the flag on success or failure lets the next sign-in proceed.
                Interlocked.Exchange(ref _isSigningIn, 0);
            }
        }

        /// <summary>
        /// This RPC procedure is called to revoke authentication.
        /// </summary>
        public async Task<SubscriptionStatus> InternalSignOut()
        {
            // A separate flag from sign-in, so a sign-out is refused only while another sign-out
            // is running.
            bool alreadySigningOut = Interlocked.CompareExchange(ref _isSigningOut, 1, 0) != 0;

            if (alreadySigningOut)
                throw CreateFaultException(nameof(InternalSignOut), "Already signing out");

            try
            {
                return await _authenticationService.SignOut();
            }
            catch (Exception cause)
            {
                Logger.Error(cause, "Sign out failed");

                var message = cause.GetBaseException().Message;
                if (cause.GetBaseException() is WebException wex && wex.Status == WebExceptionStatus.NameResolutionFailure)
                    throw new FaultException<NoInternetOperationFault>(new NoInternetOperationFault { Operation = nameof(InternalSignOut) });
                else
                    throw CreateFaultException(nameof(InternalSignOut), message);
            }
            finally
            {
                Interlocked.Exchange(ref _isSigningOut, 0);
            }
        }

        public async Task<SubscriptionStatus> QuerySubscription(bool invalidate)
        {
            return await SafeInvokeAsync(() => _authenticationService.QuerySubscription(invalidate), nameof(QuerySubscription));
        }

        public async Task ConnectVpn(ConnectionReason reason)
        {
            // Outside a WCF service call OperationContext.Current is null, and the request is
            // dropped silently without connecting.
            if (OperationContext.Current == null)
                return;

            await SafeInvokeAsync<string>(InternalConnect, MapConnectionReason(reason), nameof(ConnectVpn));
        }

        public async Task ConnectVpnTo(string location, ConnectionReason reason)
        {
            await SafeInvokeAsync<string, string>(InternalConnectTo, location, MapConnectionReason(reason), nameof(ConnectVpnTo));
        }

        public async Task DisconnectVpn(ConnectionReason reason)
        {
            // Unlike the connect paths, the reason is passed on unmapped.
            await SafeInvokeAsync<ConnectionReason>(InternalDisconnect, reason, nameof(DisconnectVpn));
        }

        private async Task InternalConnect(string reason)
        {
            try
            {
                await _vpnConnectionService.Connect(reason);
            }
            catch (VpnAdapterException vpnAdapterEx)
            {
                // The adapter status is mapped to a failure state so the ConnectionFailed event
                // carries the specific cause; the bare throw keeps the original stack trace.
                var failedState = Map(vpnAdapterEx.AdapterStatus);
                HandleNetworkEvent(NetworkEvent.ConnectionFailed, failedState);
                throw;
            }
            catch
            {
                // Any other exception still raises ConnectionFailed, but with NoError as its
                // state.
                HandleNetworkEvent(NetworkEvent.ConnectionFailed, ConnectionFailedState.NoError);
                throw;
            }
        }
    }
}
