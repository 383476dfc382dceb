// Stand-in for UnityEngine.Networking: UnityWebRequest sends its form through HttpClient.
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private readonly string url;
        private readonly WWWForm form;

        public int timeout;
        public Result result { get; private set; }
        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; } = new DownloadHandler();

        private UnityWebRequest(string url, WWWForm form)
        {
            this.url = url;
            this.form = form;
        }

        public static UnityWebRequest Post(string uri, WWWForm form) => new UnityWebRequest(uri, form);

        /// <summary>
        /// The operation here is a CustomYieldInstruction with no progress or completed event,
        /// unlike Unity's, which derives from AsyncOperation.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest() => new UnityWebRequestAsyncOperation(Send());

        private async Task Send()
        {
            using var cancel = new CancellationTokenSource();
            if (timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            try
            {
                using HttpResponseMessage response = await client.PostAsync(url, new FormUrlEncodedContent(form.fields), cancel.Token);
                downloadHandler.text = await response.Content.ReadAsStringAsync(cancel.Token);
                result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                if (!response.IsSuccessStatusCode) error = $"HTTP/1.1 {(int)response.StatusCode} {response.ReasonPhrase}";
            }
            catch (Exception failure)
            {
                result = Result.ConnectionError;
                error = failure is OperationCanceledException ? "Request timeout" : failure.Message;
            }
        }

        /// <summary>
        /// Dispose does nothing here, unlike Unity, where it releases the request and its handlers.
        /// </summary>
        public void Dispose() { }
    }

    public class DownloadHandler
    {
        public string text { get; internal set; }
    }

    public class UnityWebRequestAsyncOperation : CustomYieldInstruction
    {
        private readonly Task request;
        internal UnityWebRequestAsyncOperation(Task request) => this.request = request;
        public override bool keepWaiting => !request.IsCompleted;
    }
}
