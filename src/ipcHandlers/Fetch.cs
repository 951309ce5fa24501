/*
 * COM-visible HTTP helper that lets the web view's script make authenticated GET requests through
 * the host. Callers set the two tokens with SetTokens and then call Get, which blocks on an async
 * loop, run on the thread pool, that makes up to three attempts. Get packs the outcome into a
 * FetchResponse rather than throwing. All instances share one static HttpClient, so its default
 * headers apply to every request.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace ipcHandlers
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class Fetch
    {
        /// <summary>
        /// Shared for the whole process so connections are reused; per-request headers go on each
        /// HttpRequestMessage instead.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();
        private const int MaxRetries = 3;
        private const int InitialRetryDelayMs = 1000;

        public string UserToken { get; set; } = "";
        public string DevToken { get; set; } = "";

        /// <summary>
        /// Result object for script: Data holds the body only when Success is true, Error holds the
        /// message otherwise, and Attempts counts the sends made.
        /// </summary>
        public class FetchResponse
        {
            public string? Data { get; set; }
            public string? Error { get; set; }
            public int Attempts { get; set; }
            public bool Success { get; set; }
        }

        static Fetch()
        {
            // Adding to the default headers of the shared client, once, makes every request from
            // every Fetch instance carry this fixed User-Agent and the JSON Accept header.
            client.DefaultRequestHeaders.UserAgent.ParseAdd("AppleMusicDesktop/1.0.0 (com.apple.AppleMusicDesktop; build:1; iOS 13.4.0) Alamofire/4.9.1");
            client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        }

        public void SetTokens(string userToken, string devToken)
        {
            UserToken = userToken;
            DevToken = devToken;
        }

        public FetchResponse Get(string url)
        {
            try
            {
                // Blocks the caller until the whole retry loop finishes, which can include three
                // seconds of backoff delay. The loop runs on the thread pool, since its awaits
                // would otherwise wait for the caller's (UI) thread that is blocked here.
                // Exceptions other than HttpRequestException, such as a timeout's cancellation,
                // land in the catch below, which always reports one attempt.
                return Task.Run(() => GetAsyncWithRetry(url)).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                return new FetchResponse
                {
                    Data = null,
                    Error = $"Unhandled exception: {ex.Message}",
                    Attempts = 1,
                    Success = false
                };
            }
        }

        private async Task<FetchResponse> GetAsyncWithRetry(string url)
        {
            int attempts = 0;
            FetchResponse response = new FetchResponse();

            // Each pass builds a fresh request message, since a sent HttpRequestMessage cannot be
            // sent again.
            while (attempts < MaxRetries)
            {
                attempts++;
                response.Attempts = attempts;

                try
                {
                    using var request = new HttpRequestMessage(HttpMethod.Get, url);
                    // The tokens are read on every attempt, so they must be set before Get is
                    // called; if they are unset, empty strings are sent.
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", DevToken);
                    request.Headers.Add("Media-User-Token", UserToken);

                    using var httpResponse = await client.SendAsync(request);

                    // Retry on 5xx errors
                    if ((int)httpResponse.StatusCode >= 500)
                    {
                        string error = $"Attempt {attempts}/{MaxRetries}: Server error {(int)httpResponse.StatusCode} - {httpResponse.ReasonPhrase}";
                        // The third failure ends the loop. Before that, the delay is 1000 *
                        // 2^(attempts-1): 1000 ms after attempt 1 and 2000 ms after attempt 2.
                        if (attempts == MaxRetries)
                        {
                            return new FetchResponse
                            {
                                Data = null,
                                Error = $"Max retries reached. Last error: {error}",
                                Attempts = attempts,
                                Success = false
                            };
                        }

                        // Exponential backoff: 1s, 2s
                        await Task.Delay(InitialRetryDelayMs * (int)Math.Pow(2, attempts - 1));
                        continue; // try again
                    }

                    // Non-5xx failure codes such as 404 throw HttpRequestException here and are
                    // caught below, so they are retried with the same backoff as server errors.
                    httpResponse.EnsureSuccessStatusCode();
                    string data = await httpResponse.Content.ReadAsStringAsync();

                    return new FetchResponse
                    {
                        Data = data,
                        Error = null,
                        Attempts = attempts,
                        Success = true
                    };
                }
                catch (HttpRequestException ex)
                {
                    string error = $"Attempt {attempts}/{MaxRetries}: {ex.Message}";
                    if (attempts == MaxRetries)
                    {
                        return new FetchResponse
                        {
                            Data = null,
                            Error = $"Max retries reached. Last error: {error}",
                            Attempts = attempts,
                            Success = false
                        };
                    }

                    // Backoff before next retry
                    await Task.Delay(InitialRetryDelayMs * (int)Math.Pow(2, attempts - 1));
                }
            }

            return new FetchResponse
            {
                Data = null,
                Error = $"Maximum retry attempts reached with no success",
                Attempts = attempts,
                Success = false
            };
        }
    }
}
