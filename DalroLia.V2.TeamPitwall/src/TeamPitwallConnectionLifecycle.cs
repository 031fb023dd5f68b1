using System;

namespace DalroLia.V2.TeamPitwall
{
    /// <summary>
    /// Verbindingsverloop dat TeamPitwallSessionController aanstuurt: uit, wachten op toegang,
    /// klaar, verbinden, aanmelden, verbonden, wachten op een nieuwe poging of mislukt.
    /// A lost connection waits 2, 5, 10 and then 30 seconds before the next attempt; the fifth
    /// loss in a row without a WELCOME in between ends in Failed until Enable or new access.
    /// </summary>
    public sealed class TeamPitwallConnectionLifecycle
    {
        public const int MaximumFailures = 5;
        /// <summary>Connecting and authenticating each count as lost after this long.</summary>
        public static readonly TimeSpan PhaseTimeout = TimeSpan.FromSeconds(10);
        private static readonly int[] DelaySeconds = { 2, 5, 10, 30 };

        private readonly object _sync = new object();
        private TeamPitwallConnectionState _state = TeamPitwallConnectionState.Disabled;
        private DateTime _phaseStartedUtc;
        private DateTime _retryAtUtc;
        private int _failures;

        public TeamPitwallConnectionSnapshot Current
        {
            get { lock (_sync) return new TeamPitwallConnectionSnapshot(_state, StatusText()); }
        }

        public void Enable(bool accessAvailable, DateTime utcNow)
        {
            lock (_sync)
            {
                _failures = 0;
                Enter(accessAvailable ? TeamPitwallConnectionState.Ready : TeamPitwallConnectionState.WaitingForAccess, utcNow);
            }
        }

        /// <summary>New access (or none) starts a fresh series; ignored while disabled.</summary>
        public void SetAccessAvailable(bool accessAvailable, DateTime utcNow)
        {
            lock (_sync)
            {
                if (_state == TeamPitwallConnectionState.Disabled) return;
                _failures = 0;
                Enter(accessAvailable ? TeamPitwallConnectionState.Ready : TeamPitwallConnectionState.WaitingForAccess, utcNow);
            }
        }

        public bool BeginConnection(DateTime utcNow) { return Move(TeamPitwallConnectionState.Ready, TeamPitwallConnectionState.Connecting, utcNow); }
        public bool MarkSocketConnected(DateTime utcNow) { return Move(TeamPitwallConnectionState.Connecting, TeamPitwallConnectionState.Authenticating, utcNow); }

        public bool MarkAuthenticated(DateTime utcNow)
        {
            lock (_sync)
            {
                if (_state != TeamPitwallConnectionState.Authenticating) return false;
                _failures = 0;
                Enter(TeamPitwallConnectionState.Connected, utcNow);
                return true;
            }
        }

        /// <summary>Only an active phase can be lost; the result says whether it was.</summary>
        public bool MarkConnectionLost(DateTime utcNow)
        {
            lock (_sync) return LoseLocked(utcNow);
        }

        /// <summary>
        /// True when this tick saw a loss: a connect or sign-in phase that ran out of time, or a
        /// retry delay that has passed (the state is then Ready for the next attempt).
        /// </summary>
        public bool Tick(DateTime utcNow)
        {
            lock (_sync)
            {
                if ((_state == TeamPitwallConnectionState.Connecting || _state == TeamPitwallConnectionState.Authenticating) &&
                    utcNow - _phaseStartedUtc >= PhaseTimeout)
                    return LoseLocked(utcNow);
                if (_state == TeamPitwallConnectionState.ReconnectDelay && utcNow >= _retryAtUtc)
                {
                    Enter(TeamPitwallConnectionState.Ready, utcNow);
                    return true;
                }
                return false;
            }
        }

        public void Disable(DateTime utcNow)
        {
            lock (_sync)
            {
                _failures = 0;
                Enter(TeamPitwallConnectionState.Disabled, utcNow);
            }
        }

        private bool Move(TeamPitwallConnectionState from, TeamPitwallConnectionState to, DateTime utcNow)
        {
            lock (_sync)
            {
                if (_state != from) return false;
                Enter(to, utcNow);
                return true;
            }
        }

        private bool LoseLocked(DateTime utcNow)
        {
            if (_state != TeamPitwallConnectionState.Connecting && _state != TeamPitwallConnectionState.Authenticating &&
                _state != TeamPitwallConnectionState.Connected) return false;
            _failures++;
            if (_failures >= MaximumFailures) { Enter(TeamPitwallConnectionState.Failed, utcNow); return true; }
            _retryAtUtc = utcNow.AddSeconds(DelaySeconds[Math.Min(_failures, DelaySeconds.Length) - 1]);
            Enter(TeamPitwallConnectionState.ReconnectDelay, utcNow);
            return true;
        }

        private void Enter(TeamPitwallConnectionState state, DateTime utcNow)
        {
            _state = state;
            _phaseStartedUtc = utcNow;
        }

        private string StatusText()
        {
            switch (_state)
            {
                case TeamPitwallConnectionState.WaitingForAccess: return "Wachten op Team Pitwall-toegang";
                case TeamPitwallConnectionState.Ready: return "Klaar om te verbinden";
                case TeamPitwallConnectionState.Connecting: return "Verbinden met de teamserver";
                case TeamPitwallConnectionState.Authenticating: return "Aanmelden bij de teamserver";
                case TeamPitwallConnectionState.Connected: return "LIVE";
                case TeamPitwallConnectionState.ReconnectDelay:
                    return "Verbinding weggevallen; nieuwe poging om " + _retryAtUtc.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + " UTC";
                case TeamPitwallConnectionState.Failed: return "Team Pitwall gestopt na vijf fouten; schakel opnieuw in";
                default: return "UIT";
            }
        }
    }

    public sealed class TeamPitwallConnectionSnapshot
    {
        public TeamPitwallConnectionSnapshot(TeamPitwallConnectionState state, string statusText)
        {
            State = state;
            StatusText = statusText ?? string.Empty;
        }

        public TeamPitwallConnectionState State { get; private set; }
        public string StatusText { get; private set; }
    }
}
