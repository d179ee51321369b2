/*
 * Implements the client-facing operations of the management channel. Most of them build connection
 * options from the default context's property holder, create a new support, review, VPN or premium
 * API client, forward the request and return the client's result. In the wrapped methods, any
 * failure is logged and rethrown as a fault exception carrying a fixed code string and the
 * innermost exception's message. Other operations answer locally from state shared with the rest
 * of the partial class: the preselected and current virtual location, the policy-acceptance
 * holder, the first-run service and the upsell request manager. QueryServiceState builds a keyed
 * snapshot of heartbeat, connection and requested-location state from services looked up in the
 * property holder.
 */
namespace Calnoren.Service.Application
{
  using System;
  using System.Collections.Generic;
  using System.ServiceModel;
  using System.Threading.Tasks;
  using Calnoren.Common.Rpc;
  using Calnoren.Common.Support.Review;
  using Calnoren.Common.Support.Zendesk;
  using Calnoren.Common.Wcf;
  using Calnoren.Service.Common;
  using Calnoren.Service.Configuration;
  using Calnoren.Service.Management;
  using Foundation.Common;
  using Foundation.Common.Atomic;
  using Foundation.Common.Data;
  using Foundation.Common.Rpc;
  using Foundation.Common.Rpc.Subscription;
  using Foundation.Common.Threading;
  using Foundation.Vpn;
  using Foundation.Vpn.Context;
  using Foundation.Vpn.Ext;
  using NLog;
  using Context = Foundation.Vpn.Context.Context;

  public partial class ManagementChannelImpl : IManagementChannel, IAsyncDisposable
  {
    /// <summary>
    /// A new support client is built on each call, and the articles for the given section and
    /// locale are returned unchanged. A failure while creating the connection options is caught too
    /// and becomes fault "57257".
    /// </summary>
    public async Task<Article[]> GetArticles(long sectionId, string locale)
    {
      try
      {
        var connectionOptions = PremiumApiClient.CreateFakePremiumConnectionOptions(Context.Default.PropertyHolder);
        var client = new SupportApiClient(connectionOptions);
        return await client.GetArticles(sectionId, locale);
      }
      catch (Exception ex)
      {
        Logger.Error(ex, "Failed. GetArticles:");
        // GetBaseException follows InnerException down to the innermost exception. A wrapped
        // error, such as an aggregate thrown by an awaited task, therefore reports its root
        // message rather than the wrapper's.
        throw CreateFaultException("57257", ex.GetBaseException().Message);
      }
    }

    /// <summary>
    /// Follows the same pattern through the review client. The response is passed back without
    /// inspection, so a rejection by the service becomes a fault only if the client throws.
    /// </summary>
    public async Task<SubmitReviewResponse> SubmitRating(Review review)
    {
      try
      {
        var connectionOptions = PremiumApiClient.CreateFakePremiumConnectionOptions(Context.Default.PropertyHolder);
        var client = new ReviewApiClient(connectionOptions);
        return await client.SubmitReview(review);
      }
      catch (Exception ex)
      {
        Logger.Error(ex, "Failed. SubmitRating:");
        throw CreateFaultException("16349", ex.GetBaseException().Message);
      }
    }

    /// <summary>
    /// Returns the TicketRequest that the support client gives back, not the argument that was
    /// passed in.
    /// </summary>
    public async Task<TicketRequest> CreateTicketRequest(TicketRequest ticketRequest)
    {
      try
      {
        var connectionOptions = PremiumApiClient.CreateFakePremiumConnectionOptions(Context.Default.PropertyHolder);
        var client = new SupportApiClient(connectionOptions);
        return await client.CreateTicketRequest(ticketRequest);
      }
      catch (Exception ex)
      {
        Logger.Error(ex, "Failed. CreateTicketRequest:");
        throw CreateFaultException("57344", ex.GetBaseException().Message);
      }
    }

    /// <summary>
    /// Throws during the call itself rather than returning a faulted task, so the caller sees the
    /// exception before any await.
    /// </summary>
    public Task<ArticleComment> CreateComment(ArticleComment articleComment)
    {
      throw CreateFaultException("3484", "3514");
    }

    /// <summary>
    /// A non-null preselected location skips the remote lookup and is returned as a one-element
    /// array. Setting the preselection back to null restores the remote lookup.
    /// </summary>
    public async Task<string[]> GetAvailableVirtualLocations()
    {
      if (_preselectedVirtualLocation != null)
      {
        return new[]
        {
          _preselectedVirtualLocation
        };
      }

      try
      {
        // The using block disposes the client once the awaited call finishes, whether it returned
        // or threw.
        using (var client = new ApiClient<IPremiumApi>(PremiumApiClient.CreateFakePremiumConnectionOptions(Context.Default.PropertyHolder)))
        {
          return await client.InvokeAsync(x => x.GetAvailableVirtualLocations());
        }
      }
      catch (Exception ex)
      {
        Logger.Error(ex, "Failed. GetAvailableVirtualLocations:");
        throw CreateFaultException("21702", ex.GetBaseException().Message);
      }
    }

    public Task<string> GetVirtualLocation()
    {
      // Answers from the locally held current location value and makes no remote call.
      return Task.FromResult(_virtualLocation.Value);
    }

    /// <summary>
    /// Only records the override read by GetAvailableVirtualLocations; the value returned by
    /// GetVirtualLocation is not changed.
    /// </summary>
    public Task PreselectVirtualLocation(string location)
    {
      _preselectedVirtualLocation = location;
      return TaskServices.CompletedTask;
    }

    /// <summary>
    /// Relays the new value from each location-change notification to the events broadcaster.
    /// </summary>
    private void HandleVirtualLocationChanged(object sender, ValueEventArgs<string> args)
    {
      _eventsBroadcaster.OnVirtualLocationChanged(args.Value);
    }

    internal IFirstRunService FirstRunService
    {
       get { return _firstRunService; }
    }

    /// <summary>
    /// Must run inside a WCF operation, because OperationContext.Current is null otherwise and the
    /// resulting exception becomes fault "22131". The channel obtained is the calling client's own
    /// callback, so each client registers itself.
    /// </summary>
    public void SubscribeToEvents()
    {
      try
      {
        var channel = OperationContext.Current.GetCallbackChannel<IManagementEvents>();
        AddCallbackChannel(channel);
      }
      catch (Exception ex)
      {
        Logger.Error(ex, "Failed to subscribe:", "22131");
        string errorMessage = ex.GetBaseException().Message;
        throw CreateFaultException("22131", errorMessage);
      }
    }

    /// <summary>
    /// Mirrors SubscribeToEvents: it looks up the calling client's callback channel from the
    /// current operation context and removes it.
    /// </summary>
    public void UnsubscribeFromEvents()
    {
      try
      {
        var channel = OperationContext.Current.GetCallbackChannel<IManagementEvents>();
        RemoveCallbackChannel(channel);
      }
      catch (Exception ex)
      {
        Logger.Error(ex, "Failed to unsubscribe:", "20610");
        string errorMessage = ex.GetBaseException().Message;
        throw CreateFaultException("20610", errorMessage);
      }
    }

    /// <summary>
    /// Simply reply the heartbeat signal.
    /// </summary>
    public Task<bool> CheckHeartbeat(bool communicationLayerOnly)
    {
      try
      {
        // Returns true only for a communication-layer check. For example, CheckHeartbeat(true)
        // yields true and CheckHeartbeat(false) yields false.
        if (communicationLayerOnly)
        {
          return Task.FromResult(true);
        }

        return Task.FromResult(false);
      }
      catch (Exception ex)
      {
        Logger.Error(ex, "Failed. CheckHeartbeat:", "11502");
        string errorMessage = ex.GetBaseException().Message;
        throw CreateFaultException("11502", errorMessage);
      }
    }

    /// <summary>
    /// Reports no update available on every call without consulting any update source.
    /// </summary>
    public Task<ApplicationUpdateStatus> GetUpdateStatus()
    {
      try
      {
        return Task.FromResult(new ApplicationUpdateStatus
        {
          IsAvailable = false
        });
      }
      catch (Exception ex)
      {
        Logger.Error(ex, "Failed. IsApplicationUpdateAvailable:", "20499");
        string errorMessage = ex.GetBaseException().Message;
        throw CreateFaultException("20499", errorMessage);
      }
    }

    public async Task<UserTrafficStatistics[]> GetUserTrafficStatistics()
    {
      try
      {
        return null;
      }
      catch (Exception ex)
      {
        Logger.Error(ex, "Failed. GetUserTrafficStatistics: ");
        string errorMessage = ex.GetBaseException().Message;
        throw CreateFaultException("14977", errorMessage);
      }
    }

    /// <summary>
    /// The local quick location is removed only after the remote call completes. If the remote call
    /// throws, the local list stays as it was and the caller gets fault "22598".
    /// </summary>
    public async Task<bool> UpdateQuickLocations(string quickLocation)
    {
      try
      {
        var connectionOptions = PremiumApiClient.CreateFakePremiumConnectionOptions(Context.Default.PropertyHolder);
        var client = new ApiClient<IPremiumApi>(connectionOptions);
        await client.InvokeAsync(x => x.UpdateQuickLocations(quickLocation));
        Context.Default.PropertyHolder.Get<IQuickLocationsHolder>().RemoveQuickLocation(quickLocation);
        return true;
      }
      catch (Exception ex)
      {
        Logger.Error(ex, "Failed. UpdateQuickLocations: ");
        string errorMessage = ex.GetBaseException().Message;
        throw CreateFaultException("22598", errorMessage);
      }
    }

    public async Task<double> GetServerLoad()
    {
      try
      {
        var connectionOptions = PremiumApiClient.CreateFakePremiumConnectionOptions(Context.Default.PropertyHolder);
        var client = new VpnApiClient(connectionOptions);

        var load = await client.GetLocationLoad(AtomicGuid.Empty);
        // Subtracts the service's load figure from 100; for example, a reported load of 30 is
        // returned as 70.
        return 100 - load.Load;
      }
      catch (Exception ex)
      {
        Logger.Error(ex, "Failed. GetServerLoad:");
        throw CreateFaultException("52625", ex.GetBaseException().Message);
      }
    }

    public async Task<string> GetActiveAdapterSSID()
    {
      try
      {
        // Reads the SSID of the active network adapter locally, with no remote client involved.
        return await NetworkInformationFilter.GetActiveAdapterSsidAsync();
      }
      catch (Exception ex)
      {
        Logger.Error(ex, "Failed. GetActiveAdapterSSID: ");
        string errorMessage = ex.GetBaseException().Message;
        throw CreateFaultException("27053", errorMessage);
      }
    }

    public async Task<FirstRunState> GetFirstRunState()
    {
      try
      {
        // Delegates to the first-run service held by the partial class and exposed through the
        // FirstRunService property.
        return await FirstRunService.GetFirstRunState();
      }
      catch (Exception ex)
      {
        Logger.Error(ex, "Failed. GetFirstRunState: ");
        string errorMessage = ex.GetBaseException().Message;
        throw CreateFaultException("10116", errorMessage);
      }
    }

    public async Task<string[]> GetQuickLocations()
    {
      try
      {
        // Reads from the same quick-locations holder that UpdateQuickLocations removes entries
        // from.
        return await Context.Default.PropertyHolder.Get<IQuickLocationsHolder>().GetQuickLocations();
      }
      catch (Exception ex)
      {
        Logger.Error(ex, "Failed. GetQuickLocations: ");
        string errorMessage = ex.GetBaseException().Message;
        throw CreateFaultException("23237", errorMessage);
      }
    }

    public Task<bool> Update()
    {
      // Always returns false without doing any work.
      return Task.FromResult(false);
    }

    public Task PauseAdvertisements()
    {
      // Completes immediately with no side effects; ResumeAdvertisements below behaves the same
      // way.
      return TaskServices.CompletedTask;
    }

    public Task ResumeAdvertisements()
    {
      return TaskServices.CompletedTask;
    }

    public async Task<TrialwareStatus> GetTrialwareStatus()
    {
      try
      {

        // Stays 0 when the remote lookup fails, because the inner catch swallows every exception;
        // the status is still built and returned.
        double daysLimit = 0;

        try
        {
          var connectionOptions = PremiumApiClient.CreateFakePremiumConnectionOptions(Context.Default.PropertyHolder);
          var client = new ApiClient<IPremiumApi>(connectionOptions);
          var result = await client.InvokeAsync(x => x.GetTrialwareStatus());
          // Only FailoverDays is taken from the remote result, and it becomes the Threshold.
          daysLimit = result.FailoverDays;
        }
        catch (Exception) { }

        // The record is rebuilt locally on each call: the start day is today's UTC date in
        // yyyyMMdd form, both usage counters are "0" and IsLocked is false. Only Threshold depends
        // on the service.
        var statisticsStatus = new TrialwareStatus()
        {
          Record = new KeyedValueMetadata()
          {
            Key = TrialwareStatus.RecordName,
            Metadata = new Dictionary<string, string>()
            {
              {TrialwareStatus.StartDayNameName, DateTime.UtcNow.Date.ToString("yyyyMMdd")},
              {TrialwareStatus.CurrentDayUsageName, "0"},
              {TrialwareStatus.OverallUsageName, "0"},
            }
          },
          Threshold = daysLimit,
          IsLocked = false
        };
        return statisticsStatus;
      }
      catch (Exception ex)
      {
        // Reached only if building the local status throws, since failures of the remote call were
        // already absorbed above.
        Logger.Error(ex, "Failed. GetTrialwareStatus: ");
        string errorMessage = ex.GetBaseException().Message;
        throw CreateFaultException("49309", errorMessage);
      }
    }

    public async Task<bool> UpdateSurveyMonkeyStatus()
    {
      try
      {
        var connectionOptions = PremiumApiClient.CreateFakePremiumConnectionOptions(Context.Default.PropertyHolder);
        var client = new ApiClient<IPremiumApi>(connectionOptions);
        // The value returned by the remote call is ignored; the method returns true as long as the
        // call completes without an exception.
        await client.InvokeAsync(x => x.UpdateSurveyMonkeyStatus());
        return true;
      }
      catch (Exception ex)
      {
        Logger.Error(ex, "Failed. UpdateSurveyMonkeyStatus:");
        throw CreateFaultException("57112", ex.GetBaseException().Message);
      }
    }

    public Task<bool> GetGdprPolicyAccepted()
    {
      try
      {
        // The holder value is cast to bool, and an exception from reading or casting it is
        // reported as fault "47386".
        var accepted = _gdprPolicyAcceptedHolder.Value;
        return Task.FromResult((bool)accepted);
      }
      catch (Exception ex)
      {
        Logger.Error(ex, "Failed. GetGdprPolicyAccepted: ", "47386");
        string errorMessage = ex.GetBaseException().Message;
        throw CreateFaultException("47386", errorMessage);
      }
    }

    public Task AcceptGdprPolicy(bool accept)
    {
      try
      {
        // Stores the argument as given, so false overwrites an earlier true.
        _gdprPolicyAcceptedHolder.Value = accept;
        return TaskServices.CompletedTask;
      }
      catch (Exception ex)
      {
        Logger.Error(ex, "Failed. AcceptGdprPolicy: ", "58016");
        string errorMessage = ex.GetBaseException().Message;
        throw CreateFaultException("58016", errorMessage);
      }
    }

    public Task<Calnoren.Common.Rpc.UpsellRequest> GetUpsellRequest()
    {
      try
      {
        // The manager's result is traced and returned as-is, including whatever TryGetRequest
        // yields when it has no request to give.
        var request = _upsellRequestsManager.TryGetRequest();
        Logger.Trace("{0}: {1}", "12480", request);
        return Task.FromResult(request);
      }
      catch (Exception ex)
      {
        Logger.Error(ex, "Failed. GetUpsellRequest: ", "12480");
        string errorMessage = ex.GetBaseException().Message;
        throw CreateFaultException("12480", errorMessage);
      }
    }

    public Task ConfirmUpsellRequest(Calnoren.Common.Rpc.UpsellRequest request)
    {
      // Traced before the try block, so the request is logged even when confirming it fails.
      Logger.Trace("{0}: {1}", "11693", request);

      try
      {
        _upsellRequestsManager.ConfirmRequest(request);
        return TaskServices.CompletedTask;
      }
      catch (Exception ex)
      {
        Logger.Error(ex, "Failed. ConfirmUpsellRequest: ", "11693");
        string errorMessage = ex.GetBaseException().Message;
        throw CreateFaultException("11693", errorMessage);
      }
    }

    /// <summary>
    /// Unlike the wrapped methods, this call and the two below have no try/catch. Their exceptions
    /// reach the caller as thrown, with no logging and no conversion to a fault exception.
    /// </summary>
    public async Task<SubscriptionConfiguration> QuerySubscriptionConfiguration(bool invalidate)
    {
      var connectionOptions = PremiumApiClient.CreateFakePremiumConnectionOptions(Context.Default.PropertyHolder);
      var client = new ApiClient<IPremiumApi>(connectionOptions);
      var result = await client.InvokeAsync(x => x.QuerySubscriptionConfiguration(invalidate));
      return result;
    }

    public async Task<PurchaseReceipt> SubmitPayment(string plan, PaymentDetails details)
    {
      var connectionOptions = PremiumApiClient.CreateFakePremiumConnectionOptions(Context.Default.PropertyHolder);
      var client = new ApiClient<IPremiumApi>(connectionOptions);
      var result = await client.InvokeAsync(x => x.SubmitPayment(plan, details));
      return result;
    }

    public async Task<PurchaseReceipt> SubmitUpsellDecision(UpsellProduct product, bool accept)
    {
      var connectionOptions = PremiumApiClient.CreateFakePremiumConnectionOptions(Context.Default.PropertyHolder);
      var client = new ApiClient<IPremiumApi>(connectionOptions);
      var result = await client.InvokeAsync(x => x.SubmitUpsellDecision(product, accept));
      return result;
    }

    /// <summary>
    /// Adds one KeyedValueMetadata per recognized key, in the order of the keys array. Keys that
    /// match none of the branches add nothing, and a null keys array throws when the loop starts.
    /// The whole loop runs through SafeInvoke with code "14226".
    /// </summary>
    public KeyedValueMetadata[] QueryServiceState(Guid[] keys)
    {
      return SafeInvoke(() =>
      {
        var propertyHolder = Context.Default.PropertyHolder;

        // These two objects are created once per query, not once per key. If
        // CurrentVirtualLocationStatusKey appears twice, the same parameters object is refilled
        // and appended again, so the list holds it twice.
        var currentVirtualLocationParameterses = new CurrentVirtualLocationParameterses
        {
          Parameterses = new List<EndpointParameterses>()
        };

        var currentLocationParameterses = new EndpointParameterses();

        var keyedValues = new List<KeyedValueMetadata>();

        foreach (var key in keys)
        {
          if (key == QueryStatesServiceKeys.HeartbeatStatusKey)
          {
            Logger.Trace("{0}: {1} (key: '{2}')", Identification.TargetMethodName(), QueryStatesServiceKeysHelper.ToString(key), key);
            // Heartbeat state is read from the property holder and flattened with ToDictionary.
            var heartbeatStatus = propertyHolder.Get<HeartbeatStatus>();
            keyedValues.Add(new KeyedValueMetadata
            {
              Key = key,
              Metadata = heartbeatStatus.ToDictionary()
            });
            Logger.Trace("{0}: {1} (key: '{2}')", Identification.TargetMethodName(), QueryStatesServiceKeysHelper.ToString(key), key);
          }
          else if (key == QueryStatesServiceKeys.ConnectionStatusKey)
          {
            Logger.Trace("{0}: {1} (key: '{2}')", Identification.TargetMethodName(), QueryStatesServiceKeysHelper.ToString(key), key);

            // The null-conditional chain can yield null; the status is then reported as null.
            var connectionStatus = propertyHolder.Get<IStatus>().Endpoints?.ConnectionPath?.State;

            // networkInformation is dereferenced without a null check, so a missing NetworkInformation
            // property fails the whole query.
            var networkInformation = propertyHolder.Get<IStatus>().GetProperty<NetworkInformation>();
            Logger.Info($"connectionPath->UserId: { networkInformation.UserId}");
            Logger.Info($"connectionPath->ExternalIp: {networkInformation.ExternalIp}");

            // The status is the connection-path state cast to its integer value and formatted; for
            // example, a state whose underlying value is 2 is sent as "2".
            keyedValues.Add(new KeyedValueMetadata
            {
              Key = key,
              Metadata = new Dictionary<string, string>()
              {
                { ConnectionStatusKeyNames.StatusName, ((int?)connectionStatus)?.ToString() },
                { ConnectionStatusKeyNames.UserIdName, networkInformation.UserId },
                { ConnectionStatusKeyNames.ExternalIPName, networkInformation.ExternalIp },
                { ConnectionStatusKeyNames.UploadName, "32" },
                { ConnectionStatusKeyNames.DownloadName, "24" },
                { ConnectionStatusKeyNames.PingName, "0.99" },
              }
            });
            Logger.Trace("{0}: {1} (key: '{2}')", Identification.TargetMethodName(), QueryStatesServiceKeysHelper.ToString(key), key);
          }
          else if (key == QueryStatesServiceKeys.CurrentVirtualLocationStatusKey)
          {
            Logger.Trace("{0}: {1} (key: '{2}')", Identification.TargetMethodName(), QueryStatesServiceKeysHelper.ToString(key), key);

            string currentRequestedCountryCode;
            string currentRequestedCountryName;
            string currentRequestedCityCode;
            string currentRequestedCityName;

            // Fills the four out values with the location requested from the VPN engine.
            propertyHolder.Get<IVpnEngine>().GetRequestedLocation(out currentRequestedCountryCode, out currentRequestedCountryName, out currentRequestedCityCode, out currentRequestedCityName);

            // Replaces the parameter map on the shared object each time this branch runs.
            currentLocationParameterses.ParameterMap = new Dictionary<string, string>()
            {
              {CurrentVirtualLocationParameterses.CurrentCityCodeParameterName, currentRequestedCityCode},
              {CurrentVirtualLocationParameterses.CurrentCityNameParameterName,currentRequestedCityName},
              {CurrentVirtualLocationParameterses.CurrentCountryCodeParameterName,currentRequestedCountryCode},
              {CurrentVirtualLocationParameterses.CurrentCountryNameParameterName,currentRequestedCountryName},
            };
            currentVirtualLocationParameterses.Parameterses.Add(currentLocationParameterses);

            // The metadata is flattened from the whole accumulated parameters list through
            // ToDictionary.
            keyedValues.Add(new KeyedValueMetadata
            {
              Key = key,
              Metadata = currentVirtualLocationParameterses.ToDictionary()
            });
            Logger.Trace("{0}: {1} (key: '{2}')", Identification.TargetMethodName(), QueryStatesServiceKeysHelper.ToString(key), key);
          }
          else if (key == QueryStatesServiceKeys.UserStatisticsName)
          {
            Logger.Trace("{0}: {1} (key: '{2}')", Identification.TargetMethodName(), QueryStatesServiceKeysHelper.ToString(key), key);
          }
        }

        return keyedValues.ToArray();
      }, "14226");
    }
  }
}
