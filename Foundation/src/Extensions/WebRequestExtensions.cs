using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Foundation.Extensions
{
	public static class WebRequestExtensions
	{
		/// <summary>
		/// Writes the response to the file. Over http a partial file is resumed from its length;
		/// other requests (file://) write the file anew.
		/// </summary>
		public static async Task ResumeDownloadFile(this WebRequest request, string filePath, CancellationToken cancellationToken)
		{
			var file = new FileInfo(filePath);
			if (file.Exists && file.Length > 0 && request is HttpWebRequest httpRequest)
			{
				httpRequest.AddRange(file.Length);
			}

			using (cancellationToken.Register(request.Abort))
			{
				WebResponse response;
				try
				{
					response = await request.GetResponseAsync().ConfigureAwait(false);
				}
				catch (WebException) when (cancellationToken.IsCancellationRequested)
				{
					throw new OperationCanceledException(cancellationToken);
				}
				catch (WebException e) when ((e.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
				{
					// The range starts at the end of what is there: the file is complete.
					e.Response.Dispose();
					return;
				}

				using (response)
				using (var source = response.GetResponseStream())
				{
					bool resumed = (response as HttpWebResponse)?.StatusCode == HttpStatusCode.PartialContent;
					using (var target = new FileStream(filePath, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write))
					{
						await source.CopyToAsync(target, 81920, cancellationToken).ConfigureAwait(false);
					}
				}
			}
		}
	}
}
