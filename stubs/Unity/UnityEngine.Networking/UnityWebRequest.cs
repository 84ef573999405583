// Stand-in for the engine's UnityWebRequest: the request goes out through System.Net.Http and completes on the first frame after its answer arrives.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
	public class UnityWebRequest : IDisposable
	{
		public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

		static readonly HttpClient Http = new HttpClient();
		static readonly List<(Task work, UnityWebRequestAsyncOperation op)> Pending = new List<(Task, UnityWebRequestAsyncOperation)>();
		static bool _polling;

		readonly Dictionary<string, string> _headers = new Dictionary<string, string>();

		public UnityWebRequest(string url, string method)
		{
			this.url = url;
			this.method = method;
		}

		public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

		public string url { get; set; }
		public string method { get; set; }
		public DownloadHandler downloadHandler { get; set; }
		public UploadHandler uploadHandler { get; set; }
		public Result result { get; private set; }
		public long responseCode { get; private set; }
		public string error { get; private set; }

		public void SetRequestHeader(string name, string value) => _headers[name] = value;

		/// <summary>
		/// A request can be sent again here, which starts a second exchange, whereas Unity throws
		/// when a request that was already sent is sent once more.
		/// </summary>
		public UnityWebRequestAsyncOperation SendWebRequest()
		{
			if (!_polling)
			{
				_polling = true;
				PlayerHost.EarlyFrame += Poll;
			}
			var op = new UnityWebRequestAsyncOperation(this);
			Pending.Add((Run(), op));
			return op;
		}

		async Task Run()
		{
			try
			{
				using var message = new HttpRequestMessage(new HttpMethod(method), url);
				if (uploadHandler != null)
				{
					message.Content = new ByteArrayContent(uploadHandler.data ?? new byte[0]);
					if (uploadHandler.contentType != null) message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(uploadHandler.contentType);
				}
				foreach (KeyValuePair<string, string> h in _headers)
				{
					if (message.Headers.TryAddWithoutValidation(h.Key, h.Value) || message.Content == null) continue;
					message.Content.Headers.Remove(h.Key);
					message.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
				}
				using HttpResponseMessage response = await Http.SendAsync(message).ConfigureAwait(false);
				responseCode = (long)response.StatusCode;
				byte[] body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
				if (downloadHandler != null) downloadHandler.data = body;
				if (response.IsSuccessStatusCode) result = Result.Success;
				else
				{
					result = Result.ProtocolError;
					error = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase;
				}
			}
			catch (Exception e)
			{
				result = Result.ConnectionError;
				error = e.Message;
			}
		}

		/// <summary>Completes, on the main thread, each request whose answer has arrived.</summary>
		static void Poll()
		{
			for (int i = 0; i < Pending.Count; i++)
			{
				if (!Pending[i].work.IsCompleted) continue;
				UnityWebRequestAsyncOperation op = Pending[i].op;
				Pending.RemoveAt(i--);
				op.Finish();
			}
		}

		/// <summary>
		/// Does nothing in this stub, whereas Unity's Dispose frees the request's native resources.
		/// </summary>
		public void Dispose() { }
	}

	public class UnityWebRequestAsyncOperation : AsyncOperation
	{
		internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }
		public UnityWebRequest webRequest { get; }
	}

	public class DownloadHandler
	{
		public byte[] data { get; internal set; }
		public string text => data == null ? "" : System.Text.Encoding.UTF8.GetString(data);
	}

	public class DownloadHandlerBuffer : DownloadHandler { }

	public class UploadHandler
	{
		public byte[] data { get; protected set; }
		public string contentType { get; set; }
	}

	public class UploadHandlerRaw : UploadHandler
	{
		public UploadHandlerRaw(byte[] data) { this.data = data; }
	}
}
