using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using DalroLia.V2.Contracts;
using GameReaderCommon;

namespace DalroLia.V2.SimHub
{
    /// <summary>
    /// The debrief context (ModuleHost.DebriefContextReader): driver, circuit, conditions, damage,
    /// sectors and aids from SimHub's game data, and the session weather the game serves over its
    /// REST API.
    /// </summary>
    public partial class DalroLiaV2Plugin
    {
        /// <summary>The game's (LMU) session weather on its REST API on this machine.</summary>
        internal const string LmuWeatherRoute = "/rest/sessions/weather";

        private volatile LmuSessionWeather _weather;
        private int _weatherFetching;
        private DateTime _weatherRequestedUtc;

        private ModuleDebriefContext ReadDebriefContext()
        {
            StatusDataBase d = Data();
            if (d == null) return null;
            DateTime now = _frameUtc;
            RefreshWeather(DateTime.UtcNow);
            var context = new ModuleDebriefContext
            {
                TimestampUtc = now,
                Driver = d.PlayerName,
                Circuit = d.TrackName,
                // SimHub leaves both temperatures at zero when the game gives none.
                AirCelsius = d.AirTemperature != 0 || d.RoadTemperature != 0 ? d.AirTemperature : (double?)null,
                RoadCelsius = d.AirTemperature != 0 || d.RoadTemperature != 0 ? d.RoadTemperature : (double?)null,
                Damage = d.CarDamagesAvg,
                TractionControl = Level(d.TCLevel),
                AbsLevel = Level(d.ABSLevel),
                BrakeBiasPercent = d.BrakeBias > 0 ? d.BrakeBias : (double?)null,
                CurrentSector = d.CurrentSectorIndex,
                Sector1LastSeconds = Seconds(d.Sector1LastLapTime),
                Sector2LastSeconds = Seconds(d.Sector2LastLapTime),
                Sector3LastSeconds = Seconds(d.Sector3LastLapTime),
                Sector1BestSeconds = Seconds(d.Sector1BestLapTime),
                Sector2BestSeconds = Seconds(d.Sector2BestLapTime),
                Sector3BestSeconds = Seconds(d.Sector3BestLapTime),
            };
            LmuSessionWeather weather = _weather;
            if (weather != null && weather.Matches(d.TrackName, d.SessionTypeName, now))
            {
                context.RainPercent = weather.DryRainPercent(d.TrackName, d.SessionTypeName, now);
                context.RainDetected = !weather.NoRain;
                context.AveragePathWetnessRaw = weather.AverageWetness;
                context.MaximumPathWetnessRaw = weather.MaximumWetness;
            }
            return context;
        }

        /// <summary>
        /// Asks the game for its weather at most once a second, off SimHub's data thread; a report
        /// counts for three seconds (LmuSessionWeather.Matches). Without the game the context goes
        /// without weather.
        /// </summary>
        private void RefreshWeather(DateTime now)
        {
            if ((now - _weatherRequestedUtc).TotalSeconds < 1 || Interlocked.CompareExchange(ref _weatherFetching, 1, 0) != 0) return;
            _weatherRequestedUtc = now;
            Task.Run(() =>
            {
                try
                {
                    LmuSessionWeather weather = LmuSessionWeather.Parse(PitMenuRequest("GET", LmuWeatherRoute, null), _frameUtc);
                    if (weather != null) _weather = weather;
                }
                catch (Exception) { }
                finally { Interlocked.Exchange(ref _weatherFetching, 0); }
            });
        }

        private static string Level(double? value)
        {
            return value.HasValue ? value.Value.ToString("0.##", CultureInfo.InvariantCulture) : null;
        }

        private static double? Seconds(TimeSpan time)
        {
            return time > TimeSpan.Zero ? time.TotalSeconds : (double?)null;
        }
    }
}
