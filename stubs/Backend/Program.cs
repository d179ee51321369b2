// Stand-in for the product's backend servers (premium/subscription API, sign-in, billing, help centre, reviews,
// VPN location load, service discovery, tracking intake, notification channel): a loopback HttpListener that
// answers the protocol of Foundation.Common.Rpc.ApiClient.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Backend
{
    /// <summary>
    /// Serves "POST &lt;prefix&gt;&lt;api&gt;/&lt;method&gt;" with the call's arguments as a JSON object and the
    /// calling device in the X-Device-Hash header; answers the result as JSON, or an error status with its reason.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: Backend.exe <prefix, e.g. http://localhost:8732/> [data file]");
                return 2;
            }

            var dataFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "backend-data.json");
            var backend = new BackendState(JObject.Parse(File.ReadAllText(dataFile)));
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(args[0]);
                listener.Start();
                Console.WriteLine("Backend stand-in listening at " + args[0]);
                while (listener.IsListening)
                {
                    var context = listener.GetContext();
                    Task.Run(() => Answer(backend, context));
                }
            }

            return 0;
        }

        private static void Answer(BackendState backend, HttpListenerContext context)
        {
            var status = 200;
            string text;
            var path = context.Request.Url.AbsolutePath.Trim('/');
            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }

                var args = string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);
                text = JsonConvert.SerializeObject(backend.Call(path, context.Request.Headers["X-Device-Hash"] ?? string.Empty, args));
            }
            catch (BackendError e)
            {
                status = e.Status;
                text = e.Message;
            }
            catch (Exception e)
            {
                status = 500;
                text = e.Message;
            }

            Console.WriteLine("{0} {1} -> {2}", context.Request.HttpMethod, path, status);
            var bytes = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = status == 200 ? "application/json" : "text/plain";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }

    /// <summary>
    /// A call the backend refuses, with the HTTP status it answers.
    /// </summary>
    internal sealed class BackendError : Exception
    {
        public BackendError(int status, string message)
            : base(message)
        {
            Status = status;
        }

        public int Status { get; }
    }
}
