/*
 * Drives one team pitwall connection by pairing a transport with a connection lifecycle and a
 * validated identity. Enable or UpdateIdentity closes any previous transport, checks the new
 * identity and starts an attempt. The caller then reports the open socket through
 * NotifyTransportOpened, which sends the auth message, and feeds received payloads through
 * TryProcessNext, where WELCOME advances the lifecycle. TryPublish and TryPing send only while the
 * lifecycle reports Connected and the transport is Open. Tick runs the lifecycle's timing and can
 * start a new attempt, and Stop disables everything.
 */
using System;

namespace DalroLia.V2.TeamPitwall
{
    public sealed class TeamPitwallSessionController
    {
        private readonly ITeamPitwallTransport _transport;
        /// <summary>
        /// Owned by this controller; every connection state change goes through it, and Current
        /// exposes its snapshot.
        /// </summary>
        private readonly TeamPitwallConnectionLifecycle _lifecycle =
            new TeamPitwallConnectionLifecycle();
        /// <summary>
        /// Set only after TeamPitwallWebSocketContract.IsValidIdentity accepts it, and cleared
        /// before each new identity is checked, so a rejected identity leaves the controller
        /// without one.
        /// </summary>
        private TeamPitwallSocketIdentity _identity;
        /// <summary>
        /// Kept separate from _identity. After Enable with a null identity the controller is
        /// enabled but has nothing to connect with, and UpdateIdentity can supply an identity
        /// later.
        /// </summary>
        private bool _enabled;

        public TeamPitwallSessionController(ITeamPitwallTransport transport)
        {
            if (transport == null) throw new ArgumentNullException("transport");
            _transport = transport;
        }

        public TeamPitwallConnectionSnapshot Current
        {
            get { return _lifecycle.Current; }
        }

        /// <summary>
        /// Closes any previous transport before looking at the new identity, so an earlier attempt
        /// cannot outlive a call to Enable. A null identity counts as success without connecting.
        /// An invalid one returns false and leaves the lifecycle enabled without access.
        /// </summary>
        public bool Enable(
            TeamPitwallSocketIdentity identity,
            DateTime utcNow,
            out string error)
        {
            _transport.Cancel();
            _transport.Close();
            _identity = null;
            _enabled = true;

            if (identity == null)
            {
                _lifecycle.Enable(false, utcNow);
                error = string.Empty;
                return true;
            }
            if (!TeamPitwallWebSocketContract.IsValidIdentity(identity))
            {
                _lifecycle.Enable(false, utcNow);
                error = "Team Pitwall-identiteit is ongeldig.";
                return false;
            }

            _identity = identity;
            _lifecycle.Enable(true, utcNow);
            return BeginAttempt(utcNow, out error);
        }

        /// <summary>
        /// Refused while disabled, so it cannot switch the controller on. Otherwise it works like
        /// Enable, but reports access through SetAccessAvailable instead of re-enabling the
        /// lifecycle.
        /// </summary>
        public bool UpdateIdentity(
            TeamPitwallSocketIdentity identity,
            DateTime utcNow,
            out string error)
        {
            if (!_enabled)
            {
                error = "Team Pitwall staat veilig uit.";
                return false;
            }

            _transport.Cancel();
            _transport.Close();
            _identity = null;

            if (identity == null)
            {
                _lifecycle.SetAccessAvailable(false, utcNow);
                error = string.Empty;
                return true;
            }
            if (!TeamPitwallWebSocketContract.IsValidIdentity(identity))
            {
                _lifecycle.SetAccessAvailable(false, utcNow);
                error = "Team Pitwall-identiteit is ongeldig.";
                return false;
            }

            _identity = identity;
            _lifecycle.SetAccessAvailable(true, utcNow);
            return BeginAttempt(utcNow, out error);
        }

        public bool NotifyTransportOpened(DateTime utcNow, out string error)
        {
            // MarkSocketConnected comes last in the chain, so through short-circuiting the
            // lifecycle changes only when every other check has passed.
            if (!_enabled || _identity == null
                || _transport.State != TeamPitwallTransportState.Open
                || !_lifecycle.MarkSocketConnected(utcNow))
            {
                error = "Transportopening past niet bij de huidige sessie.";
                return false;
            }

            string auth;
            // A build or send failure tears the attempt down, and the specific error from either
            // call is replaced with a general message.
            if (!TeamPitwallWebSocketContract.TryBuildAuth(_identity, out auth, out error)
                || !_transport.TrySend(auth, out error))
            {
                FailCurrent(utcNow);
                error = "Team Pitwall-aanmelding kon niet veilig worden verzonden.";
                return false;
            }
            error = string.Empty;
            return true;
        }

        public bool NotifyTransportFault(DateTime utcNow, out string error)
        {
            // Faults are accepted only in Connecting, Authenticating or Connected. In any other
            // state the call is rejected with an error and changes nothing.
            if (!_enabled || !CanFailCurrent())
            {
                error = "Transportfout past niet bij de huidige sessie.";
                return false;
            }
            FailCurrent(utcNow);
            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Returns false with the transport's error when TryReceive yields nothing. Any payload
        /// that cannot be parsed against the current identity fails the session. message stays set
        /// when a parsed ERROR or a message arriving before Connected makes the call return false,
        /// so callers must check the return value first.
        /// </summary>
        public bool TryProcessNext(
            DateTime utcNow,
            out TeamPitwallServerMessage message,
            out string error)
        {
            message = null;
            string payload;
            if (!_transport.TryReceive(out payload, out error)) return false;
            if (_identity == null
                || !TeamPitwallWebSocketContract.TryParseServerMessage(
                    payload,
                    _identity,
                    out message,
                    out error))
            {
                FailCurrent(utcNow);
                return false;
            }

            if (message.Type == TeamPitwallServerMessageType.Welcome)
            {
                // WELCOME counts only where the lifecycle accepts MarkAuthenticated; otherwise it
                // fails the session.
                if (!_lifecycle.MarkAuthenticated(utcNow))
                {
                    error = "WELCOME kwam buiten de aanmeldfase.";
                    FailCurrent(utcNow);
                    return false;
                }
                error = string.Empty;
                return true;
            }
            if (message.Type == TeamPitwallServerMessageType.Error)
            {
                // The server's SafeError text becomes the error returned to the caller, and the
                // session is torn down.
                error = message.SafeError;
                FailCurrent(utcNow);
                return false;
            }
            // Any other message type is handed back only once the session is confirmed, so a feed
            // arriving before WELCOME is never delivered.
            if (_lifecycle.Current.State != TeamPitwallConnectionState.Connected)
            {
                error = "Serverbericht kwam vóór de sessiebevestiging.";
                FailCurrent(utcNow);
                return false;
            }

            error = string.Empty;
            return true;
        }

        public bool TryPublish(
            TeamPitwallSocketDataType dataType,
            long sequence,
            long timestamp,
            string payloadText,
            out string error)
        {
            // A failed build or send only returns its error here. Unlike the auth send, it does
            // not call FailCurrent, so the lifecycle state is left as it was.
            if (!_enabled || _identity == null
                || _lifecycle.Current.State != TeamPitwallConnectionState.Connected
                || _transport.State != TeamPitwallTransportState.Open)
            {
                error = "Team Pitwall-sessie is niet gereed voor publicatie.";
                return false;
            }
            string payload;
            return TeamPitwallWebSocketContract.TryBuildPublish(
                    _identity,
                    dataType,
                    sequence,
                    timestamp,
                    payloadText,
                    out payload,
                    out error)
                && _transport.TrySend(payload, out error);
        }

        /// <summary>
        /// Unlike TryPublish, this does not need an identity, only an enabled, Connected session
        /// with an Open transport.
        /// </summary>
        public bool TryPing(out string error)
        {
            if (!_enabled
                || _lifecycle.Current.State != TeamPitwallConnectionState.Connected
                || _transport.State != TeamPitwallTransportState.Open)
            {
                error = "Team Pitwall-sessie is niet gereed voor PING.";
                return false;
            }
            string payload;
            return TeamPitwallWebSocketContract.TryBuildPing(out payload, out error)
                && _transport.TrySend(payload, out error);
        }

        public bool Tick(DateTime utcNow, out string error)
        {
            // Reading the state on both sides of Tick shows whether an attempt in Connecting or
            // Authenticating moved to ReconnectDelay or Failed. In that case the transport is
            // cancelled and closed here.
            var before = _lifecycle.Current.State;
            bool lostSocket = _lifecycle.Tick(utcNow);
            var after = _lifecycle.Current.State;
            if ((before == TeamPitwallConnectionState.Connecting
                    || before == TeamPitwallConnectionState.Authenticating)
                && (after == TeamPitwallConnectionState.ReconnectDelay
                    || after == TeamPitwallConnectionState.Failed))
            {
                _transport.Cancel();
                _transport.Close();
            }
            // When the lifecycle's flag is set and the state is Ready again, a fresh attempt
            // starts and its result is returned. Otherwise the flag itself is returned with an
            // empty error.
            if (lostSocket && after == TeamPitwallConnectionState.Ready)
                return BeginAttempt(utcNow, out error);
            error = string.Empty;
            return lostSocket;
        }

        /// <summary>
        /// After Stop, UpdateIdentity, TryPublish, TryPing and both transport notifications return
        /// false until Enable runs again.
        /// </summary>
        public void Stop(DateTime utcNow)
        {
            _transport.Cancel();
            _transport.Close();
            _identity = null;
            _enabled = false;
            _lifecycle.Disable(utcNow);
        }

        private bool BeginAttempt(DateTime utcNow, out string error)
        {
            // BeginConnection comes last, so the lifecycle records an attempt only when the
            // controller is enabled and holds an identity.
            if (!_enabled || _identity == null
                || !_lifecycle.BeginConnection(utcNow))
            {
                error = "Team Pitwall is niet gereed voor een verbindingspoging.";
                return false;
            }
            // If the transport cannot start opening, the lifecycle is marked as having lost the
            // connection and the transport is closed. The specific error is replaced with a
            // general one.
            if (!_transport.BeginOpen(out error))
            {
                _lifecycle.MarkConnectionLost(utcNow);
                _transport.Close();
                error = "Transport kon niet veilig worden geopend.";
                return false;
            }
            return true;
        }

        private bool CanFailCurrent()
        {
            var state = _lifecycle.Current.State;
            return state == TeamPitwallConnectionState.Connecting
                || state == TeamPitwallConnectionState.Authenticating
                || state == TeamPitwallConnectionState.Connected;
        }

        /// <summary>
        /// The transport is always cancelled and closed. The lifecycle is told of the loss only in
        /// a state CanFailCurrent accepts, so a failure in any other state just closes the
        /// transport.
        /// </summary>
        private void FailCurrent(DateTime utcNow)
        {
            _transport.Cancel();
            _transport.Close();
            if (CanFailCurrent()) _lifecycle.MarkConnectionLost(utcNow);
        }
    }
}
