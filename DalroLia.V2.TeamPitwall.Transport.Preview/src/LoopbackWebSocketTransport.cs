/*
 * Maintains a text-only WebSocket client session to a fixed local endpoint. Network work runs on
 * background tasks, while callers use non-blocking methods to queue outgoing text and poll
 * received text. BeginOpen starts an attempt tagged with a fresh generation number. That attempt
 * connects, moves the state from Opening to Open, then runs a receive loop and a send loop until
 * either one ends. Both queues sit behind one lock, and every state change from background code
 * first checks the generation, so an attempt superseded by Close, Cancel or a newer BeginOpen
 * cannot alter current state or queues.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DalroLia.V2.TeamPitwall.Transport.Preview
{
    /// <summary>
    /// Loopbackclient op basis van ClientWebSocket. Netwerktaken lopen asynchroon;
    /// consumers pollen thread-safe en bounded buffers.
    /// </summary>
    public sealed class LoopbackWebSocketTransport : ITeamPitwallTransport
    {
        /// <summary>
        /// The message and byte caps apply to the inbound and outbound queues separately.
        /// </summary>
        public const int MaximumQueuedMessages = 16;
        public const int MaximumBufferedBytes = 512 * 1024;

        /// <summary>
        /// No byte-order mark is emitted, and invalid input throws instead of being replaced, so
        /// malformed text is rejected rather than silently altered.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        private readonly Uri _endpoint;
        private readonly object _sync = new object();
        private readonly Queue<BufferedMessage> _outbound = new Queue<BufferedMessage>();
        private readonly Queue<BufferedMessage> _inbound = new Queue<BufferedMessage>();
        private int _outboundBytes;
        private int _inboundBytes;
        /// <summary>
        /// Incremented by BeginOpen, Cancel and Close; background code passes the value it started
        /// with and is ignored once it no longer matches.
        /// </summary>
        private int _generation;
        private TeamPitwallTransportState _state = TeamPitwallTransportState.Closed;
        /// <summary>
        /// These three belong to the current attempt only and are null when none is registered; the
        /// attempt itself disposes them.
        /// </summary>
        private ClientWebSocket _socket;
        private CancellationTokenSource _cancellation;
        private SemaphoreSlim _sendSignal;

        public LoopbackWebSocketTransport(string endpoint)
        {
            Uri parsed;
            if (!Uri.TryCreate(endpoint, UriKind.Absolute, out parsed) ||
                !string.Equals(parsed.Scheme, "ws", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(parsed.Host, "127.0.0.1", StringComparison.Ordinal) ||
                parsed.Port < 1024 || parsed.Port > 65535 ||
                !string.Equals(parsed.AbsolutePath, "/team", StringComparison.Ordinal) ||
                !string.IsNullOrEmpty(parsed.Query) ||
                !string.IsNullOrEmpty(parsed.Fragment) ||
                !string.IsNullOrEmpty(parsed.UserInfo))
            {
                throw new ArgumentException("Alleen ws://127.0.0.1:<poort>/team is toegestaan.", "endpoint");
            }
            _endpoint = parsed;
        }

        public TeamPitwallTransportState State
        {
            get { lock (_sync) return _state; }
        }

        public bool BeginOpen(out string error)
        {
            ClientWebSocket socket;
            CancellationTokenSource cancellation;
            SemaphoreSlim sendSignal;
            int generation;
            lock (_sync)
            {
                // Faulted, Cancelled and Closed all allow a new attempt.
                if (_state == TeamPitwallTransportState.Opening ||
                    _state == TeamPitwallTransportState.Open)
                {
                    error = "Loopbacktransport is al actief.";
                    return false;
                }
                // Aborts anything still registered, such as a faulted attempt whose cleanup has
                // not run yet.
                CancelAttemptLocked();
                ClearQueuesLocked();
                // Bumping the generation makes any earlier attempt's callbacks no-ops.
                _generation++;
                generation = _generation;
                socket = new ClientWebSocket();
                socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(10.0);
                cancellation = new CancellationTokenSource();
                sendSignal = new SemaphoreSlim(0);
                _socket = socket;
                _cancellation = cancellation;
                _sendSignal = sendSignal;
                _state = TeamPitwallTransportState.Opening;
            }
            // Started outside the lock and not awaited; the method catches its own failures and
            // reports them through the state.
            RunAttemptAsync(generation, socket, cancellation, sendSignal);
            error = string.Empty;
            return true;
        }

        public bool TrySend(string message, out string error)
        {
            SemaphoreSlim signal;
            int byteCount;
            lock (_sync)
            {
                if (_state != TeamPitwallTransportState.Open)
                {
                    error = "Loopbacktransport is niet geopend.";
                    return false;
                }
                // Null, empty, over-limit text and text that cannot be encoded as UTF-8 (for
                // example a lone surrogate) are all rejected here.
                if (!TryByteCount(message, out byteCount) || byteCount <= 0 || byteCount > TeamPitwallWebSocketContract.MaximumMessageBytes)
                {
                    error = "Transportbericht ontbreekt of is te groot.";
                    return false;
                }
                // Subtracting instead of adding avoids overflow: with 512000 bytes queued, a
                // 20000-byte message fails because 512000 > 524288 - 20000 = 504288.
                if (_outbound.Count >= MaximumQueuedMessages || _outboundBytes > MaximumBufferedBytes - byteCount)
                {
                    error = "Uitvoerwachtrij heeft de vaste limiet bereikt.";
                    return false;
                }
                _outbound.Enqueue(new BufferedMessage { Text = message, Bytes = byteCount });
                _outboundBytes += byteCount;
                // The semaphore is read under the lock but released outside it; each release lets
                // the send loop take one message.
                signal = _sendSignal;
            }
            if (signal != null)
            {
                // The attempt's cleanup may already have disposed the semaphore, which is reported
                // as a closed transport.
                try { signal.Release(); }
                catch (ObjectDisposedException) { error = "Loopbacktransport is inmiddels gesloten."; return false; }
            }
            error = string.Empty;
            return true;
        }

        public bool TryReceive(out string message, out string error)
        {
            lock (_sync)
            {
                // An empty queue returns false with an empty error, which separates "nothing yet"
                // from a failure.
                if (_inbound.Count == 0) { message = null; error = string.Empty; return false; }
                BufferedMessage entry = _inbound.Dequeue();
                _inboundBytes -= entry.Bytes;
                message = entry.Text;
                error = string.Empty;
                return true;
            }
        }

        public void Cancel()
        {
            lock (_sync)
            {
                // Cancel and Close differ only in the final state they leave.
                _generation++;
                CancelAttemptLocked();
                ClearQueuesLocked();
                _state = TeamPitwallTransportState.Cancelled;
            }
        }

        public void Close()
        {
            lock (_sync)
            {
                _generation++;
                CancelAttemptLocked();
                ClearQueuesLocked();
                _state = TeamPitwallTransportState.Closed;
            }
        }

        private async void RunAttemptAsync(
            int generation,
            ClientWebSocket socket,
            CancellationTokenSource cancellation,
            SemaphoreSlim sendSignal)
        {
            try
            {
                // If Close or Cancel fires the token during connect, the resulting
                // OperationCanceledException is swallowed because the state has already been set
                // by that caller.
                await socket.ConnectAsync(_endpoint, cancellation.Token).ConfigureAwait(false);
                // False means the attempt was superseded while connecting; the finally block still
                // releases its resources.
                if (!SetOpen(generation)) return;
                Task receive = ReceiveLoopAsync(generation, socket, cancellation.Token);
                Task send = SendLoopAsync(generation, socket, sendSignal, cancellation.Token);
                // Whichever loop ends first, by server close, bad data or error, ends the session;
                // cancelling the token stops the other loop.
                await Task.WhenAny(receive, send).ConfigureAwait(false);
                cancellation.Cancel();
                await IgnoreFailure(receive).ConfigureAwait(false);
                await IgnoreFailure(send).ConfigureAwait(false);
                // Reaching here means the session ended without a caller's Close or Cancel, so it
                // counts as a fault unless a newer generation exists.
                SetFaultedIfCurrent(generation);
            }
            catch (OperationCanceledException) { }
            catch { SetFaultedIfCurrent(generation); }
            finally
            {
                // Disposal happens before the fields are cleared, so a concurrent TrySend can
                // still pick up the old semaphore and hit ObjectDisposedException, which it
                // handles.
                try { socket.Abort(); } catch { }
                socket.Dispose();
                cancellation.Dispose();
                sendSignal.Dispose();
                ClearAttemptIfCurrent(generation, socket, cancellation, sendSignal);
            }
        }

        private async Task ReceiveLoopAsync(
            int generation,
            ClientWebSocket socket,
            CancellationToken cancellation)
        {
            // One 8 KiB chunk is reused for every frame; fragments are joined in a fresh stream
            // per message.
            byte[] chunk = new byte[8 * 1024];
            while (!cancellation.IsCancellationRequested)
            {
                using (var buffer = new MemoryStream())
                {
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await socket.ReceiveAsync(new ArraySegment<byte>(chunk), cancellation).ConfigureAwait(false);
                        if (result.MessageType == WebSocketMessageType.Close)
                            throw new IOException("Loopbackserver sloot de verbinding.");
                        if (result.MessageType != WebSocketMessageType.Text)
                            throw new InvalidDataException("Alleen tekstframes zijn toegestaan.");
                        // Overflow-safe size check before writing: with the limit at L and L-100
                        // bytes buffered, a 200-byte fragment throws.
                        if (buffer.Length > TeamPitwallWebSocketContract.MaximumMessageBytes - result.Count)
                            throw new InvalidDataException("Loopbackbericht is te groot.");
                        buffer.Write(chunk, 0, result.Count);
                    } while (!result.EndOfMessage);

                    // Invalid UTF-8 throws here and, like every exception in this loop, ends the
                    // session as a fault.
                    string text = StrictUtf8.GetString(buffer.ToArray());
                    // A full queue or a stale generation ends the connection instead of dropping
                    // the message.
                    if (!EnqueueInbound(generation, text))
                        throw new InvalidDataException("Invoerwachtrij is vol.");
                }
            }
        }

        private async Task SendLoopAsync(
            int generation,
            ClientWebSocket socket,
            SemaphoreSlim signal,
            CancellationToken cancellation)
        {
            while (!cancellation.IsCancellationRequested)
            {
                // One wait per Release, so each queued message gets one pass through this loop.
                await signal.WaitAsync(cancellation).ConfigureAwait(false);
                BufferedMessage item;
                // The queue may already be empty, for example after a fault cleared it, so a
                // wake-up can pass without sending.
                if (!TryTakeOutbound(generation, out item)) continue;
                byte[] payload = null;
                try
                {
                    payload = StrictUtf8.GetBytes(item.Text);
                    await socket.SendAsync(new ArraySegment<byte>(payload), WebSocketMessageType.Text, true, cancellation).ConfigureAwait(false);
                }
                finally { if (payload != null) Array.Clear(payload, 0, payload.Length); }
            }
        }

        private bool SetOpen(int generation)
        {
            lock (_sync)
            {
                // Also requires Opening, so a Close or Cancel that raced the connect is not
                // overwritten by Open.
                if (generation != _generation || _state != TeamPitwallTransportState.Opening) return false;
                _state = TeamPitwallTransportState.Open;
                return true;
            }
        }

        private void SetFaultedIfCurrent(int generation)
        {
            lock (_sync)
            {
                // A stale attempt must not mark the current session as faulted.
                if (generation != _generation) return;
                // Received messages stay queued so the consumer can still poll them.
                _outbound.Clear();
                _outboundBytes = 0;
                _state = TeamPitwallTransportState.Faulted;
            }
        }

        private void ClearAttemptIfCurrent(
            int generation,
            ClientWebSocket socket,
            CancellationTokenSource cancellation,
            SemaphoreSlim sendSignal)
        {
            lock (_sync)
            {
                if (generation != _generation) return;
                // Each field is cleared only if it still holds this attempt's object.
                if (ReferenceEquals(_socket, socket)) _socket = null;
                if (ReferenceEquals(_cancellation, cancellation)) _cancellation = null;
                if (ReferenceEquals(_sendSignal, sendSignal)) _sendSignal = null;
            }
        }

        private bool EnqueueInbound(int generation, string message)
        {
            int bytes;
            // The decoded string is re-encoded so its byte count matches what TryReceive later
            // subtracts.
            if (!TryByteCount(message, out bytes) || bytes <= 0 || bytes > TeamPitwallWebSocketContract.MaximumMessageBytes)
                return false;
            lock (_sync)
            {
                // Only an Open session of the matching generation may add messages; the byte check
                // uses the same overflow-safe form as TrySend.
                if (generation != _generation || _state != TeamPitwallTransportState.Open ||
                    _inbound.Count >= MaximumQueuedMessages || _inboundBytes > MaximumBufferedBytes - bytes)
                    return false;
                _inbound.Enqueue(new BufferedMessage { Text = message, Bytes = bytes });
                _inboundBytes += bytes;
                return true;
            }
        }

        private bool TryTakeOutbound(int generation, out BufferedMessage item)
        {
            lock (_sync)
            {
                // Returning false lets the send loop skip the wake-up without sending.
                if (generation != _generation || _state != TeamPitwallTransportState.Open || _outbound.Count == 0)
                {
                    item = null;
                    return false;
                }
                item = _outbound.Dequeue();
                _outboundBytes -= item.Bytes;
                return true;
            }
        }

        /// <summary>
        /// Callers must hold the lock. This only signals and aborts; disposal stays with the
        /// attempt's finally block.
        /// </summary>
        private void CancelAttemptLocked()
        {
            if (_cancellation != null)
            {
                try { _cancellation.Cancel(); } catch { }
            }
            if (_socket != null)
            {
                try { _socket.Abort(); } catch { }
            }
            _socket = null;
            _cancellation = null;
            _sendSignal = null;
        }

        private void ClearQueuesLocked()
        {
            _outbound.Clear();
            _inbound.Clear();
            _outboundBytes = 0;
            _inboundBytes = 0;
        }

        private static bool TryByteCount(string message, out int bytes)
        {
            bytes = 0;
            // Empty text counts as invalid, so a zero-byte message can never be queued.
            if (string.IsNullOrEmpty(message)) return false;
            // A lone surrogate makes the strict encoder throw, which is reported as failure.
            try { bytes = StrictUtf8.GetByteCount(message); return true; }
            catch (EncoderFallbackException) { return false; }
        }

        private static async Task IgnoreFailure(Task operation)
        {
            // Swallows the loop's exception so cleanup can await both loops and then set the fault
            // state.
            try { await operation.ConfigureAwait(false); }
            catch { }
        }

        /// <summary>
        /// Caches each message's encoded size so the byte totals can be decreased without
        /// re-encoding.
        /// </summary>
        private sealed class BufferedMessage
        {
            internal string Text { get; set; }
            internal int Bytes { get; set; }
        }
    }
}
