/*
 * Tests the bridge classes the page calls: Fetch against a local HTTP listener that answers with
 * scripted status codes, PlaybackState's setters and the events they raise, PowerMgr's JSON
 * replies about efficiency mode, and RelayCommand's action and predicate. Get runs on a thread
 * whose synchronization context drops all posted work, so a test passes only if Get finishes
 * without needing its caller's context.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AlveVik;
using AlveVik.State;
using ipcHandlers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AlveVik.Tests
{
    public class FetchTests
    {
        /// <summary>
        /// The web view calls host objects on the UI thread, which is busy inside Get and so runs
        /// nothing posted to it meanwhile.
        /// </summary>
        private class BusyUiContext : SynchronizationContext
        {
            /// <summary>
            /// Because every posted callback is dropped, an await in Get that resumed on the
            /// captured context would never continue, and the thread would fail the 30-second join.
            /// </summary>
            public override void Post(SendOrPostCallback callback, object state) { }
        }

        /// <summary>
        /// Answers each request on 127.0.0.1 with the next status in turn, and records the two
        /// tokens each request carried. Get is called as from the UI thread.
        /// </summary>
        private static (Fetch.FetchResponse Response, List<string[]> Tokens) GetAgainst(params int[] statuses)
        {
            // Binding to port 0 lets the OS pick a free port. The probe is then stopped so that
            // HttpListener can take that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            var tokens = new List<string[]>();
            // The server answers exactly one request per listed status, each with the body
            // {"status":N}, so the returned Data shows which response Get kept.
            _ = Task.Run(async () =>
            {
                foreach (int status in statuses)
                {
                    var context = await listener.GetContextAsync();
                    // A header missing from the request is recorded as null.
                    tokens.Add(new[] { context.Request.Headers["Authorization"], context.Request.Headers["Media-User-Token"] });
                    context.Response.StatusCode = status;
                    context.Response.OutputStream.Write(Encoding.UTF8.GetBytes("{\"status\":" + status + "}"));
                    context.Response.Close();
                }
            });

            try
            {
                var fetch = new Fetch();
                fetch.SetTokens("user-token", "dev-token");
                Fetch.FetchResponse response = null;
                // Get is synchronous and is called on its own thread so it can be given the busy
                // context. IsBackground keeps a hung Get from holding the test process open.
                var uiThread = new Thread(() =>
                {
                    SynchronizationContext.SetSynchronizationContext(new BusyUiContext());
                    response = fetch.Get($"http://127.0.0.1:{port}/v1/me/library");
                }) { IsBackground = true };
                uiThread.Start();
                Assert.True(uiThread.Join(TimeSpan.FromSeconds(30)), "Get never returned");
                return (response, tokens);
            }
            finally
            {
                // The listener is stopped even when the join assertion fails.
                listener.Stop();
            }
        }

        [Fact]
        public void ASuccessSendsBothTokensAndReturnsTheBody()
        {
            // SetTokens takes the user token first and the developer token second. The developer
            // token travels as a Bearer Authorization header and the user token as
            // Media-User-Token.
            var (response, tokens) = GetAgainst(200);

            Assert.True(response.Success);
            Assert.Equal(1, response.Attempts);
            Assert.Equal("{\"status\":200}", response.Data);
            Assert.Equal(new[] { "Bearer dev-token", "user-token" }, tokens[0]);
        }

        [Fact]
        public void AServerErrorIsRetriedUntilItSucceeds()
        {
            // Here the first attempt gets 503 and the second gets 200, so Attempts is 2 and Data
            // is the second body.
            var (response, _) = GetAgainst(503, 200);

            Assert.True(response.Success);
            Assert.Equal(2, response.Attempts);
            Assert.Equal("{\"status\":200}", response.Data);
        }

        [Fact]
        public void AFailureEveryTimeEndsAfterThreeAttempts()
        {
            // A 404 is retried too. After the third failure Get gives up with null Data, and three
            // recorded token pairs show that exactly three requests reached the server.
            var (response, tokens) = GetAgainst(404, 404, 404);

            Assert.False(response.Success);
            Assert.Equal(3, response.Attempts);
            Assert.Equal(3, tokens.Count);
            Assert.Null(response.Data);
            Assert.StartsWith("Max retries reached", response.Error);
        }
    }

    public class PlaybackStateTests
    {
        [Fact]
        public void NowPlayingIsKeptAndReadBack()
        {
            var state = new PlaybackState();
            EventArgs raised = null;
            state.NowPlayingItemChanged += (sender, e) => raised = e;
            // The two values are compared as parsed JSON, so spacing and key order in
            // GetNowPlaying's output do not matter.
            string item = "{\"Title\":\"Song\",\"Artist\":\"Band\",\"Album\":\"Record\",\"Artwork\":\"https://example.org/a.jpg\"}";

            state.SetNowPlaying(item);

            Assert.True(JToken.DeepEquals(JToken.Parse(item), JToken.Parse(state.GetNowPlaying())));
            Assert.IsType<NowPlayingItemChangedEventArgs>(raised);
        }

        [Fact]
        public void ItemStatusIsParsedToNumbersAndRaised()
        {
            var state = new PlaybackState();
            LibraryStatusChangedArgs raised = null;
            state.nowPlayingStatusDidChange += (sender, e) => raised = (LibraryStatusChangedArgs)e;

            // The statuses arrive as strings. The properties hold them parsed as numbers, while
            // the event args keep the original strings.
            state.SetItemStatus("1", "0");

            Assert.Equal(1, state.LibraryStatus);
            Assert.Equal(0, state.FavoriteStatus);
            Assert.Equal("1", raised.inLibrary);
            Assert.Equal("0", raised.inFavorites);
        }

        [Fact]
        public void APlaybackStateChangeRaisesTheState()
        {
            var state = new PlaybackState();
            string raised = null;
            state.PlaybackStateChanged += (sender, e) => raised = ((PlaybackStateEventArgs)e).State;

            state.SetPlaybackState("paused");

            Assert.Equal("paused", state.State);
            Assert.Equal("paused", raised);
        }
    }

    public class PowerMgrTests
    {
        [Fact]
        public void EfficiencyModeIsOffAtFirstAndDisablingItThenIsAlreadyDone()
        {
            var power = new PowerMgr();

            // PowerMgr replies are JSON strings with "ok" and "message" keys. A new instance
            // reports ok false, meaning efficiency mode is off.
            Assert.False((bool)JObject.Parse(power.GetEfficiencyMode())["ok"]);
            var result = JObject.Parse(power.DisableEfficiencyMode());
            Assert.True((bool)result["ok"]);
            Assert.Equal("Efficiency mode already disabled", (string)result["message"]);
        }
    }

    public class RelayCommandTests
    {
        [Fact]
        public void RunsItsActionAndHonoursItsPredicate()
        {
            object seen = null;
            // Execute passes its parameter to the action. This predicate accepts only positive
            // integers, so 1 passes and 0 fails.
            var command = new RelayCommand(parameter => seen = parameter, parameter => (int)parameter > 0);

            command.Execute(5);

            Assert.Equal(5, seen);
            Assert.True(command.CanExecute(1));
            Assert.False(command.CanExecute(0));
            // Without a predicate, CanExecute is true for any parameter, null included.
            Assert.True(new RelayCommand(parameter => { }).CanExecute(null));
        }

        [Fact]
        public void RefusesANullAction()
        {
            Assert.Throws<ArgumentNullException>(() => new RelayCommand(null));
        }
    }
}
