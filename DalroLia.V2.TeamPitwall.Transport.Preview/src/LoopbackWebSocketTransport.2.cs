/*
 * Runs a text-only WebSocket client that may only reach a fixed loopback path and buffers messages
 * in two bounded queues guarded by one lock. BeginOpen starts a background attempt that connects,
 * then runs a receive loop and a send loop until either ends. TrySend enqueues and wakes the send
 * loop through a semaphore, while TryReceive drains what the receive loop queued. BeginOpen,
 * Cancel and Close each bump a generation counter, so callbacks from an older attempt see they are
 * stale and leave shared state alone. Callers start with BeginOpen and poll State until Connected
 * before sending.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DalroLia.V2.TeamPitwall.Transport.Preview
{
    public sealed class LoopbackWebSocketTransport : ITeamPitwallTransport
    {
        /// <summary>
        /// This message cap and the byte cap below apply separately to the outbound and inbound
        /// queues.
        /// </summary>
        public const int MaximumQueuedMessages = 16;
        public const int MaximumBufferedBytes = 524288;
        /// <summary>
        /// No byte-order mark, and throwing on invalid input, so lone surrogates fail when encoding
        /// and malformed bytes fail when decoding.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
        private readonly Uri _endpoint;
        private readonly object _sync = new object();
        private readonly System.Collections.Generic.Queue<BufferedMessage> _outbound = new System.Collections.Generic.Queue<BufferedMessage>();
        private readonly System.Collections.Generic.Queue<BufferedMessage> _inbound = new System.Collections.Generic.Queue<BufferedMessage>();
        private TeamPitwallTransportState _state;
        private int _outboundBytes;
        private int _inboundBytes;
        /// <summary>
        /// Bumped by BeginOpen, Cancel and Close; each background attempt holds the value from its
        /// start and compares it before touching state.
        /// </summary>
        private int _generation;
        /// <summary>
        /// These three fields belong to the current attempt and are null when none runs;
        /// RunAttemptAsync disposes them, not the methods that abandon them.
        /// </summary>
        private ClientWebSocket _socket;
        private CancellationTokenSource _cancellation;
        private SemaphoreSlim _sendSignal;

        /// <summary>
        /// Caches the UTF-8 byte count so dequeuing subtracts exactly what enqueuing added.
        /// </summary>
        private sealed class BufferedMessage
        {
            internal string Text { get; set; }
            internal int Bytes { get; set; }
        }

        public LoopbackWebSocketTransport(string endpoint)
        {
            Uri parsed;
            if (!Uri.TryCreate(endpoint, UriKind.Absolute, out parsed) ||
                !String.Equals(parsed.Scheme, "ws", StringComparison.OrdinalIgnoreCase) ||
                !String.Equals(parsed.Host, "127.0.0.1", StringComparison.Ordinal) ||
                parsed.Port < 1024 || parsed.Port > 65535 ||
                !String.Equals(parsed.AbsolutePath, "/team", StringComparison.Ordinal) ||
                !String.IsNullOrEmpty(parsed.Query) || !String.IsNullOrEmpty(parsed.Fragment) ||
                !String.IsNullOrEmpty(parsed.UserInfo))
            {
                throw new ArgumentException("Alleen ws://127.0.0.1:<poort>/team is toegestaan.", "endpoint");
            }
            _endpoint = parsed;
        }

        public TeamPitwallTransportState State
        {
            get { lock (_sync) { return _state; } }
        }

        public bool BeginOpen(out string error)
        {
            lock (_sync)
            {
                // Idle, Canceled and Faulted may all reopen; only an attempt in progress or a live
                // connection refuses.
                if (_state == TeamPitwallTransportState.Connecting || _state == TeamPitwallTransportState.Connected)
                {
                    error = "Loopbacktransport is al actief.";
                    return false;
                }
                // Aborts anything left from an earlier attempt, such as a faulted one whose
                // cleanup has not run yet, and drops old queued messages.
                CancelAttemptLocked();
                ClearQueuesLocked();
                _generation++;
                int generation = _generation;
                ClientWebSocket socket = new ClientWebSocket();
                socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(10);
                CancellationTokenSource cancellation = new CancellationTokenSource();
                SemaphoreSlim sendSignal = new SemaphoreSlim(0);
                _socket = socket;
                _cancellation = cancellation;
                _sendSignal = sendSignal;
                _state = TeamPitwallTransportState.Connecting;
                // Not awaited, because the method is async void; progress shows only through
                // State.
                RunAttemptAsync(generation, socket, cancellation, sendSignal);
                error = String.Empty;
                return true;
            }
        }

        public bool TrySend(string message, out string error)
        {
            SemaphoreSlim signal;
            lock (_sync)
            {
                if (_state != TeamPitwallTransportState.Connected)
                {
                    error = "Loopbacktransport is niet geopend."; return false;
                }
                int bytes;
                // 131072 bytes (128 KiB) per message, the same limit the receive loop enforces.
                if (!TryByteCount(message, out bytes) || bytes <= 0 || bytes > 131072)
                {
                    error = "Transportbericht ontbreekt of is te groot."; return false;
                }
                // Written as a subtraction to avoid int overflow; with 400000 bytes queued, a
                // 131072-byte message fails because 400000 > 524288 - 131072 = 393216.
                if (_outbound.Count >= MaximumQueuedMessages || _outboundBytes > MaximumBufferedBytes - bytes)
                {
                    error = "Uitvoerwachtrij heeft de vaste limiet bereikt."; return false;
                }
                _outbound.Enqueue(new BufferedMessage { Text = message, Bytes = bytes });
                _outboundBytes += bytes;
                // Captured under the lock but released outside it; a finished attempt may have
                // disposed the semaphore in between, which the catch below reports.
                signal = _sendSignal;
            }
            if (signal != null)
            {
                // Each release adds one count, so the send loop wakes once per queued message.
                try { signal.Release(); }
                catch (ObjectDisposedException)
                {
                    error = "Loopbacktransport is inmiddels gesloten.";
                    return false;
                }
            }
            error = String.Empty;
            return true;
        }

        public bool TryReceive(out string message, out string error)
        {
            lock (_sync)
            {
                // An empty queue returns false with an empty error, so the caller can tell
                // "nothing yet" apart from a failure.
                if (_inbound.Count == 0) { message = null; error = String.Empty; return false; }
                BufferedMessage item = _inbound.Dequeue();
                _inboundBytes -= item.Bytes;
                message = item.Text;
                error = String.Empty;
                return true;
            }
        }

        public void Cancel()
        {
            lock (_sync)
            {
                _generation++;
                // Cancel and Close differ only in the final state they leave behind.
                CancelAttemptLocked(); ClearQueuesLocked(); _state = TeamPitwallTransportState.Canceled;
            }
        }

        public void Close()
        {
            lock (_sync)
            {
                _generation++;
                CancelAttemptLocked(); ClearQueuesLocked(); _state = TeamPitwallTransportState.Idle;
            }
        }

        /// <summary>
        /// Order: connect, claim Connected, run both loops, cancel the survivor once one ends, wait
        /// for both, then mark Faulted if this attempt is still current.
        /// </summary>
        private async void RunAttemptAsync(int generation, ClientWebSocket socket, CancellationTokenSource cancellation, SemaphoreSlim sendSignal)
        {
            try
            {
                await socket.ConnectAsync(_endpoint, cancellation.Token).ConfigureAwait(false);
                // Fails if Cancel, Close or a new BeginOpen ran during the connect; the finally
                // block then disposes this attempt's resources.
                if (!SetOpen(generation)) return;
                Task receive = ReceiveLoopAsync(generation, socket, cancellation.Token);
                Task send = SendLoopAsync(generation, socket, sendSignal, cancellation.Token);
                await Task.WhenAny(receive, send).ConfigureAwait(false);
                // Stops whichever loop is still running so both can be awaited.
                cancellation.Cancel();
                await IgnoreFailure(receive).ConfigureAwait(false);
                await IgnoreFailure(send).ConfigureAwait(false);
                // A loop ending under the current generation means an error or a server close, so
                // the state becomes Faulted; after Cancel or Close this is a no-op.
                SetFaultedIfCurrent(generation);
            }
            catch (OperationCanceledException) { }
            catch { SetFaultedIfCurrent(generation); }
            finally
            {
                try { socket.Abort(); } catch { }
                socket.Dispose(); cancellation.Dispose(); sendSignal.Dispose();
                // Only nulls fields that still hold this attempt's objects, so a newer attempt's
                // resources stay untouched.
                ClearAttemptIfCurrent(generation, socket, cancellation, sendSignal);
            }
        }

        private async Task ReceiveLoopAsync(int generation, ClientWebSocket socket, CancellationToken cancellation)
        {
            // Frames arrive in chunks of up to 8192 bytes and are assembled in the stream until
            // EndOfMessage.
            byte[] buffer = new byte[8192];
            while (!cancellation.IsCancellationRequested)
            {
                using (MemoryStream stream = new MemoryStream())
                {
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellation).ConfigureAwait(false);
                        // A server close frame is treated as an error, which ends the attempt as
                        // Faulted.
                        if (result.MessageType == WebSocketMessageType.Close)
                            throw new IOException("Loopbackserver sloot de verbinding.");
                        if (result.MessageType != WebSocketMessageType.Text)
                            throw new InvalidDataException("Alleen tekstframes zijn toegestaan.");
                        // Checked before writing: with 126976 bytes collected, a full 8192-byte
                        // chunk fails because 126976 > 131072 - 8192 = 122880.
                        if (stream.Length > 131072 - result.Count) throw new InvalidDataException("Loopbackbericht is te groot.");
                        stream.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);
                    // Strict decoding throws on invalid UTF-8, which ends the loop and faults the
                    // attempt.
                    string text = StrictUtf8.GetString(stream.ToArray());
                    // A full inbound queue ends the connection instead of dropping the message.
                    if (!EnqueueInbound(generation, text)) throw new InvalidDataException("Invoerwachtrij is vol.");
                }
            }
        }

        private async Task SendLoopAsync(int generation, ClientWebSocket socket, SemaphoreSlim signal, CancellationToken cancellation)
        {
            while (!cancellation.IsCancellationRequested)
            {
                // Cancellation makes the wait throw, which ends the loop.
                await signal.WaitAsync(cancellation).ConfigureAwait(false);
                BufferedMessage item;
                // A wakeup with nothing to take, for example after the queues were cleared, just
                // waits again.
                if (!TryTakeOutbound(generation, out item)) continue;
                byte[] bytes = null;
                try
                {
                    bytes = StrictUtf8.GetBytes(item.Text);
                    await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cancellation).ConfigureAwait(false);
                }
                finally { if (bytes != null) Array.Clear(bytes, 0, bytes.Length); }
            }
        }

        private bool SetOpen(int generation)
        {
            lock (_sync)
            {
                if (generation != _generation || _state != TeamPitwallTransportState.Connecting) return false;
                _state = TeamPitwallTransportState.Connected; return true;
            }
        }

        private void SetFaultedIfCurrent(int generation)
        {
            // Only the outbound queue is dropped; messages already received stay readable through
            // TryReceive.
            lock (_sync) { if (generation != _generation) return; _outbound.Clear(); _outboundBytes = 0; _state = TeamPitwallTransportState.Faulted; }
        }

        private void ClearAttemptIfCurrent(int generation, ClientWebSocket socket, CancellationTokenSource cancellation, SemaphoreSlim sendSignal)
        {
            lock (_sync)
            {
                if (generation != _generation) return;
                if (Object.ReferenceEquals(_socket, socket)) _socket = null;
                if (Object.ReferenceEquals(_cancellation, cancellation)) _cancellation = null;
                if (Object.ReferenceEquals(_sendSignal, sendSignal)) _sendSignal = null;
            }
        }

        private bool EnqueueInbound(int generation, string message)
        {
            int bytes;
            // The byte count is computed before taking the lock to keep the locked section short.
            if (!TryByteCount(message, out bytes) || bytes <= 0 || bytes > 131072) return false;
            lock (_sync)
            {
                // Messages from a stale attempt, a connection that is no longer open, or a full
                // queue are refused, and the receive loop then throws.
                if (generation != _generation || _state != TeamPitwallTransportState.Connected ||
                    _inbound.Count >= MaximumQueuedMessages || _inboundBytes > MaximumBufferedBytes - bytes) return false;
                _inbound.Enqueue(new BufferedMessage { Text = message, Bytes = bytes });
                _inboundBytes += bytes; return true;
            }
        }

        private bool TryTakeOutbound(int generation, out BufferedMessage item)
        {
            lock (_sync)
            {
                // A stale or no longer connected attempt takes nothing, so the send loop cannot
                // send messages queued for a later connection.
                if (generation != _generation || _state != TeamPitwallTransportState.Connected || _outbound.Count == 0) { item = null; return false; }
                item = _outbound.Dequeue(); _outboundBytes -= item.Bytes; return true;
            }
        }

        /// <summary>
        /// Must be called while holding _sync; it only cancels and aborts, leaving disposal to the
        /// finally block in RunAttemptAsync.
        /// </summary>
        private void CancelAttemptLocked()
        {
            if (_cancellation != null) { try { _cancellation.Cancel(); } catch { } }
            if (_socket != null) { try { _socket.Abort(); } catch { } } _socket = null; _cancellation = null; _sendSignal = null;
        }

        private void ClearQueuesLocked() { _outbound.Clear(); _inbound.Clear(); _outboundBytes = 0; _inboundBytes = 0; }
        /// <summary>
        /// Null, empty and unencodable strings (such as an unpaired surrogate) return false with
        /// bytes left at zero.
        /// </summary>
        private static bool TryByteCount(string message, out int bytes)
        {
            bytes = 0;
            if (String.IsNullOrEmpty(message)) { return false; }
            try { bytes = StrictUtf8.GetByteCount(message); return true; }
            catch (EncoderFallbackException) { return false; }
        }

        /// <summary>
        /// Awaits a task to observe its outcome and discards any exception, cancellation included.
        /// </summary>
        private static async Task IgnoreFailure(Task operation)
        {
            try { await operation.ConfigureAwait(false); } catch { }
        }
    }
}
