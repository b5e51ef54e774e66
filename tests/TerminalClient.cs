using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using iChen.OpenProtocol;

namespace welveTo.Tests
{
    /// <summary>A monitoring terminal: a WebSocket client on 127.0.0.1 speaking the JSON messages.</summary>
    public sealed class TerminalClient : IDisposable
    {
        readonly ClientWebSocket ws = new ClientWebSocket();
        /// <summary>
        /// Starts at 0, so NextSequence yields 1, 2, 3 and so on through an atomic increment.
        /// </summary>
        long sequence;

        public TerminalClient(int port = 0)
        {
            // A port of 0 selects the configured terminal port; the constructor blocks until the
            // connection is open.
            ws.ConnectAsync(new Uri($"ws://127.0.0.1:{(port == 0 ? ServerFixture.Config.Terminal_Ws_Port : port)}/"), CancellationToken.None).Wait();
        }

        public long NextSequence => Interlocked.Increment(ref sequence);

        public void Send(Message msg) => SendText(msg.ToJSON());

        public void SendText(string json) =>
            ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(json)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();

        /// <summary>A terminal logged in with a password and filters.</summary>
        public static TerminalClient Joined(string password = "8888", Filters filter = Filters.AllJobs)
        {
            var t = new TerminalClient();
            t.Join(password, filter);
            return t;
        }

        /// <summary>Logs in with a password and waits for the JoinResponse.</summary>
        public JoinResponseMessage Join(string password, Filters filter = Filters.AllJobs) 
        {
            Send(new JoinMessage(null, password, filter, NextSequence));
            return Expect<JoinResponseMessage>();
        }

        /// <summary>Waits for the next message of this type, skipping others (Alive etc.).</summary>
        public T Expect<T>(Func<T, bool> match = null, int timeoutMs = 5000) where T : Message
        {
            // One deadline covers the whole wait, so time spent on skipped messages counts against
            // the same timeout.
            var until = DateTime.Now.AddMilliseconds(timeoutMs);
            while (true)
            {
                var left = until - DateTime.Now;
                if (left <= TimeSpan.Zero) throw new TimeoutException($"No {typeof(T).Name} from the server.");
                var text = Receive(left);
                if (text == null) throw new TimeoutException($"No {typeof(T).Name} from the server.");
                // Messages of other types, or failing the predicate, are consumed and lost rather
                // than kept for a later Expect.
                if (Message.ParseJSON(text) is T m && (match == null || match(m))) return m;
            }
        }

        /// <summary>True when no message of this type arrives within the time.</summary>
        public bool Silent<T>(Func<T, bool> match = null, int timeoutMs = 1500) where T : Message
        {
            // A matching message that does arrive is consumed, and false is returned.
            try { Expect(match, timeoutMs); return false; } catch (TimeoutException) { return true; }
        }

        /// <summary>
        /// ClientWebSocket allows only one outstanding receive, so an unfinished read is kept here
        /// and waited on again instead of starting another.
        /// </summary>
        Task<WebSocketReceiveResult> pending;
        readonly byte[] buffer = new byte[1 << 20];

        string Receive(TimeSpan timeout)
        {
            var sb = new StringBuilder();
            while (true)
            {
                pending = pending ?? ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                // The timeout applies to each fragment; on expiry the read stays in pending for
                // the next call.
                if (!pending.Wait(timeout)) return null;
                var r = pending.Result;
                pending = null;
                // A Close frame yields null, which Expect reports as a timeout.
                if (r.MessageType == WebSocketMessageType.Close) return null;
                sb.Append(Encoding.UTF8.GetString(buffer, 0, r.Count));
                if (r.EndOfMessage) return sb.ToString();
            }
        }

        public WebSocketState State => ws.State;

        public void Dispose()
        {
            // Waits at most 2 seconds for the close handshake and ignores any failure, so the
            // socket is disposed either way.
            try { ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(2000); } catch { }
            ws.Dispose();
        }
    }
}
