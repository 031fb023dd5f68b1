/*
 * Exercises the engineer module end to end and by direct ticks. The first test starts the LmuRest
 * program as its own Mono process, which serves a pit menu on a free loopback port. It then runs
 * SimHubHost.exe with a frame file against that port and checks the printed properties, the menu
 * afterwards and the PitReady.status file. The other tests build a ModuleHost in-process whose
 * telemetry delegates read the mutable Car fields, so a test feeds one frame by setting a Car
 * field and calling Tick. Properties are read back by name under the DalroLia.Engineer prefix.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using DalroLia.V2.Contracts;
using DalroLia.V2.Core;
using DalroLia.V2.Stubs.Lmu;
using Xunit;

namespace DalroLia.V2.Tests.Engineer
{
    public class EngineerTests
    {
        /// <summary>
        /// Two folders above TestFolders.SimHub; the stubs/Lmu menu file and the stubs/SimHub/Host
        /// frame file are found from here.
        /// </summary>
        private static readonly string Repository = Path.GetFullPath(Path.Combine(TestFolders.SimHub, "..", ".."));

        /// <summary>
        /// The host example with the LMU stand-in: a stint of frames publishes the pit window and
        /// fuel target, the pit request writes the target into the game's pit menu, the lock is
        /// confirmed, and PitReady.status appears where the Stream Deck program reads it.
        /// </summary>
        [Fact]
        public void StintWithPitRequestWritesTheFuelTargetIntoTheGameAndReportsReady()
        {
            string home = TestFolders.New();
            // The host run sets HOME to home, so the engineer's enabled flag goes under
            // home/DalroLia2/Config/ModuleState; the in-process tests pass their user root to
            // ModuleHost directly instead.
            string state = Path.Combine(home, "DalroLia2", "Config", "ModuleState");
            Directory.CreateDirectory(state);
            File.WriteAllText(Path.Combine(state, "dalrolia.v2.engineer.enabled"), "true");
            // The same port is given to LmuRest.exe with -port and to the host through
            // DALROLIA_LMU_REST_URL, which ties the two processes together.
            int port = FreePort();
            string output, menu;
            // The game's stand-in runs as its own program, as the game does.
            using (Process game = Mono(Path.GetDirectoryName(typeof(LmuRest).Assembly.Location), "LmuRest.exe -port " + port + " -menu \"" +
                Path.Combine(Repository, "stubs", "Lmu", "pitmenu-engineer.json") + "\"", null, null))
            {
                // The finally kills the LmuRest process even when polling or the host run throws,
                // and the using then disposes it.
                try
                {
                    string url = "http://127.0.0.1:" + port + "/rest/garage/PitMenu/receivePitMenu";
                    // Get returns null while the server does not answer yet, so this waits at most
                    // 100 × 100 ms = 10 s before starting the host.
                    for (int i = 0; i < 100 && Get(url) == null; i++) System.Threading.Thread.Sleep(100);
                    // Run blocks until the host exits and asserts exit code 0, so every frame has
                    // been processed before the menu is read back.
                    output = Run(home, port, Path.Combine(Repository, "stubs", "SimHub", "Host", "engineer-frames.jsonl"));
                    // The menu is read after the run to see what the engineer wrote into it.
                    menu = Get(url);
                }
                finally { game.Kill(); }
            }
            // The menu is checked as raw JSON text: virtual energy 95, the same value as
            // FuelLockTargetPercent, and fuel ratio 20. The host output is the failure message, so
            // a miss shows the run's log.
            Assert.True(menu.Contains("\"VIRTUAL ENERGY:\",\"currentSetting\":95") && menu.Contains("\"FUEL RATIO:\",\"currentSetting\":20"), output);
            Assert.Contains("DalroLia.Engineer.PitWindowStatus = WINDOW OPEN", output);
            Assert.Contains("DalroLia.Engineer.FuelLockTargetPercent = 95", output);
            Assert.Contains("DalroLia.Engineer.FuelLockState = CALCULATED", output);
            Assert.Contains("DalroLia.Engineer.FuelLockState = APPLIED", output);
            Assert.Contains("DalroLia.Engineer.FuelLockVerified = True", output);
            // PitReady.status is one '|' separated line. Its first field is skipped and not
            // checked; the rest must be READY, the two 95 values and two 1 fields.
            string[] ready = File.ReadAllText(Path.Combine(home, "DalroLia2", "Data", "Modules", "dalrolia.v2.engineer", "PitReady.status")).Split('|');
            Assert.Equal(new[] { "READY", "95", "95", "1", "1" }, ready.Skip(1).ToArray());
        }

        [Fact]
        public void WriteIsLockedBeforeTheMenuReadBackConfirmsIt()
        {
            // Drives the fuel lock states with a pit menu that changes only when the apply
            // delegate runs.
            var car = new Car();
            var menu = new ModulePitMenuSnapshot { TimestampUtc = DateTime.UtcNow, HasVirtualEnergy = true, SelectedVirtualEnergyPercent = 100, SelectedFuelSetting = 1.0 };
            ModulePitFuelTarget written = null;
            // The reader lambda captures the menu variable, not the object, so the snapshot
            // assigned inside apply is what later ticks read back. That read-back is what turns
            // LOCKED into APPLIED.
            var engineer = Engineer(car, () => menu, target =>
            {
                written = target;
                menu = new ModulePitMenuSnapshot { TimestampUtc = DateTime.UtcNow, PitRequested = true, HasVirtualEnergy = true,
                    SelectedVirtualEnergyPercent = target.TargetVirtualEnergyPercent, SelectedFuelSetting = target.ExactFuelSettingTarget };
                return ModuleActionResult.Succeeded("ok");
            });
            // Energy drops of 0.6 and then 3.2 over laps 0 to 2 are enough for the state to reach
            // CALCULATED.
            car.Lap(engineer, 0, 80.6);
            car.Lap(engineer, 1, 80.0);
            car.Lap(engineer, 2, 76.8);
            Assert.Equal("CALCULATED", Text(engineer, "FuelLockState"));
            // Setting PitRequested on the current snapshot is the trigger; the next Tick starts
            // the write.
            menu.PitRequested = true;
            Tick(engineer);
            // The state can still be WRITING after that Tick, so this polls, ticking each time, up
            // to 250 × 20 ms = 5 s until the state moves on.
            for (int i = 0; i < 250 && Text(engineer, "FuelLockState") == "WRITING"; i++) { System.Threading.Thread.Sleep(20); Tick(engineer); }
            Assert.Equal("LOCKED", Text(engineer, "FuelLockState"));
            Assert.Equal("AUTO PIT REQUEST", Text(engineer, "FuelLockTrigger"));
            // This Tick reads the menu that apply put in place; its selected values equal the
            // target, which gives APPLIED and FuelLockVerified true.
            Tick(engineer);
            Assert.Equal("APPLIED", Text(engineer, "FuelLockState"));
            Assert.Equal(true, engineer.Properties.GetPropertyValue("DalroLia.Engineer.FuelLockVerified"));
            // The exact fuel setting target equals the 1.0 fuel setting the first menu snapshot
            // showed.
            Assert.Equal(1.0, written.ExactFuelSettingTarget);
        }

        [Fact]
        public void HotAndColdTyresAgainstTheLearnedWindowGiveTheTyreState()
        {
            var car = new Car();
            var engineer = Engineer(car);
            DateTime start = DateTime.UtcNow.AddMinutes(-1);
            // Thirty frames 200 ms apart, with all four tyres cycling through 85 to 94 °C, give
            // the values the module learns from. Timestamps start a minute back and rise, so each
            // frame is later than the one before.
            for (int i = 0; i < 30; i++) { car.Tyres = Tyres(start.AddMilliseconds(200 * i), 85 + i % 10); Tick(engineer); }
            Assert.Equal("Ready", Text(engineer, "TyreState"));
            // 120 °C, above every learned value, reads Hot, and the front left tyre's own status
            // shows HEET.
            car.Tyres = Tyres(start.AddSeconds(10), 120);
            Tick(engineer);
            Assert.Equal("Hot", Text(engineer, "TyreState"));
            Assert.Equal("HEET", Text(engineer, "TyreFrontLeftStatus"));
            // 50 °C, below every learned value, reads Cold.
            car.Tyres = Tyres(start.AddSeconds(11), 50);
            Tick(engineer);
            Assert.Equal("Cold", Text(engineer, "TyreState"));
        }

        [Fact]
        public void BrakesFarAboveTheLearnedWindowGiveFadeRiskAndAskToWatchTheBrakes()
        {
            var car = new Car();
            var engineer = Engineer(car);
            DateTime start = DateTime.UtcNow.AddMinutes(-1);
            // Both front brakes rise from 450 to 595 °C in steps of 5 over 30 frames, while the
            // rears stay at 400, which gives BiteReady.
            for (int i = 0; i < 30; i++) { car.Brakes = Brakes(start.AddMilliseconds(200 * i), 450 + i * 5, 450 + i * 5); Tick(engineer); }
            Assert.Equal("BiteReady", Text(engineer, "BrakeState"));
            // 900 and 890 °C, far above that range, give FadeRisk, and the strategy status turns
            // to CONTROLEER REMMEN.
            car.Brakes = Brakes(start.AddSeconds(10), 900, 890);
            Tick(engineer);
            Assert.Equal("FadeRisk", Text(engineer, "BrakeState"));
            Assert.Equal("CONTROLEER REMMEN", Text(engineer, "StrategyStatus"));
            // Front left at 420 against front right at 560, a gap of 140 °C, gives FrontLeftLag.
            car.Brakes = Brakes(start.AddSeconds(11), 420, 560);
            Tick(engineer);
            Assert.Equal("FrontLeftLag", Text(engineer, "BrakeState"));
        }

        [Fact]
        public void EnoughFuelAndEnergyForTheRaceFinishesWithoutAStop()
        {
            // Only 600 s remain, instead of the Car default of 3000.
            var car = new Car { TimeLeft = 600 };
            var engineer = Engineer(car);
            // After one drop of 3.2 with 76.8 left, the three asserts expect a finish without a
            // stop.
            car.Lap(engineer, 1, 80.0);
            car.Lap(engineer, 2, 76.8);
            Assert.Equal("FinishWithoutStop", Text(engineer, "PitWindowState"));
            Assert.Equal("UITRIJDEN", Text(engineer, "PitWindowStatus"));
            Assert.Equal("DOORRIJDEN", Text(engineer, "StrategyStatus"));
        }

        [Fact]
        public void ReserveIsAtLeastOneLapOrTheSetShareOfTheTank()
        {
            var car = new Car();
            var engineer = Engineer(car);
            var settings = (IDalroLiaSettingsModule)engineer.Properties;
            car.Lap(engineer, 0, 80.6);
            car.Lap(engineer, 1, 80.0);
            car.Lap(engineer, 2, 76.8);
            // 28 laps at 3.2 L: 89.6 L plus max(one lap, the share of the 100 L tank).
            Assert.True(settings.SetSetting("fuel-reserve", 0).Success);
            // Each setting change shows only after a Tick. With reserve 0 the one-lap rule wins:
            // 89.6 + 3.2 = 92.8, reported as 93.
            Tick(engineer);
            Assert.Equal(93.0, Number(engineer, "FuelLockTargetLitres"));
            Assert.True(settings.SetSetting("fuel-reserve", 10).Success);
            Tick(engineer);
            // With 10 % of the 100 L tank: 89.6 + 10 = 99.6, reported as 100. The reserve percent
            // property reports the setting as given.
            Assert.Equal(100.0, Number(engineer, "FuelLockTargetLitres"));
            Assert.Equal(10.0, Number(engineer, "FuelLockReservePercent"));
        }

        [Fact]
        public void LapThroughThePitLaneDoesNotCountForTheEnergyUse()
        {
            var car = new Car();
            var engineer = Engineer(car);
            car.Lap(engineer, 0, 80.6);
            // The lap crossed with InPitLane true, read through the voice race context delegate,
            // is left out of the energy use.
            car.InPitLane = true;
            car.Lap(engineer, 1, 80.0);
            car.InPitLane = false;
            car.Lap(engineer, 2, 76.8);
            // So after lap 2 the state is still LEARNING; lap 3's drop of 3.2 is the first clean
            // lap and gives CALCULATED.
            Assert.Equal("LEARNING", Text(engineer, "FuelLockState"));
            car.Lap(engineer, 3, 73.6);
            Assert.Equal("CALCULATED", Text(engineer, "FuelLockState"));
        }

        /// <summary>Joining with a part of lap 8 left: not that part, the first whole lap gives the energy use.</summary>
        [Fact]
        public void PartLapSeenFirstDoesNotCountForTheEnergyUse()
        {
            var car = new Car { TimeLeft = 1500 };
            var engineer = Engineer(car);
            // Lap 8 is first seen with 56.0 left and lap 9 starts at 55.5; that 0.5 drop covers
            // only a part lap and keeps the state LEARNING.
            car.Lap(engineer, 8, 56.0);
            car.Lap(engineer, 9, 55.5);
            Assert.Equal("LEARNING", Text(engineer, "FuelLockState"));
            // Lap 9 to 10 drops 5.5, the first whole lap measured, which gives CALCULATED and the
            // 88 below (82.5 + 5.5).
            car.Lap(engineer, 10, 50.0);
            Assert.Equal("CALCULATED", Text(engineer, "FuelLockState"));
            // 15 laps at 5.5 % plus a lap's reserve.
            Assert.Equal(88.0, Number(engineer, "FuelLockVirtualEnergyPercent"));
        }

        /// <summary>
        /// Mutable state read by the host delegates on every Tick; a test changes a field and ticks
        /// to feed one frame.
        /// </summary>
        private sealed class Car
        {
            public int CurrentLap = 1;
            public double Energy = 80, Fuel = 60, TimeLeft = 3000;
            public bool InPitLane;
            public ModuleTyreTelemetrySnapshot Tyres;
            public ModuleBrakeTelemetrySnapshot Brakes;

            public void Lap(Running engineer, int lap, double energy)
            {
                CurrentLap = lap;
                Energy = energy;
                // Fuel follows energy at a fixed ratio of 0.74, so both fall together; the Tick
                // after setting the fields makes the new lap visible to the engineer.
                Fuel = energy * 0.74;
                Tick(engineer);
            }
        }

        /// <summary>
        /// Holds one module instance under both interfaces the tests use: DataUpdate to tick and
        /// GetPropertyValue to read.
        /// </summary>
        private sealed class Running
        {
            public IDalroLiaDataUpdateModule Update;
            public IDalroLiaPropertySource Properties;
        }

        /// <summary>
        /// Builds a host on a new user root that holds the engineer's enabled flag, wires the
        /// telemetry to the Car and returns the engineer after Discover.
        /// </summary>
        private static Running Engineer(Car car, Func<ModulePitMenuSnapshot> menu = null, Func<ModulePitFuelTarget, ModuleActionResult> apply = null)
        {
            string userRoot = TestFolders.New();
            string preference = Path.Combine(userRoot, "Config", "ModuleState", "dalrolia.v2.engineer.enabled");
            Directory.CreateDirectory(Path.GetDirectoryName(preference));
            File.WriteAllText(preference, "true");
            // The host calls these delegates, so those reading car fields see later changes, while
            // the constant ones stay the same for every test. menu and apply stay null unless a
            // test passes them.
            var host = new ModuleHost(Path.Combine(TestFolders.SimHub, "DalroLia2", "Modules"), userRoot,
                () => 200, () => car.Fuel, () => 3.2, () => car.CurrentLap, () => "Ferrari 499P", () => "RACE",
                () => car.TimeLeft, () => 112, () => 111.5, () => car.Energy, () => car.Brakes, () => 100, () => 0,
                () => car.Tyres, null, readPitMenu: menu, applyPitFuelTarget: apply,
                readVoiceRaceContext: () => new ModuleVoiceRaceContextSnapshot { TimestampUtc = DateTime.UtcNow, CurrentLapIsValid = true, InPitLane = car.InPitLane });
            host.Discover();
            // Single throws unless exactly one discovered module has the engineer's id.
            object instance = host.Modules.Single(m => m.Manifest != null && m.Manifest.ModuleId == "dalrolia.v2.engineer").Instance;
            return new Running { Update = (IDalroLiaDataUpdateModule)instance, Properties = (IDalroLiaPropertySource)instance };
        }

        private static void Tick(Running engineer) { engineer.Update.DataUpdate(); }

        private static string Text(Running engineer, string name)
        {
            // Convert.ToString gives a bool as True or False, so any property can be compared as
            // text.
            return Convert.ToString(engineer.Properties.GetPropertyValue("DalroLia.Engineer." + name));
        }

        private static double Number(Running engineer, string name)
        {
            // The cast requires the property to be a boxed double. Rounding to three decimals lets
            // Assert.Equal compare against values like 93.0 without floating-point noise.
            return Math.Round((double)engineer.Properties.GetPropertyValue("DalroLia.Engineer." + name), 3);
        }

        private static ModuleTyreTelemetrySnapshot Tyres(DateTime at, double celsius)
        {
            // All four tyres get the same temperature, so a test moves them together; VehicleKey
            // matches the vehicle delegate given to the host.
            return new ModuleTyreTelemetrySnapshot { TimestampUtc = at, VehicleKey = "Ferrari 499P", HasTemperatures = true,
                TemperatureFrontLeftC = celsius, TemperatureFrontRightC = celsius, TemperatureRearLeftC = celsius, TemperatureRearRightC = celsius };
        }

        private static ModuleBrakeTelemetrySnapshot Brakes(DateTime at, double left, double right)
        {
            // Brake input, deceleration, steering and rear temperatures are fixed; only the two
            // front temperatures vary per call.
            return new ModuleBrakeTelemetrySnapshot { TimestampUtc = at, BrakeInput = 0.9, DecelerationG = 2.0, SteeringMagnitude = 0.05,
                BrakeFrontLeftC = left, BrakeFrontRightC = right, BrakeRearLeftC = 400, BrakeRearRightC = 400 };
        }

        private static int FreePort()
        {
            // Binding port 0 lets the OS pick a free loopback port. The listener is stopped so
            // that LmuRest can bind the same number.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>The host example under Mono, HOME at home, the game's REST API on the stand-in's port.</summary>
        private static string Run(string home, int port, string frames)
        {
            // The frame file, --hz 5 and --interval 0.5 go to SimHubHost.exe; the URL points the
            // host at the LmuRest port.
            using (Process process = Mono(TestFolders.SimHub, "SimHubHost.exe \"" + frames + "\" --hz 5 --interval 0.5", home, "http://127.0.0.1:" + port))
            {
                // Both streams are read to the end before WaitForExit, and the exit-code assert
                // carries the output as its message.
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, output);
                return output;
            }
        }

        private static Process Mono(string folder, string arguments, string home, string lmuRest)
        {
            // Runs an exe under mono from the given folder with stdout and stderr redirected.
            // Standard input is redirected only when home is null, as it is for the LmuRest
            // process.
            var start = new ProcessStartInfo("mono", arguments)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardInput = home == null,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // HOME and the REST URL variable are set only when given, so the LmuRest call leaves
            // both as inherited.
            if (home != null) start.EnvironmentVariables["HOME"] = home;
            if (lmuRest != null) start.EnvironmentVariables["DALROLIA_LMU_REST_URL"] = lmuRest;
            return Process.Start(start);
        }

        private static string Get(string url)
        {
            // Any WebException, such as a refused connection before the server listens, gives
            // null, which the polling loop treats as not ready.
            try { using (var client = new WebClient()) return client.DownloadString(url); }
            catch (WebException) { return null; }
        }
    }
}
