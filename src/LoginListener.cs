/*
 * Runs a browser login over a websocket to the node host. It receives a connection id, replies
 * with a NodeRequest carrying that id, the hardware id, the process id and the chosen locale, then
 * opens the site's login page with the same id. It then waits for a second message, parses it into
 * the static loginResult and signals the static loginDone. Callers wait on loginDone and read
 * loginResult, which stays null if the login failed, was cancelled or could not be parsed. A new
 * listener resets both, so it must be created before Connect runs.
 */
using _belraDex.Public;
using Core.Logger;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Launcher
{
    /// <summary>
    /// The JSON body sent back after the first message. JsonProperty maps each property to its
    /// snake_case key.
    /// </summary>
    public sealed class NodeRequest
    {
        [JsonProperty("hw_id")]
        public string HW_id { get; set; }

        [JsonProperty("connection_id")]
        public string Connection_id { get; set; }

        [JsonProperty("pid")]
        public int PID { get; set; }

        [JsonProperty("language")]
        public string Language { get; set; }
    }

    sealed class LoginListener
    {
        /// <summary>
        /// A manual-reset event stays signalled until reset. Cancel sets it, and so does each path
        /// through Connect that is not a cancellation.
        /// </summary>
        public static ManualResetEvent loginDone = new(false); //initial state is false
        public static LoginResponse2 loginResult = null;
        const int port = 80;
        /// <summary>
        /// Rebuilt from RestApi.BaseSiteURL on every read.
        /// </summary>
        static string hostname { get { return "node." + RestApi.BaseSiteURL; } }

        CancellationTokenSource cancellationTokenSource;

        public LoginListener()
        {
            cancellationTokenSource = new CancellationTokenSource();
            // The event and result are static, so a previous login's must not carry over.
            loginDone.Reset();
            loginResult = null;
        }

        public void Cancel()
        {
            // Cancelling makes a pending socket call throw. Setting the event also wakes a waiting
            // caller straight away.
            cancellationTokenSource.Cancel();
            loginDone.Set();
        }

        public async Task Connect()
        {
            string socketRecieved = null;
            dynamic socketResponse = null;
            // This 4096-byte buffer is shared by both receives. ReceiveText joins longer messages
            // from several frames.
            ArraySegment<byte> buffer = new(new byte[1024 * 4]);
            using System.Net.WebSockets.Managed.ClientWebSocket webSocket = new();

            try
            {
                await webSocket.ConnectAsync(new Uri("wss://" + hostname + "/ws"), cancellationTokenSource.Token);
                socketRecieved = await ReceiveText(webSocket, buffer, cancellationTokenSource.Token);
                // The result is used as a JObject below. If the first message is not a JSON
                // object, the cast or lookup throws and control goes to the catch.
                socketResponse = JsonConvert.DeserializeObject(socketRecieved);

                NodeRequest rs = new()
                {
                    Connection_id = (string)((JObject)socketResponse)["connection_id"],
                    HW_id = Profile.Instance.HwId,
                    PID = Process.GetCurrentProcess().Id,
                    Language = Settings.Instance.Locale
                };

                ArraySegment<byte> encode = new(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(rs)));
                await webSocket.SendAsync(encode, WebSocketMessageType.Text, true, cancellationTokenSource.Token);
            }
            catch (Exception ex)
            {
                // When cancelled, return quietly, because Cancel has already set loginDone.
                if (cancellationTokenSource.IsCancellationRequested)
                    return; //we've canceled
                LogService.Instance.Warning("Error connecting wss://" + hostname + "/ws" +
                                            ":\n\n" + ex.Message);
                // The exception message fills the {0} slot of the localized text.
                MessageBox.ShowLocalized("Error.WSSconnect", ex.Message);
                loginDone.Set();
                return;
            }

            if (socketResponse != null)
            {
                // The same connection id goes to the browser as s_id, so the server can link the
                // web login to this socket.
                string login_url = "https://" + RestApi.BaseSiteURL + "/login?s_id=" +
                                    ((JObject)socketResponse)["connection_id"];
                ExternalLink.SafeOpen(login_url);

                //await response from the socket now
                try
                {
                    // This blocks until the server pushes the login result or the token is
                    // cancelled.
                    socketRecieved = await ReceiveText(webSocket, buffer, cancellationTokenSource.Token);
                }
                catch (Exception ex)
                {
                    if (cancellationTokenSource.IsCancellationRequested)
                        return; //we've canceled

                    LogService.Instance.Warning("Error recieving data from websocket: " + ex.Message);
                    // Any receive failure that is not a cancellation is reported to the user as a
                    // timeout.
                    MessageBox.Show("The request timed out from " + RestApi.API.Domain + ".\n\nTry again later.");
                    loginDone.Set();
                    return;
                }

                try
                {
                    // If parsing fails, only a warning is logged. loginResult stays null, and the
                    // Set at the end still wakes the caller.
                    loginResult = JsonConvert.DeserializeObject<LoginResponse2>(socketRecieved);
                    loginDone.Set();
                }
                catch (Exception ex)
                {
                    LogService.Instance.Warning(ex.Message);
                }
            }

            // Reached after a success or a parse failure, so the waiting caller is always released
            // on these paths.
            loginDone.Set();
        }

        /// <summary>
        /// Reads one whole text message, frame by frame, decoding only the bytes received.
        /// </summary>
        static async Task<string> ReceiveText(System.Net.WebSockets.Managed.ClientWebSocket webSocket, ArraySegment<byte> buffer, CancellationToken token)
        {
            using (var text = new System.IO.MemoryStream())
            {
                WebSocketReceiveResult result;
                do
                {
                    result = await webSocket.ReceiveAsync(buffer, token);
                    // Only the result.Count bytes received are kept. Decoding once at the end
                    // keeps a multi-byte UTF-8 character intact when it is split across frames.
                    text.Write(buffer.Array, 0, result.Count);
                }
                while (!result.EndOfMessage);
                return Encoding.UTF8.GetString(text.ToArray());
            }
        }
    }
}
