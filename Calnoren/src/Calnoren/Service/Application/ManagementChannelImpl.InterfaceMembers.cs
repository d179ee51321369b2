/*
 * Implements the management channel's interface members for the client app. Most calls either hand
 * a facade or strategy method, with an operation name, to SafeInvokeAsync, or wrap their own body
 * in a try/catch that logs the error and throws a fault built by CreateFaultException from the
 * base exception's message. The version query runs an external executable and parses its output,
 * reporting failures rather than rethrowing them. A private helper collects per-service states
 * into key/value pairs. A subscription-status handler either logs out or publishes a change
 * notification on whichever callback channels are writable.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Threading.Tasks;

using Foundation.Common;
using Foundation.Common.Tracking;
using Foundation.Common.Threading;
using Foundation.Common.Diagnostics;
using Foundation.Common.Networking;
using Foundation.Common.Rpc;
using Foundation.Common.Rpc.Subscription;
using Foundation.Update;

using Calnoren.Service.Common;
using Calnoren.Common.Rpc;
using Calnoren.Common.Support;
using Calnoren.Common.Wcf;

namespace Calnoren.Service.Application
	{
	#region ManagementChannelImpl

	/// <summary>
	/// The class that implements the management channel to the client app.
	/// </summary>
	public partial class ManagementChannelImpl : IManagementChannel, IAsyncDisposable
	    {
        #region Public Methods
		#region Management Core Interface
		#region GetVersionStringAsync
		/// <summary>
		/// Gets the version string.
		/// </summary>
		Task<string> IManagementChannel.GetVersionStringAsync()
			{
			// The explicit interface member forwards to the public method, so both entry points
			// share one implementation.
			return GetVersionStringAsync();
			}

		/// <summary>
		/// Gets the version string.
		/// </summary>
		public async Task<string> GetVersionStringAsync()
			{
			// This is awaited before the blocking process launch and output read that follow.
			await Foundation.Common.Threading.ContextEx.SwitchToThreadPool( true );

			// The empty string is returned when no output line matches or when any step below
			// throws.
			var versionString = String.Empty;
			try
				{
				var versionProcessStartInfo = new ProcessStartInfo
					{
					FileName               = "dalnono_main.exe",
					Arguments              = "info",
					UseShellExecute        = false,
					RedirectStandardOutput = true,
					CreateNoWindow         = true
					};
				using ( var versionProcess = new Process { StartInfo = versionProcessStartInfo } )
					{
					versionProcess.Start();
					// ReadToEnd returns only once the process closes its standard output; the
					// process is not otherwise waited on.
					string versionOutput  = versionProcess.StandardOutput.ReadToEnd();

					// The output is split on the platform newline with empty lines dropped, and
					// the first line accepted by VersionStringFilter is used; for example, with
					// the product name "Foo", the line "build 7 Foo version 1.2" splits into
					// "build 7 " and " 1.2", giving "1.2".
					string versionLine  = versionOutput.Split( new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries )
													   .FirstOrDefault( line => VersionStringFilter.MatchesVersionRegex( line ) );

					// When no line matches, versionString stays empty and nothing is logged.
					if ( versionLine != null )
						{
						// The matched line is split on the product name followed by " version" and
						// element 1 is taken, so the line must contain that text with something
						// both before and after it; otherwise indexing throws and the catch below
						// turns it into an empty result.
						versionString = versionLine.Split( new[] { Constants.ProductName + " version" }, StringSplitOptions.RemoveEmptyEntries )[1].TrimStart();
						}
					}
				}
			catch ( Exception e)
				{
				// Launch, read and indexing failures all end here: they are logged and reported
				// but not rethrown, so the caller receives the empty string.
				Logger.Error( e, _errGetVersionStringFailed );

				// Report error
				ExceptionPolicy.ReportException( e );
				}
			
			return versionString;
			}
		#endregion
		#endregion
		
		#region Management Security Interface
		#region QueryFirstRunStateAsync
		/// <summary>
		/// Queries the first run state
		/// </summary>
		/// <returns>The first run state.</returns>
		async Task<FirstRunState> IManagementChannel.QueryFirstRunStateAsync()
			{
			// The facade method and the operation name are passed to SafeInvokeAsync, which
			// produces the result.
			return await SafeInvokeAsync( _accountFacade.QueryFirstRunState, "QueryFirstRunStateAsync" );
			}
		#endregion

		#region ValidateSecretAsync
		/// <summary>
		/// Validates the secret.
		/// </summary>
		/// <returns>Always <c>false</c>.</returns>
		async Task<bool> IManagementChannel.ValidateSecretAsync()
			{
			try
				{
				// The result is the constant false; any failure is logged and faulted under the
				// name QueryConnectionSecret.
				return await Task.FromResult<bool>( false );
				}
			catch ( Exception e )
				{
				Logger.Error( e, _errFunctionFailed, "QueryConnectionSecret" );
				string message  = e.GetBaseException().Message;
				throw CreateFaultException( "QueryConnectionSecret", message );	
				}
			}
		#endregion

		#region Logout
		/// <summary>
		/// Handles the logout request.
		/// </summary>
		async Task IManagementChannel.LogoutAsync()
			{
			try
				{
				// The body only awaits an already completed task, so this call does nothing beyond
				// the error wrapper.
				await TaskServices.CompletedTask;
				}
			catch (Exception ex)
				{
				Logger.Error( ex, _errFunctionFailed, "Logout" );
				string message  = ex.GetBaseException().Message;
				throw CreateFaultException( "Logout", message );	
				}
			}
		#endregion

		#region Login
		/// <summary>
		/// Handles the login request.
		/// </summary>
		async Task IManagementChannel.LoginAsync()
			{
			try
				{
				// Like LogoutAsync, the body only awaits a completed task.
				await TaskServices.CompletedTask;
				}
			catch (Exception ex)
				{
				Logger.Error( ex, _errFunctionFailed, "Login" );
				string message  = ex.GetBaseException().Message;
				throw CreateFaultException( "Login", message );	
				}
			}
		#endregion
		#endregion
		#region Management Vpn Interface
		#region QueryVpnPreferencesAsync
		/// <summary>
		/// Queries preferences
		/// </summary>
		/// <returns>The certificate preferences.</returns>
		async Task<string[]> IManagementChannel.QueryVpnCertificatePreferencesAsync()
			{
			// Bind is given the provider, the query lambda and an empty immutable array; As
			// converts the resulting sequence to a string array before it is returned.
			return await SafeInvokeAsync( AsyncDelegate.Bind( _certificatePolicyProvider, x => x.QueryCertificatePolicyPreferences(), ImmutableArray<string>.Empty ), "QueryVpnCertificatePreferencesAsync" ).As<IEnumerable<string>, string[]>();
			}
		#endregion

		#region GetEnabledAsync
		/// <summary>
		/// Gets a value indicating whether the VPN is enabled.
		/// </summary>
		async Task<bool> IManagementChannel.GetEnabledAsync()
			{
			try
				{
				// The VPN policy result is returned directly, and failures are faulted under the
				// name QueryVpnPolicy.
				return await OnQueryVpnPolicy();
				}
			catch ( Exception e )
				{
				Logger.Error( e, _errFunctionFailed, "QueryVpnPolicy" );
				string message  = e.GetBaseException().Message;
				throw CreateFaultException( "QueryVpnPolicy", message );	
				}
			}
		#endregion
		#endregion

		#region Management Support Interface
		#region QueryTrialwareStatusAsync
		/// <summary>
		/// Gets the status of the trialware application.
		/// </summary>
		async Task<TrialwareStatus> IManagementChannel.QueryTrialwareStatusAsync()
			{
			try
				{
				// Failures from the status inquiry are logged and rethrown as a fault named
				// QueryTrialwareStatus.
				return await OnStatusInquiryAsync();
				}
			catch ( Exception e )
				{
				Logger.Error( e, _errFunctionFailed, "QueryTrialwareStatus" );
				string message  = e.GetBaseException().Message;
				throw CreateFaultException( "QueryTrialwareStatus", message );
				}
			}
		#endregion

		#region QueryHelpContentLocationAsync
		/// <summary>
		/// Gets the help content location.
		/// </summary>
		async Task<string> IManagementChannel.QueryHelpContentLocationAsync()
			{
			// The strategy's Query method and its operation name are passed to SafeInvokeAsync.
			return await SafeInvokeAsync( _helpContentLocationQueryStrategy.Query, "QueryHelpContentLocation" );
			}
		#endregion
		#endregion

		#region Public Subscription Management Interface
		#region QuerySubscriptionConfigurationAsync
		/// <summary>
		/// Queries the subscription configuration as async.
		/// </summary>
		async Task<SubscriptionConfiguration> IManagementChannel2.QuerySubscriptionConfigurationAsync( bool invalidate )
			{
			// The invalidate flag is forwarded unchanged to the facade method.
			return await SafeInvokeAsync( _purchaseFacade.QuerySubscriptionConfiguration, invalidate, "QuerySubscriptionConfigurationAsync" );
			}
		#endregion

		#region SubmitPaymentAsync
		/// <summary>
		/// Submit a payment instigated by the user interface [async].
		/// </summary>
		async Task<PurchaseReceipt> IManagementChannel2.SubmitPaymentAsync( string plan, PaymentDetails details )
			{
			// The plan and payment details are forwarded in this order to the facade's
			// SubmitPayment.
			return await SafeInvokeAsync( _purchaseFacade.SubmitPayment, plan, details, "SubmitPaymentAsync" );
			}
		#endregion

		#region SubmitUpsellDecisionAsync
		/// <summary>
		/// Submits the upsell decision async.
		/// </summary>
		async Task<PurchaseReceipt> IManagementChannel2.SubmitUpsellDecisionAsync( UpsellProduct product, bool accept )
			{
			// The upsell product and the accept flag are forwarded in this order to the facade's
			// SubmitUpsellDecision.
			return await SafeInvokeAsync( _purchaseFacade.SubmitUpsellDecision, product, accept, "SubmitUpsellDecisionAsync" );
			}
		#endregion
	 	#endregion
        #endregion

        #region Private Methods
		#region QueryServiceStates
		/// <summary>
		/// Queries the states of the specified services.
		/// </summary>
		private KeyedValueMetadata[] QueryServiceStates( Guid[] serviceIds )
			{
			// An exception from the aggregator is logged with the service id and turned into a
			// null state, so one failing service does not stop the remaining queries.
			object GetServiceState( Guid serviceId )
				{
				try
					{
					return _serviceStateAggregator.GetState( serviceId );
					}
				catch ( Exception e )
					{
					Logger.Error( e, "Failed to query the state of service {0}.", serviceId );
					return null;
					}
				}

			// The result has the same length and order as the input; an empty array gives an empty
			// result, and a duplicate id is queried again and appears twice.
			var states = new KeyedValueMetadata[serviceIds.Length];
			for ( int i = 0; i < serviceIds.Length; i++ )
				{
				Guid serviceId = serviceIds[i];
				object state   = GetServiceState( serviceId );
				states[i]      = new KeyedValueMetadata { Key = serviceId, Value = state };
				}
			return states;
			}
		#endregion

        #region HandleSubscriptionStatusChanged
        /// <summary>
        /// Because this handler is async void, its exceptions cannot reach the event raiser, so the
        /// outer catch logs them instead.
        /// </summary>
        async void HandleSubscriptionStatusChanged(object sender, ValueEventArgs<SubscriptionStatus> args)
			{
			try
				{
				using (AsyncHelper.FreezeUISynchronizationContext())
					{
					StaticLog.Info( "Start HandleSubscriptionStatusChanged: Subscription state has changed to {0}.", args.Value.Type );

					// When the facade reports an expired subscription, the handler only logs out
					// and publishes nothing.
					if(await _purchaseFacade.HasSubscriptionExpired())
						{
						await ((IManagementChannel)this).LogoutAsync();
						}
					else
						{
						// Each callback channel is checked and published to on its own, and the
						// payload is the name of the SubscriptionStatusChanged callback.
						if(_eventMessageBroker.IsChannelWritable(ControlManagerChannel.Callback3))
							_eventMessageBroker.Publish(ControlManagerChannel.Callback3, nameof(ManagementCallback.SubscriptionStatusChanged));

						// After publishing, an event of type Expired still triggers a logout, and
						// a Trial whose Duration is below UpsellConstants.LowDaysThreshold
						// triggers a status inquiry.
						if (_eventMessageBroker.IsChannelWritable(ControlManagerChannel.Callback2))
							_eventMessageBroker.Publish(ControlManagerChannel.Callback2, nameof(ManagementCallback.SubscriptionStatusChanged));
						// legacy
						if ( args.Value.Type == SubscriptionType.Expired )
							await LogoutAsync();
						else if ( args.Value.Type == SubscriptionType.Trial && args.Value.Duration < UpsellConstants.LowDaysThreshold)
							await OnStatusInquiryAsync();
						}
					
					StaticLog.Info( "End HandleSubscriptionStatusChanged" );
					}
				}
			catch (Exception ex)
				{
				// The failure is logged and swallowed, and the end-of-handler log line is skipped.
				Logger.Error( "HandleSubscriptionStatusChanged failed!", ex );
				}
			}
		#endregion
        #endregion
		}

	#endregion ManagementChannelImpl
	}
