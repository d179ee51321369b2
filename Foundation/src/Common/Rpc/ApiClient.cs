/*
 * Sends backend calls as HTTP POSTs of JSON and turns the JSON answers into typed results. Every
 * call ends in SendAsync, which posts the arguments as one JSON object with the device-hash header
 * and deserializes the body into T; a non-success status throws instead. The generic subclass
 * names the API after TApi with every leading 'I' trimmed (IPremiumApi gives "PremiumApi") and
 * turns a lambda such as x => x.GetQuickLocations() into a method name and named arguments. Each
 * instance owns one HttpClient, which Dispose releases.
 */
using System;
using System.Linq.Expressions;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Annotations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Foundation.Common.Rpc
{
    /// <summary>
    /// Calls one backend API over HTTP: a call is POSTed as JSON to "&lt;address&gt;&lt;api&gt;/&lt;method&gt;"
    /// with its arguments as named properties, and the JSON answer is the result.
    /// </summary>
    public class ApiClient : IDisposable
    {
        private readonly HttpClient _http = new HttpClient();
        private readonly string _api;

        public ApiClient(ConnectionOptions options, string api)
        {
            Options = Check.NotNull(options, nameof(options));
            _api = Check.NotEmpty(api, nameof(api));
        }

        protected ConnectionOptions Options { get; }

        /// <summary>
        /// Calls the method named as the caller, with the properties of <paramref name="args"/> as its arguments.
        /// </summary>
        protected Task<T> CallAsync<T>(object args, CancellationToken cancellationToken = default, [CallerMemberName] string method = null)
        {
            // A null args is sent as {}; the method name defaults to the calling member's name, so
            // a wrapper method called GetQuickLocations posts to ".../GetQuickLocations".
            return SendAsync<T>(method, args == null ? new JObject() : JObject.FromObject(args), cancellationToken);
        }

        internal async Task<T> SendAsync<T>(string method, JObject args, CancellationToken cancellationToken)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Post, new Uri(Options.Address, _api + "/" + method)))
            {
                request.Headers.Add(ConnectionOptions.DeviceHashHeader, Options.DeviceHash);
                request.Content = new StringContent(args.ToString(Formatting.None), Encoding.UTF8, "application/json");
                using (var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false))
                {
                    // The body is read before the status check so the exception message can carry
                    // the server's text.
                    var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new HttpRequestException($"{_api}/{method} failed ({(int)response.StatusCode}): {text}");
                    }

                    return JsonConvert.DeserializeObject<T>(text);
                }
            }
        }

        public virtual void Dispose()
        {
            _http.Dispose();
        }
    }

    /// <summary>
    /// A client of the backend API <typeparamref name="TApi"/>: <c>InvokeAsync(x =&gt; x.Method(args))</c> sends
    /// the method's name and its arguments' values, and decodes the answer.
    /// </summary>
    public class ApiClient<TApi> : ApiClient
    {
        public ApiClient(ConnectionOptions options)
            : base(options, typeof(TApi).Name.TrimStart('I'))
        {
        }

        public Task<TResult> InvokeAsync<TResult>(Expression<Func<TApi, Task<TResult>>> call)
        {
            return Send<TResult>(Check.NotNull(call, nameof(call)).Body);
        }

        public Task InvokeAsync(Expression<Func<TApi, Task>> call)
        {
            // The answer is deserialized as object and dropped, because the returned Task exposes
            // no result.
            return Send<object>(Check.NotNull(call, nameof(call)).Body);
        }

        private Task<T> Send<T>(Expression body)
        {
            // Only a direct method call is accepted; a property access or a nested lambda body
            // throws here.
            var invocation = body as MethodCallExpression
                ?? throw new ArgumentException("The call must be a method of " + typeof(TApi).Name + ".", nameof(body));
            var args = new JObject();
            var parameters = invocation.Method.GetParameters();
            for (var i = 0; i < parameters.Length; i++)
            {
                // Each argument expression is compiled and run at send time, so captured variables
                // give their current values.
                var value = Expression.Lambda<Func<object>>(Expression.Convert(invocation.Arguments[i], typeof(object))).Compile()();
                args[parameters[i].Name] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
            }

            // Expression-based calls cannot be cancelled.
            return SendAsync<T>(invocation.Method.Name, args, CancellationToken.None);
        }
    }
}
