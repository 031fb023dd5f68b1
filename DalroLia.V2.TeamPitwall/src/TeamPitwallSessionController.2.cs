/*
 * Drives one Team Pitwall connection by pairing a transport with a connection lifecycle. Enable or
 * UpdateIdentity resets the transport and, given a valid identity, starts an attempt. The caller
 * then reports the socket opening, which sends AUTH, and pulls messages with TryProcessNext: a
 * WELCOME goes to MarkAuthenticated, and other messages are accepted only once the lifecycle
 * reports Connected. Tick closes the transport when an attempt in progress turns into reconnect
 * delay or failure, and starts a new attempt when a retry is due. Every failure goes through
 * FailCurrent.
 */
using System;

namespace DalroLia.V2.TeamPitwall
{
    /// <summary>Overdrachtslaag tussen transport en het protocol.</summary>
    public sealed class TeamPitwallSessionController
    {
        private readonly ITeamPitwallTransport _transport;
        private readonly TeamPitwallConnectionLifecycle _lifecycle;
        /// <summary>
        /// Null whenever no usable identity is set. It is cleared before each reset, so a rejected
        /// identity is never left active.
        /// </summary>
        private TeamPitwallSocketIdentity _identity;
        /// <summary>
        /// Set by Enable and cleared only by Stop; UpdateIdentity, the send methods and the open
        /// and fault notifications refuse while it is false.
        /// </summary>
        private bool _enabled;

        public TeamPitwallSessionController(ITeamPitwallTransport transport)
        {
            if (transport == null) throw new ArgumentNullException("transport");
            _transport = transport;
            _lifecycle = new TeamPitwallConnectionLifecycle();
        }

        public TeamPitwallConnectionSnapshot Current { get { return _lifecycle.Current; } }

        /// <summary>
        /// Always closes the transport and marks the controller enabled, even for a null or invalid
        /// identity. A null identity is a success with access unavailable, an invalid one is a
        /// failure, and only a valid one starts an attempt whose result is returned.
        /// </summary>
        public bool Enable(TeamPitwallSocketIdentity identity, DateTime utcNow, out string error)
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
        /// Follows the same steps as Enable but requires the enabled flag and calls
        /// SetAccessAvailable instead of Enable on the lifecycle. The transport is closed even when
        /// the new identity is rejected.
        /// </summary>
        public bool UpdateIdentity(TeamPitwallSocketIdentity identity, DateTime utcNow, out string error)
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

        /// <summary>
        /// Valid only when the transport reports Open and the lifecycle accepts
        /// MarkSocketConnected. The AUTH message built from the current identity is then sent. If
        /// building or sending fails, the attempt is torn down and the specific error is replaced
        /// by a generic one.
        /// </summary>
        public bool NotifyTransportOpened(DateTime utcNow, out string error)
        {
            if (!_enabled || _identity == null || _transport.State != TeamPitwallTransportState.Open || !_lifecycle.MarkSocketConnected(utcNow))
            {
                error = "Transportopening past niet bij de huidige sessie.";
                return false;
            }
            string json;
            if (!TeamPitwallWebSocketContract.TryBuildAuth(_identity, out json, out error) || !_transport.TrySend(json, out error))
            {
                FailCurrent(utcNow);
                error = "Team Pitwall-aanmelding kon niet veilig worden verzonden.";
                return false;
            }
            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Ignored unless the state is Connecting, Authenticating or Connected, so a fault reported
        /// while idle or waiting changes nothing.
        /// </summary>
        public bool NotifyTransportFault(DateTime utcNow, out string error)
        {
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
        /// When TryReceive returns false, the session is left alone and the transport's error
        /// passes through. Text that fails parsing against the current identity ends the attempt.
        /// WELCOME must be accepted by MarkAuthenticated, and ERROR always ends the attempt with
        /// the cleaned server text. FEED and PONG are returned only once the state is Connected.
        /// </summary>
        public bool TryProcessNext(DateTime utcNow, out TeamPitwallServerMessage message, out string error)
        {
            message = null;
            string text;
            if (!_transport.TryReceive(out text, out error)) return false;
            if (_identity == null || !TeamPitwallWebSocketContract.TryParseServerMessage(text, _identity, out message, out error))
            {
                FailCurrent(utcNow);
                return false;
            }
            if (message.Type == TeamPitwallServerMessageType.Welcome)
            {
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
                error = message.SafeError;
                FailCurrent(utcNow);
                return false;
            }
            if (_lifecycle.Current.State != TeamPitwallConnectionState.Connected)
            {
                error = "Serverbericht kwam vóór de sessiebevestiging.";
                FailCurrent(utcNow);
                return false;
            }
            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Needs a Connected lifecycle and an Open transport. Role, metadata and payload checks
        /// happen in TryBuildPublish, and a failed send does not end the session here.
        /// </summary>
        public bool TryPublish(TeamPitwallSocketDataType dataType, long sequence, long timestamp, string payloadText, out string error)
        {
            if (!_enabled || _identity == null || _lifecycle.Current.State != TeamPitwallConnectionState.Connected || _transport.State != TeamPitwallTransportState.Open)
            {
                error = "Team Pitwall-sessie is niet gereed voor publicatie.";
                return false;
            }
            string json;
            return TeamPitwallWebSocketContract.TryBuildPublish(_identity, dataType, sequence, timestamp, payloadText, out json, out error) && _transport.TrySend(json, out error);
        }

        /// <summary>
        /// Unlike publishing, PING needs no identity because the message carries only type and
        /// version.
        /// </summary>
        public bool TryPing(out string error)
        {
            if (!_enabled || _lifecycle.Current.State != TeamPitwallConnectionState.Connected || _transport.State != TeamPitwallTransportState.Open)
            {
                error = "Team Pitwall-sessie is niet gereed voor PING.";
                return false;
            }
            string json;
            return TeamPitwallWebSocketContract.TryBuildPing(out json, out error) && _transport.TrySend(json, out error);
        }

        /// <summary>
        /// Compares the state before and after the lifecycle tick; for example, Authenticating
        /// before and ReconnectDelay after closes the transport. When a retry is due and the state
        /// is now Ready, a new attempt is started and its result returned. Otherwise the method
        /// returns whether a retry was due, with an empty error.
        /// </summary>
        public bool Tick(DateTime utcNow, out string error)
        {
            TeamPitwallConnectionState previous = _lifecycle.Current.State;
            bool retryDue = _lifecycle.Tick(utcNow);
            TeamPitwallConnectionState current = _lifecycle.Current.State;
            if ((previous == TeamPitwallConnectionState.Connecting || previous == TeamPitwallConnectionState.Authenticating) &&
                (current == TeamPitwallConnectionState.ReconnectDelay || current == TeamPitwallConnectionState.Failed))
            {
                _transport.Cancel();
                _transport.Close();
            }
            if (retryDue && current == TeamPitwallConnectionState.Ready) return BeginAttempt(utcNow, out error);
            error = string.Empty;
            return retryDue;
        }

        /// <summary>
        /// Closes the transport first, then clears identity and the enabled flag. Enable must be
        /// called again before UpdateIdentity or any send can succeed.
        /// </summary>
        public void Stop(DateTime utcNow)
        {
            _transport.Cancel();
            _transport.Close();
            _identity = null;
            _enabled = false;
            _lifecycle.Disable(utcNow);
        }

        /// <summary>
        /// The lifecycle must accept BeginConnection before the transport is asked to open. If
        /// opening fails, the lifecycle is told the connection was lost, the transport is closed,
        /// and a generic error replaces the transport's own.
        /// </summary>
        private bool BeginAttempt(DateTime utcNow, out string error)
        {
            if (!_enabled || _identity == null || !_lifecycle.BeginConnection(utcNow))
            {
                error = "Team Pitwall is niet gereed voor een verbindingspoging.";
                return false;
            }
            if (!_transport.BeginOpen(out error))
            {
                _lifecycle.MarkConnectionLost(utcNow);
                _transport.Close();
                error = "Transport kon niet veilig worden geopend.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// The active states are Connecting, Authenticating and Connected; only from these is
        /// MarkConnectionLost called.
        /// </summary>
        private bool CanFailCurrent()
        {
            TeamPitwallConnectionState state = _lifecycle.Current.State;
            return state == TeamPitwallConnectionState.Connecting || state == TeamPitwallConnectionState.Authenticating || state == TeamPitwallConnectionState.Connected;
        }

        /// <summary>
        /// The transport is always cancelled and closed, even from an inactive state, but the
        /// lifecycle is updated only from an active one.
        /// </summary>
        private void FailCurrent(DateTime utcNow)
        {
            _transport.Cancel();
            _transport.Close();
            if (CanFailCurrent()) _lifecycle.MarkConnectionLost(utcNow);
        }
    }
}
