/*
 * Parses and validates the pipe-delimited team packets DATA and CARS against an expected team
 * identity. Both parsers first call TryHeader, which splits the packet on '|' and checks the type,
 * protocol version, event, team, token hash and source ids. They then call TryHeaderNumbers to
 * read the sequence from field 7 and the timestamp from field 8. Text fields are Base64-encoded
 * UTF-8 with length caps, and numbers are parsed with the invariant culture. DATA packets grow
 * through optional extension groups chosen by field count, and any group that is absent leaves
 * NaN, empty strings or defaults. IsFeedFresh judges whether a feed's last receipt falls within a
 * fixed expiry window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DalroLia.V2.TeamPitwall
{
/// <summary>
/// One car row decoded from a CARS packet; the internal setters mean only code in this assembly
/// fills it.
/// </summary>
public sealed class TeamCarFrame
{
public string Name { get; internal set; }
public string TeamName { get; internal set; }
public string CarName { get; internal set; }
/// <summary>
/// Empty when the car row has 13 cells; set only from a 14th cell.
/// </summary>
public string ClassName { get; internal set; }
public string CarNumber { get; internal set; }
/// <summary>
/// Position, PositionInClass and CurrentLap come through TryNonNegativeInt, so they are never
/// negative.
/// </summary>
public int Position { get; internal set; }
public int PositionInClass { get; internal set; }
public int CurrentLap { get; internal set; }
/// <summary>
/// The lap times, gap and track position pass only TryDouble, so any finite value or NaN is
/// accepted, with no range check.
/// </summary>
public double LastLapSeconds { get; internal set; }
public double BestLapSeconds { get; internal set; }
public double GapToLeader { get; internal set; }
public double TrackPositionPercent { get; internal set; }
public bool InPit { get; internal set; }
public bool IsPlayer { get; internal set; }
}

/// <summary>
/// One decoded CARS packet: the sender's header values plus its car rows.
/// </summary>
public sealed class TeamCarsFrame
{
public string SourceCarId { get; internal set; }
public string SourceNodeId { get; internal set; }
/// <summary>
/// Sequence and TimestampTicks are read from header fields 7 and 8 and are never negative.
/// </summary>
public long Sequence { get; internal set; }
public long TimestampTicks { get; internal set; }
/// <summary>
/// An empty array, not null, when the packet's car field is empty.
/// </summary>
public TeamCarFrame[] Cars { get; internal set; }
}

public static class TeamPitwallProtocolV1
{
/// <summary>
/// Compared as the invariant string "1" against header field 1.
/// </summary>
public const int ProtocolVersion = 1;
/// <summary>
/// Checked against the UTF-8 byte count, not the character count: 524288 bytes.
/// </summary>
public const int MaximumPacketBytes = 512 * 1024;
/// <summary>
/// Caps the number of car rows, and TryHeader also uses it as the maximum length of the source car
/// id in field 4.
/// </summary>
public const int MaximumCars = 64;
/// <summary>
/// TryDecode limits the Base64 input to 1024 characters and the decoded text to 256 characters.
/// </summary>
public const int MaximumEncodedTextCharacters = 1024;
public const int MaximumDecodedTextCharacters = 256;
/// <summary>
/// Used by IsFeedFresh; a gap of exactly 3000 ms still counts as fresh.
/// </summary>
public const int FeedExpiryMilliseconds = 3000;

/// <summary>
/// Fields 0–8 form the header and 9–32 the core telemetry; each later group is read only when the
/// packet is long enough to hold it. On any failure frame stays null and error gets a message.
/// </summary>
public static bool TryParseData(string packet, TeamPitwallIdentity expected, out TeamTelemetryFrame frame, out string error)
{
frame = null;
// 33 is the minimum: 9 header fields plus 24 core fields.
string[] fields; if (!TryHeader(packet, "DATA", 33, expected, out fields, out error)) return false;
string driver, track, car, session, gear, tractionControl, absLevel, currentLap, tractionControlCut, tractionControlSlip;
bool gameRunning, liveTelemetry, pitLimiter, inPit;
double speed, rpm, fuel, perLap, sessionTimeLeft, last, best, remaining, delta, bias;
// The || chain stops at the first bad field, and every core failure gets the same message.
if (!TryDecode(fields[9], out driver) || !TryDecode(fields[10], out track) || !TryDecode(fields[11], out car) || !TryDecode(fields[12], out session) || !TryBoolean(fields[13], out gameRunning) || !TryBoolean(fields[14], out liveTelemetry) || !TryDouble(fields[15], out speed) || !TryDouble(fields[16], out rpm) || !TryDecode(fields[17], out gear) || !TryDouble(fields[18], out fuel) || !TryDouble(fields[19], out perLap) || !TryDouble(fields[20], out sessionTimeLeft) || !TryDouble(fields[21], out last) || !TryDouble(fields[22], out best) || !TryDouble(fields[23], out remaining) || !TryDouble(fields[24], out delta) || !TryBoolean(fields[25], out pitLimiter) || !TryBoolean(fields[26], out inPit) || !TryDecode(fields[27], out tractionControl) || !TryDecode(fields[28], out absLevel) || !TryDecode(fields[29], out currentLap) || !TryDecode(fields[30], out tractionControlCut) || !TryDecode(fields[31], out tractionControlSlip) || !TryDouble(fields[32], out bias)) { error = "DATA bevat een ongeldig of te groot veld."; return false; }
// The header numbers are checked only after the core fields have parsed.
long sequence, ticks; if (!TryHeaderNumbers(fields, out sequence, out ticks)) { error = "DATA heeft een ongeldige volgorde of tijdstempel."; return false; }
// Extension values start as NaN, so a group the packet lacks is distinguishable from a reported
// zero.
double airTemperature = double.NaN, roadTemperature = double.NaN, rainChance = double.NaN, windSpeed = double.NaN, energyPercent = double.NaN, energyPerLap = double.NaN, energyLapsRemaining = double.NaN, sector1Last = double.NaN, sector2Last = double.NaN, sector3Last = double.NaN, sector1Best = double.NaN, sector2Best = double.NaN, sector3Best = double.NaN, brakeFrontLeft = double.NaN, brakeFrontRight = double.NaN, brakeRearLeft = double.NaN, brakeRearRight = double.NaN, tyreTemperatureFrontLeft = double.NaN, tyreTemperatureFrontRight = double.NaN, tyreTemperatureRearLeft = double.NaN, tyreTemperatureRearRight = double.NaN, tyrePressureFrontLeft = double.NaN, tyrePressureFrontRight = double.NaN, tyrePressureRearLeft = double.NaN, tyrePressureRearRight = double.NaN, tyreWearFrontLeftRaw = double.NaN, tyreWearFrontRightRaw = double.NaN, tyreWearRearLeftRaw = double.NaN, tyreWearRearRightRaw = double.NaN, damagePercent = double.NaN, engineerFuelLaps = double.NaN, engineerEnergyLaps = double.NaN, engineerRaceLaps = double.NaN, stintLaps = double.NaN, windowReferenceLapSeconds = double.NaN, fuelLockAmount = double.NaN, fuelLockLitres = double.NaN, fuelLockAddLitres = double.NaN, fuelLockVirtualEnergyPercent = double.NaN, fuelLockReservePercent = double.NaN, maximumFuel = double.NaN, lmuEstimateTotal = double.NaN, lmuEstimateNormal = double.NaN, lmuEstimateDamage = double.NaN, lmuEstimatePenalty = double.NaN, fuelUsageMultiplier = double.NaN, tyreWearMultiplier = double.NaN;
string trackGrip = string.Empty, sessionStatus = string.Empty, forecast = string.Empty, tyrePressureUnit = string.Empty, engineerState = string.Empty, engineerStrategyStatus = string.Empty, engineerStrategyDetail = string.Empty, engineerPitWindowStatus = string.Empty, engineerPitWindowState = string.Empty, engineerPitWindowLimitingResource = string.Empty, engineerFuelLockState = string.Empty, engineerBrakeState = string.Empty, engineerTyreState = string.Empty, engineerTyreAttentionWheel = string.Empty, engineerTyreFrontLeftStatus = string.Empty, engineerTyreFrontRightStatus = string.Empty, engineerTyreRearLeftStatus = string.Empty, engineerTyreRearRightStatus = string.Empty, fuelLockStatus = string.Empty;
bool? verifiedState = null;
// When the track map field is absent, the frame gets an empty point array and CurrentSector stays
// -1.
TeamTrackMapPoint[] trackMapPoints = new TeamTrackMapPoint[0];
int sector = -1;
// This group is read only when all of fields 33–64 exist; a packet with 34 to 64 fields skips it
// and keeps the defaults. The sector number is parsed with no range check.
if (fields.Length >= 65 && (!TryDouble(fields[33], out airTemperature) || !TryDouble(fields[34], out roadTemperature) || !TryDouble(fields[35], out rainChance) || !TryDouble(fields[36], out windSpeed) || !TryDecode(fields[37], out trackGrip) || !TryDecode(fields[38], out sessionStatus) || !TryDecode(fields[39], out forecast) || !int.TryParse(fields[40], NumberStyles.Integer, CultureInfo.InvariantCulture, out sector) || !TryDouble(fields[41], out sector1Last) || !TryDouble(fields[42], out sector2Last) || !TryDouble(fields[43], out sector3Last) || !TryDouble(fields[44], out sector1Best) || !TryDouble(fields[45], out sector2Best) || !TryDouble(fields[46], out sector3Best) || !TryDouble(fields[47], out brakeFrontLeft) || !TryDouble(fields[48], out brakeFrontRight) || !TryDouble(fields[49], out brakeRearLeft) || !TryDouble(fields[50], out brakeRearRight) || !TryDouble(fields[51], out tyreTemperatureFrontLeft) || !TryDouble(fields[52], out tyreTemperatureFrontRight) || !TryDouble(fields[53], out tyreTemperatureRearLeft) || !TryDouble(fields[54], out tyreTemperatureRearRight) || !TryDecode(fields[55], out tyrePressureUnit) || !TryDouble(fields[56], out tyrePressureFrontLeft) || !TryDouble(fields[57], out tyrePressureFrontRight) || !TryDouble(fields[58], out tyrePressureRearLeft) || !TryDouble(fields[59], out tyrePressureRearRight) || !TryDouble(fields[60], out tyreWearFrontLeftRaw) || !TryDouble(fields[61], out tyreWearFrontRightRaw) || !TryDouble(fields[62], out tyreWearRearLeftRaw) || !TryDouble(fields[63], out tyreWearRearRightRaw) || !TryDouble(fields[64], out damagePercent))) { error = "DATA-uitbreiding bevat een ongeldig veld."; return false; }
// Engineer group, fields 65–73, read only when the packet has at least 74 fields.
if (fields.Length >= 74 && (!TryDecode(fields[65], out engineerState) || !TryDecode(fields[66], out engineerPitWindowStatus) || !TryDecode(fields[67], out engineerPitWindowState) || !TryDecode(fields[68], out engineerBrakeState) || !TryDecode(fields[69], out engineerTyreState) || !TryDecode(fields[70], out engineerTyreAttentionWheel) || !TryDouble(fields[71], out engineerFuelLaps) || !TryDouble(fields[72], out engineerEnergyLaps) || !TryDouble(fields[73], out engineerRaceLaps))) { error = "DATA Engineer-uitbreiding bevat een ongeldig veld."; return false; }
// The track map uses TryDecodeLarge, because its geometry can exceed TryDecode's 256-character
// cap, and the decoded text must then pass TryTrackMapGeometry.
if (fields.Length >= 75) { string encodedTrackMap; if (!TryDecodeLarge(fields[74], out encodedTrackMap) || !TryTrackMapGeometry(encodedTrackMap, out trackMapPoints)) { error = "DATA-trackmapuitbreiding bevat een ongeldig veld."; return false; } }
// Per-wheel tyre status texts, fields 75–78.
if (fields.Length >= 79 && (!TryDecode(fields[75], out engineerTyreFrontLeftStatus) || !TryDecode(fields[76], out engineerTyreFrontRightStatus) || !TryDecode(fields[77], out engineerTyreRearLeftStatus) || !TryDecode(fields[78], out engineerTyreRearRightStatus))) { error = "DATA bandenstatusuitbreiding bevat een ongeldig veld."; return false; }
// Strategy group, fields 79–94, read only when the packet has at least 95 fields.
if (fields.Length >= 95)
{
bool engineerFuelLockVerified = false;
// Field 93 may be empty; only a non-empty value must be "0" or "1".
if (!TryDouble(fields[79], out energyPercent) || !TryDouble(fields[80], out energyPerLap) || !TryDouble(fields[81], out energyLapsRemaining) || !TryDecode(fields[82], out engineerStrategyStatus) || !TryDecode(fields[83], out engineerStrategyDetail) || !TryDecode(fields[84], out engineerPitWindowLimitingResource) || !TryDouble(fields[85], out stintLaps) || !TryDouble(fields[86], out windowReferenceLapSeconds) || !TryDecode(fields[87], out engineerFuelLockState) || !TryDouble(fields[88], out fuelLockAmount) || !TryDouble(fields[89], out fuelLockLitres) || !TryDouble(fields[90], out fuelLockAddLitres) || !TryDouble(fields[91], out fuelLockVirtualEnergyPercent) || !TryDouble(fields[92], out fuelLockReservePercent) || (!String.IsNullOrEmpty(fields[93]) && !TryBoolean(fields[93], out engineerFuelLockVerified)) || !TryDecode(fields[94], out fuelLockStatus)) { error = "DATA strategie-uitbreiding bevat een ongeldig veld."; return false; }
// verifiedState stays null for an empty field 93, so the frame holds three states: unknown, false
// or true.
if (!String.IsNullOrEmpty(fields[93])) verifiedState = engineerFuelLockVerified;
}
// Without field 95, MaxFuelLitres stays NaN.
if (fields.Length >= 96 && !TryDouble(fields[95], out maximumFuel)) { error = "DATA maximumbrandstof bevat een ongeldig veld."; return false; }
// Defaults to 0 when absent; a negative value is rejected.
int totalLaps = 0; if (fields.Length >= 97 && (!int.TryParse(fields[96], NumberStyles.Integer, CultureInfo.InvariantCulture, out totalLaps) || totalLaps < 0)) { error = "DATA totaal aantal ronden bevat een ongeldig veld."; return false; }
string lmuStrategyHistory = string.Empty, lmuPlanningModel = string.Empty;
// Unlike the earlier groups, a partial LMU group is an error: a packet of 98 to 101 fields fails
// instead of falling back to defaults.
if (fields.Length > 97 && fields.Length < 102) { error = "DATA LMU-strategieuitbreiding is onvolledig."; return false; }
// The history is capped at 4096 decoded characters, below TryDecodeLarge's own 16 KB byte limit.
if (fields.Length >= 102 && (!TryDecodeLarge(fields[97], out lmuStrategyHistory) || lmuStrategyHistory.Length > 4096 || !TryDouble(fields[98], out lmuEstimateTotal) || !TryDouble(fields[99], out lmuEstimateNormal) || !TryDouble(fields[100], out lmuEstimateDamage) || !TryDouble(fields[101], out lmuEstimatePenalty))) { error = "DATA LMU-strategieuitbreiding bevat een ongeldig veld."; return false; }
// Exactly 103 fields means only one of the two multipliers arrived, which is rejected.
if (fields.Length == 103) { error = "DATA verbruiksfactoruitbreiding is onvolledig."; return false; }
// A multiplier must be -1 or lie within 0..10. For example, 1.5 and -1 pass, while -0.5, 12 and a
// sent NaN fail. When the packet is too short to carry them, they stay NaN.
if (fields.Length >= 104 && (!TryDouble(fields[102], out fuelUsageMultiplier) || !TryDouble(fields[103], out tyreWearMultiplier) || InvalidOptionalUsageMultiplier(fuelUsageMultiplier) || InvalidOptionalUsageMultiplier(tyreWearMultiplier))) { error = "DATA verbruiksfactoruitbreiding bevat een ongeldig veld."; return false; }
if (fields.Length >= 105 && (!TryDecodeLarge(fields[104], out lmuPlanningModel) || lmuPlanningModel.Length > 4096)) { error = "DATA LMU-planningsmodel bevat een ongeldig veld."; return false; }
// The source ids come from header fields 4 and 6; the token hash in field 5 is only checked, never
// copied.
frame = new TeamTelemetryFrame { SourceCarId=fields[4], SourceNodeId=fields[6], Sequence=sequence, TimestampTicks=ticks, DriverName=driver, TrackName=track, CarName=car, SessionType=session, GameRunning=gameRunning, LiveTelemetry=liveTelemetry, SpeedKmh=speed, Rpm=rpm, Gear=gear, FuelLitres=fuel, MaxFuelLitres=maximumFuel, FuelPerLap=perLap, VirtualEnergyPercent=energyPercent, VirtualEnergyPerLap=energyPerLap, VirtualEnergyLapsRemaining=energyLapsRemaining, SessionTimeLeftSeconds=sessionTimeLeft, LastLapSeconds=last, BestLapSeconds=best, RemainingLaps=remaining, DeltaSeconds=delta, PitLimiterOn=pitLimiter, InPitLane=inPit, TractionControl=tractionControl, AbsLevel=absLevel, CurrentLap=currentLap, TotalLaps=totalLaps, LmuStrategyHistory=lmuStrategyHistory, LmuStrategyEstimateTotalSeconds=lmuEstimateTotal, LmuStrategyEstimateNormalSeconds=lmuEstimateNormal, LmuStrategyEstimateDamageSeconds=lmuEstimateDamage, LmuStrategyEstimatePenaltySeconds=lmuEstimatePenalty, FuelUsageMultiplier=fuelUsageMultiplier, TyreWearMultiplier=tyreWearMultiplier, LmuPlanningModel=lmuPlanningModel, TractionControlCut=tractionControlCut, TractionControlSlip=tractionControlSlip, BrakeBiasPercent=bias, AirCelsius=airTemperature, RoadCelsius=roadTemperature, RainPercent=rainChance, WindKmh=windSpeed, TrackGrip=trackGrip, SessionStatus=sessionStatus, WeatherForecast=forecast, CurrentSector=sector, Sector1LastSeconds=sector1Last, Sector2LastSeconds=sector2Last, Sector3LastSeconds=sector3Last, Sector1BestSeconds=sector1Best, Sector2BestSeconds=sector2Best, Sector3BestSeconds=sector3Best, BrakeFrontLeftC=brakeFrontLeft, BrakeFrontRightC=brakeFrontRight, BrakeRearLeftC=brakeRearLeft, BrakeRearRightC=brakeRearRight, TyreTemperatureFrontLeftC=tyreTemperatureFrontLeft, TyreTemperatureFrontRightC=tyreTemperatureFrontRight, TyreTemperatureRearLeftC=tyreTemperatureRearLeft, TyreTemperatureRearRightC=tyreTemperatureRearRight, TyrePressureUnit=tyrePressureUnit, TyrePressureFrontLeft=tyrePressureFrontLeft, TyrePressureFrontRight=tyrePressureFrontRight, TyrePressureRearLeft=tyrePressureRearLeft, TyrePressureRearRight=tyrePressureRearRight, TyreWearFrontLeftRaw=tyreWearFrontLeftRaw, TyreWearFrontRightRaw=tyreWearFrontRightRaw, TyreWearRearLeftRaw=tyreWearRearLeftRaw, TyreWearRearRightRaw=tyreWearRearRightRaw, DamagePercent=damagePercent, EngineerStrategyState=engineerState, EngineerStrategyStatus=engineerStrategyStatus, EngineerStrategyDetail=engineerStrategyDetail, EngineerPitWindowStatus=engineerPitWindowStatus, EngineerPitWindowState=engineerPitWindowState, EngineerPitWindowLimitingResource=engineerPitWindowLimitingResource, EngineerPitWindowStintLaps=stintLaps, EngineerPitWindowReferenceLapSeconds=windowReferenceLapSeconds, EngineerFuelLockState=engineerFuelLockState, EngineerFuelLockTargetPercent=fuelLockAmount, EngineerFuelLockTargetLitres=fuelLockLitres, EngineerFuelLockAddLitres=fuelLockAddLitres, EngineerFuelLockVirtualEnergyPercent=fuelLockVirtualEnergyPercent, EngineerFuelLockReservePercent=fuelLockReservePercent, EngineerFuelLockVerified=verifiedState, EngineerFuelLockStatus=fuelLockStatus, EngineerBrakeState=engineerBrakeState, EngineerTyreState=engineerTyreState, EngineerTyreAttentionWheel=engineerTyreAttentionWheel, EngineerTyreFrontLeftStatus=engineerTyreFrontLeftStatus, EngineerTyreFrontRightStatus=engineerTyreFrontRightStatus, EngineerTyreRearLeftStatus=engineerTyreRearLeftStatus, EngineerTyreRearRightStatus=engineerTyreRearRightStatus, EngineerFuelLapsRemaining=engineerFuelLaps, EngineerEnergyLapsRemaining=engineerEnergyLaps, EngineerRaceLapsRemaining=engineerRaceLaps, TrackMapPoints=trackMapPoints };
error = String.Empty; return true;
}

/// <summary>
/// On failure, cars is an empty array rather than null, while error carries the reason.
/// </summary>
public static bool TryParseCars(string packet, TeamPitwallIdentity expected, out TeamCarFrame[] cars, out string error)
{
TeamCarsFrame frame; if (!TryParseCarsFrame(packet, expected, out frame, out error)) { cars = new TeamCarFrame[0]; return false; }
cars = frame.Cars; return true;
}

/// <summary>
/// 10 fields are required: 9 header fields plus the car list in field 9.
/// </summary>
public static bool TryParseCarsFrame(string packet, TeamPitwallIdentity expected, out TeamCarsFrame frame, out string error)
{
frame = null;
string[] fields; if (!TryHeader(packet, "CARS", 10, expected, out fields, out error)) return false;
long sequence, ticks; if (!TryHeaderNumbers(fields, out sequence, out ticks)) { error = "CARS heeft een ongeldige volgorde of tijdstempel."; return false; }
// An empty car field is a valid frame with zero cars.
if (string.IsNullOrEmpty(fields[9])) { frame = new TeamCarsFrame { SourceCarId=fields[4], SourceNodeId=fields[6], Sequence=sequence, TimestampTicks=ticks, Cars=new TeamCarFrame[0] }; error = String.Empty; return true; }
// Rows are separated by ';', so 65 rows fail. A trailing ';' yields an empty row, and that row
// then fails the cell count check.
string[] encoded = fields[9].Split(';'); if (encoded.Length > MaximumCars) { error = "CARS overschrijdt de grens van 64 auto's."; return false; }
var result = new List<TeamCarFrame>();
foreach (string item in encoded)
{
// Each row has 13 comma-separated cells, with an optional 14th for the class name.
string[] part = item.Split(','); if (part.Length != 13 && part.Length != 14) { error = "CARS bevat een onvolledige autoregel."; return false; }
string name, team, carName, className=string.Empty, number; int position, classPosition, lap; double last, best, gap, track; bool inPit, player;
// Cell order: name, team, car, number, position, class position, lap, last, best, gap, track
// position, in pit, player, then the optional class.
if (!TryDecode(part[0], out name) || !TryDecode(part[1], out team) || !TryDecode(part[2], out carName) || !TryDecode(part[3], out number) || !TryNonNegativeInt(part[4], out position) || !TryNonNegativeInt(part[5], out classPosition) || !TryNonNegativeInt(part[6], out lap) || !TryDouble(part[7], out last) || !TryDouble(part[8], out best) || !TryDouble(part[9], out gap) || !TryDouble(part[10], out track) || !TryBoolean(part[11], out inPit) || !TryBoolean(part[12], out player) || (part.Length == 14 && !TryDecode(part[13], out className))) { error = "CARS bevat een ongeldig of te groot autoveld."; return false; }
result.Add(new TeamCarFrame { Name=name, TeamName=team, CarName=carName, ClassName=className, CarNumber=number, Position=position, PositionInClass=classPosition, CurrentLap=lap, LastLapSeconds=last, BestLapSeconds=best, GapToLeader=gap, TrackPositionPercent=track, InPit=inPit, IsPlayer=player });
}
frame = new TeamCarsFrame { SourceCarId=fields[4], SourceNodeId=fields[6], Sequence=sequence, TimestampTicks=ticks, Cars=result.ToArray() };
error = String.Empty; return true;
}

/// <summary>
/// DateTime.MinValue means nothing has been received yet, and a clock that reads earlier than the
/// receipt time counts as stale. Example: a receipt at 10:00:00.000 is fresh at 10:00:03.000 and
/// stale at 10:00:03.001.
/// </summary>
public static bool IsFeedFresh(DateTime receivedUtc, DateTime nowUtc)
{
if (receivedUtc == DateTime.MinValue || nowUtc < receivedUtc) return false;
return (nowUtc - receivedUtc) <= TimeSpan.FromMilliseconds(FeedExpiryMilliseconds);
}

/// <summary>
/// Validates the expected identity, the packet size and every header field before a parser looks at
/// any body field. On failure, fields is an empty array.
/// </summary>
private static bool TryHeader(string packet, string expectedType, int minimumFields, TeamPitwallIdentity expected, out string[] fields, out string error)
{
fields = new string[0];
// The expected identity is checked first, so a null or malformed identity rejects every packet.
if (expected == null || !SafeIdentifier(expected.EventId, 128) || !SafeIdentifier(expected.TeamId, 128) || !IsSha256(expected.TokenHash)) { error = "Verwachte teamidentiteit is ongeldig."; return false; }
// The size is measured in UTF-8 bytes, so multi-byte characters count more than once.
if (string.IsNullOrEmpty(packet) || Encoding.UTF8.GetByteCount(packet) > MaximumPacketBytes) { error = "Teampakket ontbreekt of is te groot."; return false; }
fields = packet.Split('|');
// The type and the version must match exactly.
if (fields.Length < minimumFields || fields[0] != expectedType || fields[1] != ProtocolVersion.ToString(CultureInfo.InvariantCulture)) { error = "Teampakkettype of protocolversie is ongeldig."; return false; }
// Event and team ids are compared case-sensitively, but the hex token hash ignores case.
if (!string.Equals(fields[2], expected.EventId, StringComparison.Ordinal) || !string.Equals(fields[3], expected.TeamId, StringComparison.Ordinal) || !string.Equals(fields[5], expected.TokenHash, StringComparison.OrdinalIgnoreCase)) { error = "Teampakket hoort niet bij deze teamkamer."; return false; }
// The source car id may have at most 64 characters, and the node id at most 128.
if (!SafeIdentifier(fields[4], MaximumCars) || !SafeIdentifier(fields[6], 128) || !IsSha256(fields[5])) { error = "Teampakketbron is ongeldig."; return false; }
error = String.Empty; return true;
}

/// <summary>
/// NumberStyles.None allows digits only, so signs, whitespace and separators all fail.
/// </summary>
private static bool TryHeaderNumbers(string[] fields, out long sequence, out long timestamp)
{
sequence=0; timestamp=0;
return long.TryParse(fields[7], NumberStyles.None, CultureInfo.InvariantCulture, out sequence) && sequence >= 0 && long.TryParse(fields[8], NumberStyles.None, CultureInfo.InvariantCulture, out timestamp) && timestamp >= 0;
}
/// <summary>
/// Null input and Base64 longer than 1024 characters fail. CR and LF become spaces and the result
/// is trimmed, so decoded text is always a single line. An empty input decodes to an empty string
/// and succeeds.
/// </summary>
private static bool TryDecode(string value, out string decoded)
{
decoded = string.Empty; if (value == null || value.Length > MaximumEncodedTextCharacters) return false;
try { byte[] bytes = Convert.FromBase64String(value); decoded = Encoding.UTF8.GetString(bytes).Replace("\r"," ").Replace("\n"," ").Trim(); return decoded.Length <= MaximumDecodedTextCharacters; }
catch (FormatException) { return false; }
}
/// <summary>
/// Allows up to 24 KB of Base64 and 16 KB of decoded bytes. CR or LF are rejected rather than
/// replaced, and no trimming is done.
/// </summary>
private static bool TryDecodeLarge(string value, out string decoded)
{
decoded = string.Empty;
if (value == null || value.Length > 24 * 1024) return false;
try { byte[] bytes = Convert.FromBase64String(value); if (bytes.Length > 16 * 1024) return false; decoded = Encoding.UTF8.GetString(bytes); return decoded.IndexOf('\r') < 0 && decoded.IndexOf('\n') < 0; }
catch (FormatException) { return false; }
}
/// <summary>
/// An empty string gives no points and succeeds. Otherwise the text must hold 24 to 160
/// ';'-separated rows, each "x,y,sector,progress" within the bounds checked below; one bad row
/// rejects the whole map.
/// </summary>
private static bool TryTrackMapGeometry(string value, out TeamTrackMapPoint[] points)
{
points = new TeamTrackMapPoint[0]; if (String.IsNullOrEmpty(value)) return true; string[] rows = value.Split(';'); if (rows.Length < 24 || rows.Length > 160) return false;
var parsed = new List<TeamTrackMapPoint>();
foreach (string row in rows) {
string[] cells = row.Split(','); double x, y, progress; int sector;
// Allowed ranges: x in 0..332, y in 0..292, sector in 0..3, progress in 0..1, all inclusive.
if (cells.Length != 4 || !TryDouble(cells[0], out x) || !TryDouble(cells[1], out y) || !int.TryParse(cells[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out sector) || !TryDouble(cells[3], out progress) || x < 0d || x > 332d || y < 0d || y > 292d || sector < 0 || sector > 3 || progress < 0d || progress > 1d) return false;
parsed.Add(new TeamTrackMapPoint { X=x, Y=y, Sector=sector, Progress=progress });
}
points = parsed.ToArray(); return true;
}
/// <summary>
/// Uses the invariant culture with NumberStyles.Float, which allows a sign, a decimal point, an
/// exponent and surrounding whitespace. Infinity is rejected.
/// </summary>
private static bool TryDouble(string value, out double parsed){ if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)) return false; return !double.IsInfinity(parsed); }
/// <summary>
/// -1 is accepted as a special value alongside the 0..10 range.
/// </summary>
private static bool InvalidOptionalUsageMultiplier(double value){ return double.IsNaN(value) || double.IsInfinity(value) || (value != -1d && (value < 0d || value > 10d)); }
/// <summary>
/// Digits only; the &gt;= 0 check also holds for parsed values.
/// </summary>
private static bool TryNonNegativeInt(string value, out int parsed){ return int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out parsed) && parsed >= 0; }
/// <summary>
/// Only "0" and "1" are valid, and parsed is false for any invalid input.
/// </summary>
private static bool TryBoolean(string value, out bool parsed){ parsed=value=="1"; return value=="0" || value=="1"; }
/// <summary>
/// Rejects '|', which would shift the header fields when the packet is split, as well as CR, LF,
/// blank values and overlong values.
/// </summary>
private static bool SafeIdentifier(string value, int maximumLength){ if (string.IsNullOrWhiteSpace(value) || value.Length > maximumLength) return false; return value.IndexOf('|') < 0 && value.IndexOf('\r') < 0 && value.IndexOf('\n') < 0; }
/// <summary>
/// Exactly 64 hex digits, upper or lower case.
/// </summary>
private static bool IsSha256(string value){ if (string.IsNullOrEmpty(value) || value.Length != 64) return false; foreach(char c in value) { bool hex = (c>='0'&&c<='9')||(c>='a'&&c<='f')||(c>='A'&&c<='F'); if (!hex) return false; } return true; }
}
}
