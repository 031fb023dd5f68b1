/*
 * Runs an end-to-end check of a local feed: after validating every argument, it opens two loopback
 * WebSocket transports on one endpoint, wraps each in a session controller with a pitwall or
 * driver identity, and waits for both to open and receive a Welcome. The driver then publishes one
 * data packet with sequence 1 and one cars packet with sequence 2, and after each publish the
 * pitwall must process the matching Feed message before the next step. The two Feed messages
 * received become the result. Each wait polls against its own 5000 ms budget, and the finally
 * block stops or closes whatever was created, whether the run passed or failed.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using DalroLia.V2.TeamPitwall.Transport.Preview;

namespace DalroLia.V2.TeamPitwall.Transport.Preview
{
    /// <summary>
    /// Runs both Preview clients against DalroLia's local channel.
    /// It uses temporary opaque accesses, sends sample profile packets, and checks
    /// that the pitwall receives them.
    /// </summary>
    public sealed class TeamPitwallLocalFeedProbe : ITeamPitwallLocalFeedProbe
    {
        /// <summary>
        /// EventId and CarId go into every identity and into both packet headers, so the sockets
        /// and the packets always name the same event and car.
        /// </summary>
        private const string EventId = "DalroLia-Live";
        private const string CarId = "46";
        /// <summary>
        /// Each wait uses this budget separately, and Run waits up to six times in sequence: two
        /// opens, two Welcomes and two Feeds. A slow run can therefore take about 30 seconds before
        /// failing.
        /// </summary>
        private const int TimeoutMilliseconds = 5000;

        /// <summary>
        /// Returns true only when both Feed messages arrive in order. On every false return, result
        /// is null and error holds a message.
        /// </summary>
        public bool Run(string endpoint, string teamId, string driverAccess, string pitwallAccess,
            double? speedKmh, double? fuelLitres, double? fuelPerLap, int? currentLap,
            string sessionType, double? sessionTimeLeftSeconds,
            double? lastLapSeconds, double? bestLapSeconds, out TeamPitwallLocalFeedResult result, out string error)
        {
            result = null;
            // Null optionals pass unchecked. The given values must fall in these ranges: speed 0
            // to 600, fuel 0 to 500, fuel per lap above 0 and up to 100, lap 0 to 100000, and time
            // left 0 to 604800 seconds (7 × 86400). The two accesses must differ ignoring case,
            // because Sha256 lowercases them, so "AB…" and "ab…" would hash to the same value.
            if (!SafeTeam(teamId) || !IsTemporaryAccess(driverAccess) || !IsTemporaryAccess(pitwallAccess) ||
                string.Equals(driverAccess, pitwallAccess, StringComparison.OrdinalIgnoreCase) ||
                (speedKmh.HasValue && (double.IsNaN(speedKmh.Value) || double.IsInfinity(speedKmh.Value) || speedKmh.Value < 0 || speedKmh.Value > 600)) ||
                (fuelLitres.HasValue && (double.IsNaN(fuelLitres.Value) || double.IsInfinity(fuelLitres.Value) || fuelLitres.Value < 0 || fuelLitres.Value > 500)) ||
                (fuelPerLap.HasValue && (double.IsNaN(fuelPerLap.Value) || double.IsInfinity(fuelPerLap.Value) || fuelPerLap.Value <= 0 || fuelPerLap.Value > 100)) ||
                (currentLap.HasValue && (currentLap.Value < 0 || currentLap.Value > 100000)) ||
                (!string.IsNullOrEmpty(sessionType) && !SafeSessionType(sessionType)) ||
                (sessionTimeLeftSeconds.HasValue && (double.IsNaN(sessionTimeLeftSeconds.Value) || double.IsInfinity(sessionTimeLeftSeconds.Value) || sessionTimeLeftSeconds.Value < 0 || sessionTimeLeftSeconds.Value > 604800)) ||
                !ValidOptionalLapTime(lastLapSeconds) || !ValidOptionalLapTime(bestLapSeconds))
            {
                // One message covers every validation failure, so the caller cannot tell which
                // argument was rejected.
                error = "Tijdelijke lokale testtoegang is ongeldig.";
                return false;
            }
            // These are declared outside the try so the finally block can release whatever was
            // created before an exception.
            LoopbackWebSocketTransport pitwallTransport = null;
            LoopbackWebSocketTransport driverTransport = null;
            TeamPitwallSessionController pitwall = null;
            TeamPitwallSessionController driver = null;
            try
            {
                driverTransport = new LoopbackWebSocketTransport(endpoint);
                pitwallTransport = new LoopbackWebSocketTransport(endpoint);
                driver = new TeamPitwallSessionController(driverTransport);
                pitwall = new TeamPitwallSessionController(pitwallTransport);
                DateTime now = DateTime.UtcNow;
                // Because of short-circuiting, the driver is not enabled if the pitwall fails to
                // enable. Any error text set by Enable is replaced by the fixed message.
                if (!pitwall.Enable(Identity(teamId, pitwallAccess, "preview-pitwall-46", TeamPitwallRole.Pitwall), now, out error) ||
                    !driver.Enable(Identity(teamId, driverAccess, "preview-driver-46", TeamPitwallRole.Driver), now, out error))
                { error = "Lokale DalroLia-testclients konden niet starten."; return false; }
                // The pitwall is opened and joined before the driver.
                if (!WaitForOpen(pitwallTransport) || !WaitForOpen(driverTransport) ||
                    !pitwall.NotifyTransportOpened(DateTime.UtcNow, out error) ||
                    !driver.NotifyTransportOpened(DateTime.UtcNow, out error) ||
                    !WaitForMessage(pitwall, TeamPitwallServerMessageType.Welcome, null, out error) ||
                    !WaitForMessage(driver, TeamPitwallServerMessageType.Welcome, null, out error))
                { error = "Lokale DalroLia-testclients kregen geen veilige verbinding."; return false; }

                long sequence = 1, packetTimestamp = UnixMilliseconds();
                // This flag is true only when no telemetry argument was supplied, and it decides
                // whether the optional fields get race sample values or stay empty.
                bool defaultRaceSample = !speedKmh.HasValue && !fuelLitres.HasValue && !fuelPerLap.HasValue &&
                    !currentLap.HasValue && string.IsNullOrWhiteSpace(sessionType) &&
                    !sessionTimeLeftSeconds.HasValue && !lastLapSeconds.HasValue && !bestLapSeconds.HasValue;
                // Tracing the defaults: with nothing supplied, the packet carries speed 247.5,
                // fuel 42.5, per lap 2.7, lap 12, "Race", 3600, 142.1 and 140.8. With only
                // speedKmh = 200, fuel and per lap become NaN, the lap is null, the session is
                // empty and the times are NaN. With only fuelLitres supplied, speed falls back to
                // 247.5 and per lap becomes NaN.
                if (!driver.TryPublish(TeamPitwallSocketDataType.Data, sequence, packetTimestamp,
                    DataPacket(teamId, driverAccess, sequence,
                        speedKmh.HasValue ? speedKmh.Value : 247.5, fuelLitres.HasValue ? fuelLitres.Value : speedKmh.HasValue ? double.NaN : 42.5,
                        fuelPerLap.HasValue ? fuelPerLap.Value : (speedKmh.HasValue || fuelLitres.HasValue) ? double.NaN : 2.7,
                        currentLap.HasValue ? currentLap : defaultRaceSample ? 12 : (int?)null,
                        !string.IsNullOrWhiteSpace(sessionType) ? sessionType.Trim() : defaultRaceSample ? "Race" : string.Empty,
                        sessionTimeLeftSeconds.HasValue ? sessionTimeLeftSeconds.Value : defaultRaceSample ? 3600.0 : double.NaN,
                        lastLapSeconds.HasValue ? lastLapSeconds.Value : defaultRaceSample ? 142.1 : double.NaN,
                        bestLapSeconds.HasValue ? bestLapSeconds.Value : defaultRaceSample ? 140.8 : double.NaN), out error))
                { error = "Lokale rijdertestdata kon niet worden verzonden."; return false; }
                TeamPitwallServerMessage telemetry;
                // On failure the error from WaitForMessage is kept as-is, unlike the publish
                // failures, which replace it.
                if (!WaitForMessage(pitwall, TeamPitwallServerMessageType.Feed, TeamPitwallSocketDataType.Data, out telemetry, out error)) return false;

                // Sequence 2 follows the data packet's sequence 1.
                long carsSequence = 2, carsTimestamp = UnixMilliseconds();
                if (!driver.TryPublish(TeamPitwallSocketDataType.Cars, carsSequence, carsTimestamp,
                    CarsPacket(teamId, driverAccess, carsSequence), out error))
                { error = "Lokale autolijst kon niet worden verzonden."; return false; }
                TeamPitwallServerMessage cars;
                if (!WaitForMessage(pitwall, TeamPitwallServerMessageType.Feed, TeamPitwallSocketDataType.Cars, out cars, out error)) return false;
                result = new TeamPitwallLocalFeedResult(telemetry, cars); error = string.Empty; return true;
            }
            catch { result = null; error = "De lokale serverfeedtest is veilig gestopt."; return false; }
            finally
            {
                DateTime stopTime = DateTime.UtcNow;
                // A controller that exists is stopped. Only a transport created without its
                // controller is closed directly, and the driver is always released before the
                // pitwall.
                if (driver != null) driver.Stop(stopTime); else if (driverTransport != null) driverTransport.Close();
                if (pitwall != null) pitwall.Stop(stopTime); else if (pitwallTransport != null) pitwallTransport.Close();
            }
        }
        /// <summary>
        /// Only access, nodeId and role vary between the two identities.
        /// </summary>
        internal static TeamPitwallSocketIdentity Identity(string teamId, string access, string nodeId, TeamPitwallRole role)
        { return new TeamPitwallSocketIdentity(EventId, teamId, CarId, access, nodeId, role); }
        internal static bool WaitForOpen(LoopbackWebSocketTransport transport)
        {
            // Waits up to five seconds for the transport to report Open.
            Stopwatch elapsed = Stopwatch.StartNew();
            while (elapsed.ElapsedMilliseconds < TimeoutMilliseconds)
            {
                if (transport.State == TeamPitwallTransportState.Open) return true;
                // A Faulted transport ends the wait at once instead of running out the timeout.
                // Every other state keeps polling every 10 ms.
                if (transport.State == TeamPitwallTransportState.Faulted) return false;
                System.Threading.Thread.Sleep(10);
            }
            return false;
        }
        /// <summary>
        /// This overload discards the matched message and is used for the Welcome waits.
        /// </summary>
        internal static bool WaitForMessage(TeamPitwallSessionController session, TeamPitwallServerMessageType expectedType, TeamPitwallSocketDataType? expectedDataType, out string error)
        {
            TeamPitwallServerMessage unused;
            return WaitForMessage(session, expectedType, expectedDataType, out unused, out error);
        }
        internal static bool WaitForMessage(TeamPitwallSessionController session, TeamPitwallServerMessageType expectedType, TeamPitwallSocketDataType? expectedDataType, out TeamPitwallServerMessage result, out string error)
        { return WaitForMessage(session, expectedType, expectedDataType, TimeoutMilliseconds, out result, out error); }
        /// <summary>
        /// When TryProcessNext returns false, nothing is ready yet and polling continues, unless
        /// the call also produced a tick error.
        /// </summary>
        internal static bool WaitForMessage(TeamPitwallSessionController session, TeamPitwallServerMessageType expectedType, TeamPitwallSocketDataType? expectedDataType, int timeoutMilliseconds, out TeamPitwallServerMessage result, out string error)
        {
            result = null; Stopwatch elapsed = Stopwatch.StartNew();
            while (elapsed.ElapsedMilliseconds < timeoutMilliseconds)
            {
                TeamPitwallServerMessage message = null; string tickError = null;
                if (session.TryProcessNext(DateTime.UtcNow, out message, out tickError))
                {
                    // The first message processed must be the expected one. Any other message, or
                    // a null one, ends the wait with failure rather than being skipped. So the
                    // pitwall must get WELCOME, then telemetry, then cars, with nothing in between.
                    if (message != null && message.Type == expectedType && (!expectedDataType.HasValue || message.DataType == expectedDataType.Value))
                    { result = message; error = string.Empty; return true; }
                    error = "De lokale server stuurde een onverwacht bericht."; return false;
                }
                // A non-empty tick error from the controller ends the wait immediately and is
                // passed through unchanged.
                if (!string.IsNullOrEmpty(tickError)) { error = tickError; return false; }
                System.Threading.Thread.Sleep(10);
            }
            // Reached only when no message and no tick error appeared within the budget.
            error = "De lokale serverfeed kwam niet op tijd terug."; return false;
        }
        /// <summary>
        /// Builds one pipe-joined line. Text fields are Base64-encoded, and doubles use invariant
        /// culture with at most three decimals, so 247.5 becomes "247.5" and NaN becomes "NaN". The
        /// access itself is never sent, only its SHA-256 hex. A null currentLap is sent as the
        /// Base64 of an empty string.
        /// </summary>
        internal static string DataPacket(string teamId, string access, long sequence, double speedKmh, double fuelLitres, double fuelPerLap, int? currentLap, string sessionType, double sessionTimeLeftSeconds, double lastLapSeconds, double bestLapSeconds)
        {
            return string.Join("|", new string[] {
                "DATA","1",EventId,teamId,CarId,Sha256(access),"preview-driver-46",
                sequence.ToString(CultureInfo.InvariantCulture),DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture),
                B64("Alex Demo"),B64("Spa-Francorchamps"),B64("Porsche 911 LMGT3"),B64(sessionType),"1","1",
                speedKmh.ToString("0.###",CultureInfo.InvariantCulture),"8100",B64("6"),fuelLitres.ToString("0.###",CultureInfo.InvariantCulture),
                fuelPerLap.ToString("0.###",CultureInfo.InvariantCulture),sessionTimeLeftSeconds.ToString("0.###",CultureInfo.InvariantCulture),
                lastLapSeconds.ToString("0.###",CultureInfo.InvariantCulture),bestLapSeconds.ToString("0.###",CultureInfo.InvariantCulture),"25","-0.12","0","0",B64("4"),B64("3"),
                B64(currentLap.HasValue ? currentLap.Value.ToString(CultureInfo.InvariantCulture) : string.Empty),
                B64("2"),B64("1"),"53.5"});
        }
        /// <summary>
        /// The header repeats DataPacket's first nine fields with "CARS" as the type. Two fixed
        /// comma-separated rows with Base64 text columns are joined by ';', and the first row's car
        /// column uses CarId.
        /// </summary>
        internal static string CarsPacket(string teamId, string access, long sequence)
        {
            string row1 = string.Join(",", new string[] {B64("Alex Demo"),B64("Demo Racing"),B64("Porsche 911 LMGT3"),B64(CarId),"3","2","12","142.1","140.8","8.4","42.5","0","1"});
            string row2 = string.Join(",", new string[] {B64("Robin Demo"),B64("Demo Racing"),B64("Porsche 911 LMGT3"),B64("47"),"4","3","12","143.0","141.2","10.1","41.9","0","0"});
            return string.Join("|", new string[] {"CARS","1",EventId,teamId,CarId,Sha256(access),"preview-driver-46",
                sequence.ToString(CultureInfo.InvariantCulture),DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture),row1 + ";" + row2});
        }
        /// <summary>
        /// Lowercases the value before hashing, so both hex cases give one digest. Each of the 32
        /// hash bytes becomes two lowercase hex chars, 64 in total. The input and hash buffers are
        /// cleared even if hashing throws.
        /// </summary>
        private static string Sha256(string value)
        {
            byte[] bytes=Encoding.ASCII.GetBytes(value.ToLowerInvariant()); byte[] hash=null;
            try{using(var sha=SHA256.Create()){hash=sha.ComputeHash(bytes);}var builder=new StringBuilder(hash.Length*2);for(int i=0;i<hash.Length;i++){builder.Append(hash[i].ToString("x2",CultureInfo.InvariantCulture));}return builder.ToString();}
            finally{Array.Clear(bytes,0,bytes.Length);if(hash!=null)Array.Clear(hash,0,hash.Length);}
        }
        /// <summary>
        /// A null value encodes as the Base64 of an empty string.
        /// </summary>
        private static string B64(string value){ return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? string.Empty)); }
        /// <summary>
        /// The cast truncates fractional milliseconds rather than rounding.
        /// </summary>
        internal static long UnixMilliseconds(){DateTime epoch=new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc);return (long)(DateTime.UtcNow-epoch).TotalMilliseconds;}
        /// <summary>
        /// Accepts "Team-Enduro" followed by digits only, since NumberStyles.None rejects signs and
        /// spaces, with a value of 1 to 10. So "Team-Enduro07" passes, while "Team-Enduro11" and a
        /// bare "Team-Enduro" fail.
        /// </summary>
        internal static bool SafeTeam(string value){int number;return value!=null&&value.StartsWith("Team-Enduro",StringComparison.Ordinal)&&int.TryParse(value.Substring("Team-Enduro".Length),NumberStyles.None,CultureInfo.InvariantCulture,out number)&&number>=1&&number<=10;}
        // Session labels are display metadata, not command text. Constrain that
        // input before it is transmitted so a line break or field separator
        // cannot alter the packet layout.
        internal static bool SafeSessionType(string value)
        {
            // The length check runs on the trimmed value, which matches the trimmed value Run
            // sends. A whitespace-only label therefore fails here and is rejected by Run's
            // validation.
            value=(value??string.Empty).Trim(); if(value.Length<1||value.Length>40)return false;
            // char.IsControl covers carriage return, line feed and tab.
            for(int i=0;i<value.Length;i++){ if(char.IsControl(value[i])||value[i]=='|') return false; }
            return true;
        }
        private static bool ValidOptionalLapTime(double? value)
        {
            // Lap times must be above zero and at most 86400 seconds, so zero is rejected and null
            // is allowed.
            return !value.HasValue || (!double.IsNaN(value.Value) && !double.IsInfinity(value.Value) &&
                value.Value > 0 && value.Value <= 86400);
        }
        internal static bool IsTemporaryAccess(string value)
        {
            // Requires exactly 64 hex characters in either case. The case difference is later
            // erased by Sha256's lowercasing.
            if(string.IsNullOrEmpty(value)||value.Length!=64) return false;
            for(int i=0;i<value.Length;i++){ char c=value[i]; if(!((c>='0'&&c<='9')||(c>='a'&&c<='f')||(c>='A'&&c<='F'))) return false; }
            return true;
        }
    }
}
