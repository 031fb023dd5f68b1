/*
 * Runs as a plugin process for a button-deck host. It connects to the host over a loopback
 * WebSocket, registers, and then handles key and dial events while a polling task redraws every
 * visible key about once a second. Key presses become scan-code keystrokes for camera and replay
 * actions, calls into PitMenuControls for pit-menu actions, or a timestamped command written to a
 * file for another process. Each key's title and image come from a key=value status file, a
 * separate pit-ready file and recent-command feedback, and are sent only when they differ from
 * what was last sent for that key. ContextActions, LastVisuals and ImageData are shared by the
 * receive loop and the polling task under locks, and SendLock allows only one socket write at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.Resources;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Net.WebSockets;
using System.Linq;

/// <summary>
/// All state is static, so one process serves one host connection. Main is the entry point, and
/// every other member is reached from Run, ReceiveLoop or the polling task.
/// </summary>
internal static class PrisaTo
{
    /// <summary>
    /// ReceiveLoop uses it to parse and Send uses it to write. Parsed objects come back as
    /// Dictionary&lt;string, object&gt;, which Value and the dialRotate branch rely on.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    /// <summary>
    /// Maps each visible key's context to its action identifier. It is filled on willAppear,
    /// emptied on willDisappear and copied under its lock by UpdateTitles on every pass.
    /// </summary>
    private static readonly Dictionary<string, string> ContextActions = new Dictionary<string, string>();
    /// <summary>
    /// Holds the last title|image string sent for each context, so UpdateVisual can skip a send
    /// when nothing changed. Removing an entry forces the next update to be sent.
    /// </summary>
    private static readonly Dictionary<string, string> LastVisuals = new Dictionary<string, string>();
    /// <summary>
    /// Caches data-URI images by name, matched without case. A missing file is cached as an empty
    /// string and is not looked for again while the process runs.
    /// </summary>
    private static readonly Dictionary<string, string> ImageData = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Base folder for the command, status and log files. The environment variable overrides the
    /// default folder under the user's documents.
    /// </summary>
    private static readonly string Root = Environment.GetEnvironmentVariable("DALROLIA_CONTROL_DECK_ROOT") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "DalroLia Voice");
     /// <summary>
     /// Folder of the running executable; LoadImage looks for imgs/status-&lt;name&gt;.png under
     /// it.
     /// </summary>
     private static readonly string PluginRoot = AppDomain.CurrentDomain.BaseDirectory;
     /// <summary>
     /// WriteCommand writes it as ticks|command, replacing any earlier command.
     /// </summary>
     private static readonly string CommandFile = Path.Combine(Root, "PrisaToCommand.txt");
    /// <summary>
    /// ReadStatus reads it as one key=value pair per line.
    /// </summary>
    private static readonly string StatusFile = Path.Combine(Root, "PrisaTo.status");
    /// <summary>
    /// ReadPitReady reads this file; its environment variable can override the path.
    /// </summary>
    private static readonly string PitReadyFile = Environment.GetEnvironmentVariable("DALROLIA_PIT_READY_STATUS_FILE") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "DalroLia2", "Data", "Modules", "dalrolia.v2.engineer", "PitReady.status");
    /// <summary>
    /// Created once in Run. Its state ends both the receive loop and the polling loop.
    /// </summary>
    private static ClientWebSocket Socket;
    /// <summary>
    /// ClientWebSocket allows only one send in progress at a time. Both the polling task and the
    /// receive loop call Send, so every send waits on this semaphore.
    /// </summary>
    private static readonly SemaphoreSlim SendLock = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Holds the raw text of the most recent successful status-file read.
    /// </summary>
    private static string LastStatus = "";

    /// <summary>
    /// Synthesizes keyboard input; only SendCameraKey uses it.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, INPUT[] inputs, int size);
    /// <summary>
    /// With map type 0, this turns a virtual-key code into a hardware scan code.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern uint MapVirtualKey(uint code, uint mapType);

    /// <summary>
    /// Native INPUT record for keyboard input; type 1 selects the keyboard member.
    /// </summary>
    private struct INPUT {
        public uint type;
        public KEYBDINPUT ki;
        // Pads the union to the size of MOUSEINPUT.
        public uint padding1;
        public uint padding2;
    }
    /// <summary>
    /// Native KEYBDINPUT layout. Field order and sizes must match user32's so that Marshal.SizeOf
    /// gives the size SendInput expects.
    /// </summary>
    private struct KEYBDINPUT {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public IntPtr dwExtraInfo;
    }

    /// <summary>
    /// Maps action suffixes to the virtual-key codes they send. SendCameraKey matches them without
    /// case, and the first entry that ends the action wins. Two replay entries share one code, so
    /// both send the same key.
    /// </summary>
    private static readonly Dictionary<string, ushort> CameraKeys = new Dictionary<string, ushort>(StringComparer.OrdinalIgnoreCase) {
        {".camera.manage",0x2D},{".camera.reset",0x2E},{".camera.control",0x24},
        {".camera.rotateleft",0x64},{".camera.rotateright",0x66},{".camera.rotateup",0x68},{".camera.rotatedown",0x62},
        {".camera.zoomin",0x6B},{".camera.zoomout",0x6D},{".camera.orbitreset",0x65},
        {".camera.swingman",0x74},{".camera.tracking",0x75},{".camera.spectator",0x76},
        {".camera.freemove",0x77},{".camera.freezero",0x78},{".camera.freelook",0x79},
        {".camera.nextcar",0x22},{".camera.owncar",0x21},{".camera.fovplus",0x6A},{".camera.fovminus",0x6F},
        {".replay.rewind",0xDB},{".replay.play",0x30},{".replay.pause",0x30},{".replay.forward",0xDD},{".replay.fastrewind",0x38},{".replay.fastforward",0x37},{".replay.slow",0x39}
    };
    /// <summary>
    /// Returns false when the action matches no camera or replay suffix, which lets the keyUp
    /// branch fall through to WriteCommand. keyDown and keyUp each call this, so one button press
    /// produces a key press followed by a key release.
    /// </summary>
    private static bool SendCameraKey(string action, bool down) {
        // Zero means no match; no entry in CameraKeys maps to zero.
        ushort code=0;
        foreach (KeyValuePair<string, ushort> pair in CameraKeys) if (action.EndsWith(pair.Key, StringComparison.OrdinalIgnoreCase)) { code=pair.Value; break; }
        // Non-camera actions leave here without sending anything.
        if (code == 0) return false;
            // The key is sent by scan code (flag 0x0008, with wVk left at zero). Flag 0x0002 is
            // added on release, so keyDown and keyUp become a press and a release.
            try{INPUT input=new INPUT();input.type=1;input.ki.wVk=0;input.ki.wScan=(ushort)MapVirtualKey(code,0);input.ki.dwFlags=(uint)(0x0008|(down?0:0x0002));
             // These six codes also get the extended-key flag 0x0001; the other codes are sent
             // without it.
             if(code==0x21||code==0x22||code==0x24||code==0x2D||code==0x2E||code==0x6F)input.ki.dwFlags|=0x0001;
            // SendInput rejects the call unless the size argument matches the native INPUT size,
            // which is why the struct carries padding. The method reports true once a mapping is
            // found, whatever SendInput returns.
            // Where user32 is missing (Mono) the call fails: it is logged like any other failure and the program goes on.
            SendInput(1,new[]{input},Marshal.SizeOf(typeof(INPUT)));}catch(Exception e){try{Directory.CreateDirectory(Root);File.AppendAllText(Path.Combine(Root,"PrisaTo.log"),DateTime.Now+" "+e+Environment.NewLine);}catch{}}return true;
    }
    /// <summary>
    /// Maps a key's action suffix to the command name written to the command file. Display-only
    /// actions return an empty string, which WriteCommand ignores. The checks are case-sensitive,
    /// and no suffix is a tail of another, so their order does not matter.
    /// </summary>
    private static string CommandFor(string action) {
        if(action.EndsWith(".fuel"))return "ENGINEER_FUEL";
        if(action.EndsWith(".voice"))return "VOICE_TOGGLE";
        if(action.EndsWith(".brighter"))return "IFLAGS_BRIGHTER";
        if(action.EndsWith(".dimmer"))return "IFLAGS_DIMMER";
        if(action.EndsWith(".yellow"))return "IFLAGS_YELLOW";
        if(action.EndsWith(".testoff"))return "IFLAGS_TEST_OFF";
        if(action.EndsWith(".damage"))return "ENGINEER_DAMAGE";
        if(action.EndsWith(".tyres"))return "ENGINEER_TYRES";
        if(action.EndsWith(".weather"))return "ENGINEER_WEATHER";
        if(action.EndsWith(".pit"))return "ENGINEER_PIT";
        if(action.EndsWith(".smart"))return "SMART_RACE";
        if(action.EndsWith(".pitcheck"))return "PIT_CHECK";
        if(action.EndsWith(".ddunext"))return "DDU_NEXT";
        if(action.EndsWith(".pitwallnext"))return "PITWALL_NEXT";
        return "";
    }
    /// <summary>
    /// Each call overwrites the file with the current UTC ticks and the command, such as
    /// &lt;ticks&gt;|ENGINEER_FUEL, so a reader can tell a repeated command from the old one.
    /// </summary>
    private static void WriteCommand(string command) {
        // Only an IOException on the write is swallowed; directory creation sits outside the try.
        if (string.IsNullOrEmpty(command)) return;Directory.CreateDirectory(Root);string value=DateTime.UtcNow.Ticks + "|" + command;try{File.WriteAllText(CommandFile,value);}catch(IOException){}
    }
    /// <summary>
    /// Parses the status file into a key=value dictionary that ignores key case. A missing or
    /// unreadable file gives an empty dictionary, so callers see absent keys and fall back to '?'
    /// or their defaults.
    /// </summary>
    private static Dictionary<string,string> ReadStatus() {
        Dictionary<string,string> status=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        // Each line splits at its first '=', so values may contain '='. Lines with no key or no
        // '=' are skipped, and a repeated key keeps its last value. For example, 'Fuel=42.5' gives
        // Fuel -> '42.5'.
        try{if(!File.Exists(StatusFile))return status;string raw=File.ReadAllText(StatusFile);LastStatus=raw;string[] lines=raw.Split(new[]{"\r\n","\n"},StringSplitOptions.RemoveEmptyEntries);foreach(string line in lines){int i=line.IndexOf('=');if(i>0)status[line.Substring(0,i)]=line.Substring(i+1);}}catch{}
        return status;
    }
    /// <summary>
    /// Runs one polling pass. It copies the context map under its lock so the receive loop can
    /// change it meanwhile, and refreshes pit-menu data once if any visible key needs it. It then
    /// reads the status file once and redraws every copied key from that snapshot.
    /// </summary>
    private static async Task UpdateTitles() {
            Dictionary<string,string> copy;lock(ContextActions)copy=new Dictionary<string,string>(ContextActions);foreach(string action in copy.Values)if(PitMenuControls.IsAction(action)){PitMenuControls.RefreshReadOnly();break;}var status=ReadStatus();
            foreach(var item in copy) await UpdateVisual(item.Key,item.Value,status);
    }
    /// <summary>
    /// Works out a title and an image name for one key. If the key's command was just handled, it
    /// replaces them with a CHECK DONE confirmation. It then sends setFeedback for dial actions, or
    /// setTitle plus setImage for others, but only when the result differs from what was last sent
    /// for that context.
    /// </summary>
    private static async Task UpdateVisual(string context, string action, Dictionary<string,string> status) {
        // Unknown actions reach the last branch, which shows a race summary chosen in this order:
        // SMART RACE when DynamicButtons is present and false, DALROLIA READY before the game
        // runs, a RED, YELLOW or BLUE flag, pit lane or limiter state, remaining laps, then fuel.
        string title="";
        // Image names select a status-<name>.png file through LoadImage, or are passed to
        // PitMenuIcons.RenderPng for pit-menu and pit-ready keys.
        string image="neutral";
        // Each branch matches the action's suffix, and most parse a status value and pick a colour
        // by thresholds. Examples: DamagePercent 10 gives 'DAMAGE\n10%' in yellow (2 up to 15).
        // TyreAverage 110 is yellow (above 105, up to 120). Delta -0.123 prints '-0.12' and is
        // green below -0.01. LastLap 92.4 against BestLap 92.0 is 0.4 slower, so yellow. BrakeBias
        // 0.56 scales to 56.0%, green within 45 to 60. OilPressure above 30 reads as kPa,
        // otherwise bar.
        if(action.EndsWith(".fuel")){title=status.ContainsKey("Fuel")?"FUEL\n"+status["Fuel"]+" L":"FUEL";image=FuelImage(status);}
        else if(action.EndsWith(".voice")){bool voice=StatusBool(status,"Voice");title="VOICE\n"+(voice?"ON":"OFF");image=voice?"green":"red";}
        else if(action.EndsWith(".brighter")){title="BRIGHT+\n"+(status.ContainsKey("Brightness")?status["Brightness"]+"%":"");}
        else if(action.EndsWith(".dimmer")){title="DIM-\n"+(status.ContainsKey("Brightness")?status["Brightness"]+"%":"");}
        else if(action.EndsWith(".yellow")){bool yellow=StatusValue(status,"IFlagsMode")=="YELLOW";title="YELLOW\n"+(yellow?"ACTIVE":"TEST");image=yellow?"yellow":"neutral";}
        else if(action.EndsWith(".testoff")){string mode=StatusValue(status,"IFlagsMode");bool ready=mode=="OFF"||mode=="IDLE"||mode.Length==0;title="TEST\n"+(ready?"OFF":"STOP");image=ready?"green":"red";}
        else if(action.EndsWith(".damage")){double damage;if(!StatusNumber(status,"DamagePercent",out damage)){title="DAMAGE\n?";image="blue";}else if(damage<2){title="DAMAGE\nOK";image="green";}else if(damage<15){title="DAMAGE\n"+damage.ToString("0",CultureInfo.InvariantCulture)+"%";image="yellow";}else{title="DAMAGE\n"+damage.ToString("0",CultureInfo.InvariantCulture)+"%";image="red";}}
        else if(action.EndsWith(".tyres")){double temp;if(!StatusNumber(status,"TyreAverage",out temp)){title="TYRES\n?";image="blue";}else{title="TYRES\n"+temp.ToString("0",CultureInfo.InvariantCulture)+"C";image=temp<60?"blue":temp<=105?"green":temp<=120?"yellow":"red";}}
        else if(action.EndsWith(".weather")){string weather=StatusValue(status,"Weather");string ambient=StatusRaw(status,"Ambient");title=(weather=="RAIN"?"RAIN":weather=="DRY"?"DRY":"WEATHER")+(ambient.Length>0?"\n"+ambient+"C":"");image=weather=="RAIN"?"blue":weather=="DRY"?"green":"neutral";}
        else if(action.EndsWith(".pit")){title="PIT\nINFO";}
        else if(action.EndsWith(".pitcheck")){
            // The limiter warning comes first: in the pit lane without the limiter the key turns
            // red, and with it green.
            bool pitLane=StatusBool(status,"InPitLane"),limiter=StatusBool(status,"PitLimiter");
            if(pitLane && !limiter) { title="LIMITER\nOFF"; image="red"; }
            else if(pitLane) { title="PIT\nREADY"; image="green"; }
            else { title="PIT\nCHECK"; image="blue"; }
        }
        else if(action.EndsWith(".pitready")){
            // The pit-ready key reads its own file rather than the status dictionary. Index 1 is
            // the state and index 2 the percentage shown, so fields 'ticks|READY|55|54.5|3|3' give
            // 'VE 55%\nREADY'. Stale or invalid files yield NO_DATA and land in the final '---'
            // branch, as do IDLE and OFF.
            string[] ready=ReadPitReady();
            if(ready[1]=="READY"){ title="VE "+ready[2]+"%\nREADY"; image="green"; }
            else if(ready[1]=="ERROR"){ title="PIT\nERROR"; image="red"; }
            else if(ready[1]=="WAIT"){ title="PIT\nWAIT"; image="yellow"; }
            else if(ready[1]=="MANUAL"){ title="PIT\nMANUAL"; image="yellow"; }
            else { title="PIT\n---"; image="blue"; }
        }
        else if(action.EndsWith(".pitlimiter")){bool limiter=StatusBool(status,"PitLimiter");title="LIMITER\n"+(limiter?"ON":"OFF");image=limiter?"green":"red";}
        else if(action.EndsWith(".pitlane")){bool lane=StatusBool(status,"InPitLane");title=lane?"IN\nPITLANE":"ON\nTRACK";image=lane?"yellow":"green";}
        else if(action.EndsWith(".fuelstint")){string laps=StatusValue(status,"FuelLaps");title="FUEL\n"+(laps.Length>0?laps+" LAPS":"LAPS ?");image=FuelImage(status);}
        else if(action.EndsWith(".position")){string position=StatusRaw(status,"Position"),cars=StatusRaw(status,"Cars");title="POSITION\n"+(position.Length>0?"P"+position+(cars.Length>0?" / "+cars:""):"?");double number;image=StatusNumber(status,"Position",out number)&&number<=3?"green":"blue";}
        else if(action.EndsWith(".lap")){string lap=StatusRaw(status,"CurrentLap"),left=StatusRaw(status,"RemainingLaps");title="LAP "+(lap.Length>0?lap:"?")+(left.Length>0?"\n"+left+" LEFT":"");image="blue";}
        else if(action.EndsWith(".delta")){double delta;if(!StatusNumber(status,"Delta",out delta)){title="DELTA\n?";image="blue";}else{title="DELTA\n"+delta.ToString("+0.00;-0.00;0.00",CultureInfo.InvariantCulture);image=delta<-0.01?"green":delta>0.01?"red":"blue";}}
        else if(action.EndsWith(".lastlap")){double last;if(!StatusNumber(status,"LastLap",out last)){title="LAST LAP\n?";image="blue";}else{title="LAST LAP\n"+FormatLapTime(last);double best;image=StatusNumber(status,"BestLap",out best)?(last-best<=0.05?"green":last-best<=0.75?"yellow":"red"):"blue";}}
        else if(action.EndsWith(".bestlap")){double best;title="BEST LAP\n"+(StatusNumber(status,"BestLap",out best)?FormatLapTime(best):"?");image=StatusNumber(status,"BestLap",out best)?"green":"blue";}
        else if(action.EndsWith(".gapahead")){double gap;title="GAP AHEAD\n"+(StatusNumber(status,"GapAhead",out gap)?gap.ToString("0.0",CultureInfo.InvariantCulture)+" S":"?");image=StatusNumber(status,"GapAhead",out gap)&&gap<1?"yellow":"blue";}
        else if(action.EndsWith(".gapbehind")){double gap;title="GAP BEHIND\n"+(StatusNumber(status,"GapBehind",out gap)?gap.ToString("0.0",CultureInfo.InvariantCulture)+" S":"?");image=StatusNumber(status,"GapBehind",out gap)&&gap<1?"red":"green";}
        else if(action.EndsWith(".tc")){string tc=StatusRaw(status,"TC");title="TC\n"+(tc.Length>0?tc:"?");image=tc.Length>0?"green":"blue";}
        else if(action.EndsWith(".abs")){string abs=StatusRaw(status,"ABS");title="ABS\n"+(abs.Length>0?abs:"?");image=abs.Length>0?"green":"blue";}
        else if(action.EndsWith(".brakebias")){double bias;if(!StatusNumber(status,"BrakeBias",out bias)){title="BRAKE BIAS\n?";image="blue";}else{if(bias>0&&bias<=1)bias*=100;title="BRAKE BIAS\n"+bias.ToString("0.0",CultureInfo.InvariantCulture)+"%";image=bias<45||bias>60?"yellow":"green";}}
        else if(action.EndsWith(".braketemp")){double temp;if(!StatusNumber(status,"BrakeTemp",out temp)){title="BRAKE TEMP\n?";image="blue";}else{title="BRAKE TEMP\n"+temp.ToString("0",CultureInfo.InvariantCulture)+"C";double warning=StatusNumberOr(status,"BrakeWarningC",750),critical=StatusNumberOr(status,"BrakeCriticalC",950);image=temp<250?"blue":temp<warning?"green":temp<critical?"yellow":"red";}}
        else if(action.EndsWith(".watertemp")){double temp;if(!StatusNumber(status,"WaterTemp",out temp)){title="WATER TEMP\n?";image="blue";}else{title="WATER TEMP\n"+temp.ToString("0",CultureInfo.InvariantCulture)+"C";double warning=StatusNumberOr(status,"WaterWarningC",105),critical=StatusNumberOr(status,"WaterCriticalC",115);image=temp<70?"blue":temp<warning?"green":temp<critical?"yellow":"red";}}
        else if(action.EndsWith(".oiltemp")){double temp;if(!StatusNumber(status,"OilTemp",out temp)){title="OIL TEMP\n?";image="blue";}else{title="OIL TEMP\n"+temp.ToString("0",CultureInfo.InvariantCulture)+"C";double warning=StatusNumberOr(status,"OilWarningC",115),critical=StatusNumberOr(status,"OilCriticalC",130);image=temp<70?"blue":temp<warning?"green":temp<critical?"yellow":"red";}}
        else if(action.EndsWith(".oilpressure")){double pressure;if(!StatusNumber(status,"OilPressure",out pressure)){title="OIL PRESSURE\n?";image="blue";}else{string unit=pressure>30?" KPA":" BAR";title="OIL PRESSURE\n"+pressure.ToString(pressure>30?"0":"0.0",CultureInfo.InvariantCulture)+unit;bool low=pressure>30?(pressure<150):(pressure<1.5);image=low?"red":"green";}}
        else if(action.EndsWith(".gearrpm")){string gear=StatusRaw(status,"Gear"),rpm=StatusRaw(status,"RPM");title="GEAR "+(gear.Length>0?gear:"?")+"\n"+(rpm.Length>0?rpm+" RPM":"RPM ?");image=gear.Length>0||rpm.Length>0?"green":"blue";}
        else if(action.EndsWith(".fueluse")){double value;title="FUEL USE\n"+(StatusNumber(status,"FuelUse",out value)?value.ToString("0.00",CultureInfo.InvariantCulture)+" L/LAP":"?");image=StatusNumber(status,"FuelUse",out value)?"blue":"neutral";}
        else if(action.EndsWith(".fuelneeded")){double value;title="FUEL NEEDED\n"+(StatusNumber(status,"FuelNeeded",out value)?value.ToString("0.0",CultureInfo.InvariantCulture)+" L":"?");image=StatusNumber(status,"FuelNeeded",out value)?"blue":"neutral";}
        else if(action.EndsWith(".fuelmargin")){double value;if(!StatusNumber(status,"FuelMargin",out value)){title="FUEL MARGIN\n?";image="neutral";}else{title="FUEL MARGIN\n"+value.ToString("+0.0;-0.0;0.0",CultureInfo.InvariantCulture)+" L";image=value<0?"red":value<2?"yellow":"green";}}
        else if(action.EndsWith(".boxin")){double value;if(!StatusNumber(status,"BoxIn",out value)){title="BOX IN\n?";image="neutral";}else{title="BOX IN\n"+value.ToString("0",CultureInfo.InvariantCulture)+(value==1?" LAP":" LAPS");image=value<=1?"red":value<=3?"yellow":"blue";}}
        else if(action.EndsWith(".sessiontime")){double seconds;if(!StatusNumber(status,"SessionTime",out seconds)){title="SESSION TIME\n?";image="neutral";}else{title="SESSION TIME\n"+FormatDuration(seconds);image=seconds<=600?"red":seconds<=1800?"yellow":"green";}}
        else if(action.EndsWith(".lapsleft")){double value;if(!StatusNumber(status,"RemainingLaps",out value)){title="LAPS LEFT\n?";image="neutral";}else{title="LAPS LEFT\n"+value.ToString("0",CultureInfo.InvariantCulture);image=value<=3?"red":value<=10?"yellow":"green";}}
        else if(action.EndsWith(".finishcheck")){string value=StatusValue(status,"FinishCheck");title="FINISH\n"+(value.Length>0?value:"?");image=value=="SAFE"?"green":value=="SHORT"?"red":"neutral";}
        else if(action.EndsWith(".pitwindow")){string value=StatusValue(status,"StrategyPitWindow");title="PIT WINDOW\n"+(value.Length>0?value:"?");image=value=="OPEN"||value=="NO STOP"?"green":value=="SOON"?"yellow":value=="LATER"?"blue":"neutral";}
        else if(action.EndsWith(".spotter")){bool left=StatusBool(status,"SpotterLeft"),right=StatusBool(status,"SpotterRight");if(left&&right){title="SPOTTER\nTHREE WIDE";image="red";}else if(left){title="SPOTTER\nCAR LEFT";image="yellow";}else if(right){title="SPOTTER\nCAR RIGHT";image="yellow";}else{title="SPOTTER\nCLEAR";image="green";}}
        else if(action.EndsWith(".carleft")){bool value=StatusBool(status,"SpotterLeft");title="LEFT\n"+(value?"CAR":"CLEAR");image=value?"red":"green";}
        else if(action.EndsWith(".carright")){bool value=StatusBool(status,"SpotterRight");title="RIGHT\n"+(value?"CAR":"CLEAR");image=value?"red":"green";}
        else if(action.EndsWith(".leftdistance")){bool car=StatusBool(status,"SpotterLeft");double value;title="LEFT DIST\n"+(car&&StatusNumber(status,"SpotterLeftDistance",out value)?value.ToString("0.0",CultureInfo.InvariantCulture)+" M":car?"CAR":"CLEAR");image=car?"red":"green";}
        else if(action.EndsWith(".rightdistance")){bool car=StatusBool(status,"SpotterRight");double value;title="RIGHT DIST\n"+(car&&StatusNumber(status,"SpotterRightDistance",out value)?value.ToString("0.0",CultureInfo.InvariantCulture)+" M":car?"CAR":"CLEAR");image=car?"red":"green";}
        else if(action.EndsWith(".trackflag")){string value=StatusValue(status,"TrackFlag");title="TRACK FLAG\n"+(value.Length>0?value:"CLEAR");image=value.Contains("RED")||value.Contains("BLACK")?"red":value.Contains("YELLOW")||value.Contains("ORANGE")?"yellow":value.Contains("BLUE")?"blue":value.Contains("GREEN")?"green":"neutral";}
        else if(action.EndsWith(".drsstatus")){bool active=StatusBool(status,"DRSActive"),available=StatusBool(status,"DRSAvailable");title="DRS\n"+(active?"ACTIVE":available?"AVAILABLE":"OFF");image=active?"green":available?"yellow":"blue";}
        else if(action.EndsWith(".pitspeed")){double value;title="PIT SPEED\n"+(StatusNumber(status,"PitSpeedLimit",out value)?value.ToString("0",CultureInfo.InvariantCulture)+" KM/H":"?");image=StatusBool(status,"InPitLane")?"yellow":"blue";}
        else if(action.EndsWith(".ddunext")){
            title="DDU\nNEXT SCREEN";
            image="blue";
        }
        else if(action.EndsWith(".pitwallnext")){
            title="PITWALL\nNEXT SCREEN";
            image="blue";
        }
        else if(PitMenuControls.IsAction(action)){var m=PitMenuControls.Describe(action);title=m[0];image=m[1];}
        else if(action.IndexOf(".camera.",StringComparison.OrdinalIgnoreCase)>=0||action.IndexOf(".replay.",StringComparison.OrdinalIgnoreCase)>=0){title=CameraTitle(action);image="camera";}else{bool dynamicButtons=!status.ContainsKey("DynamicButtons")||StatusBool(status,"DynamicButtons");bool running=StatusBool(status,"GameRunning");string flag=status.ContainsKey("IFlagsMode")?status["IFlagsMode"]:"OFF";bool pitLane=StatusBool(status,"InPitLane");bool limiter=StatusBool(status,"PitLimiter");if(!dynamicButtons){title="SMART\nRACE";}else if(!running){title="DALROLIA\nREADY";}else if(flag=="RED"||flag=="YELLOW"||flag=="BLUE"){title=flag+"\nFLAG";image=flag=="RED"?"red":flag=="YELLOW"?"yellow":"blue";}else if(pitLane||limiter){title="PIT\nLIMITER "+(limiter?"ON":"OFF");image=limiter?"green":"yellow";}else if(status.ContainsKey("RemainingLaps")&&status["RemainingLaps"].Length>0){title="RACE\n"+status["RemainingLaps"]+" LAPS";}else{title="RACE\n"+(status.ContainsKey("Fuel")?status["Fuel"]+" L":"INFO");}
        }
        // Only actions that send an engineer-style command get feedback; voice and flag-test
        // actions never show CHECK DONE.
        string feedbackCommand=FeedbackCommandFor(action);
        // Overrides whatever the branches above chose, for 3.5 seconds after the status file
        // reports this command as the last one handled.
        if(feedbackCommand.Length>0&&IsRecentCommand(status,feedbackCommand)){title="CHECK\nDONE";image="green";}
        // Title and image are compared together, so a change to either one triggers a resend.
        string visual=title+"|"+image;
        // The check and the store share one lock, because the polling task and a willAppear can
        // draw the same context at the same time. The value is stored before sending, so a failed
        // send is not repeated until the visual changes.
        lock(LastVisuals){string previous;if(LastVisuals.TryGetValue(context,out previous)&&previous==visual)return;LastVisuals[context]=visual;}
          // Dial actions get a title-and-value layout instead of a key image.
          if(action.IndexOf(".pitmenu.dial.",StringComparison.OrdinalIgnoreCase)>=0){
            // Splits at the first newline only: 'FUEL\n42 L' gives title 'FUEL' and value '42 L'.
            // A title without a newline gets '--' as its value.
            var parts = title.Split(new[]{'\n'},2);
            await Send(new Dictionary<string,object>{{"event","setFeedback"},{"context",context},{"payload",new Dictionary<string,object>{{"title",parts[0]},{"value",parts.Length>1?parts[1]:"--"}}}});
        } else {
            // Pit-menu and pit-ready keys draw their text into the image, so their plain title is
            // cleared to avoid showing it twice.
            bool showText = PitMenuControls.IsAction(action) || action.EndsWith(".pitready",StringComparison.OrdinalIgnoreCase);
            await Send(new Dictionary<string,object>{{"event","setTitle"},{"context",context},{"payload",new Dictionary<string,object>{{"title",showText?"":title},{"target",0}}}});
            string imageData=LoadImage(image);
            // If rendering throws, imageData keeps the file image from LoadImage.
            if(showText){try{imageData="data:image/png;base64,"+Convert.ToBase64String(PitMenuIcons.RenderPng(action,title,image));}catch{}}
            // An empty string means no image file was found for that name, and then no setImage is
            // sent.
            if(imageData.Length>0)await Send(new Dictionary<string,object>{{"event","setImage"},{"context",context},{"payload",new Dictionary<string,object>{{"image",imageData},{"target",0}}}});
          }
    }
    /// <summary>
    /// Missing keys and any other text, including FALSE or 0, read as false.
    /// </summary>
    private static bool StatusBool(Dictionary<string,string> status,string key){string value=StatusValue(status,key);return value=="TRUE"||value=="ON"||value=="1"||value=="YES";}
    /// <summary>
    /// Returns the six pipe-separated fields of the pit-ready file. When the file cannot be used,
    /// it returns a blank set whose state is NO_DATA, so callers can index 0 to 5 without checks.
    /// </summary>
    private static string[] ReadPitReady() {
        string[] blank=new[]{"","NO_DATA","","","",""};
        try{
            // Files larger than 256 bytes are rejected before reading.
            if(!File.Exists(PitReadyFile)||new FileInfo(PitReadyFile).Length>256)return blank;
            string[] fields=File.ReadAllText(PitReadyFile).Trim().Split('|');
            if(fields.Length!=6)return blank;
            long stamp;
            if(!long.TryParse(fields[0],NumberStyles.Integer,CultureInfo.InvariantCulture,out stamp))return blank;
            // The stamp is in UTC ticks. A stamp in the future or more than 5 seconds old counts
            // as stale, so a writer that stops updating makes the key fall back to NO_DATA.
            long age=DateTime.UtcNow.Ticks-stamp;
            if(age<0||age>TimeSpan.FromSeconds(5).Ticks)return blank;
            string status=fields[1];
            // Only these exact upper-case states are accepted; anything else gives the blank set.
            if(status!="READY"&&status!="WAIT"&&status!="ERROR"&&status!="MANUAL"&&status!="IDLE"&&status!="OFF"&&status!="NO_DATA")return blank;
            double required,minimum,reserve,used;
            // For READY, all four numbers must parse with the invariant culture. The first two may
            // differ by at most 1.01 and the last two by at most 0.001; for example, 55 and 54.5
            // pass, while 55 and 53.9 do not.
            if(status=="READY"&&(!double.TryParse(fields[2],NumberStyles.Float,CultureInfo.InvariantCulture,out required)||!double.TryParse(fields[3],NumberStyles.Float,CultureInfo.InvariantCulture,out minimum)||!double.TryParse(fields[4],NumberStyles.Float,CultureInfo.InvariantCulture,out reserve)||!double.TryParse(fields[5],NumberStyles.Float,CultureInfo.InvariantCulture,out used)||Math.Abs(required-minimum)>1.01||Math.Abs(reserve-used)>0.001))return blank;
            return fields;
        }catch{return blank;}
    }
    /// <summary>
    /// Builds a camera or replay title from the text after the last dot, so 'x.camera.zoomin' gives
    /// 'ZOOM\nIN'. Names not in the table show as their upper-case word, such as 'RESET'.
    /// </summary>
    private static string CameraTitle(string action){
        string name=action.Substring(action.LastIndexOf('.')+1).ToUpperInvariant();
        var words=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){{"ROTATELEFT","ROTATE\nLEFT"},{"ROTATERIGHT","ROTATE\nRIGHT"},{"ROTATEUP","ROTATE\nUP"},{"ROTATEDOWN","ROTATE\nDOWN"},{"ZOOMIN","ZOOM\nIN"},{"ZOOMOUT","ZOOM\nOUT"},{"ORBITRESET","ORBIT\nRESET"},{"FREEMOVE","FREE\nMOVE"},{"FREEZERO","FREE\nRESET"},{"FREELOOK","MOUSE\nLOOK"},{"NEXTCAR","NEXT\nCAR"},{"OWNCAR","OWN\nCAR"},{"FOVPLUS","FOV\n+"},{"FOVMINUS","FOV\n-"},{"FASTREWIND","FAST\nREWIND"},{"FASTFORWARD","FAST\nFORWARD"}};
        string word;
        return words.TryGetValue(name,out word)?word:name;
    }
    /// <summary>
    /// StatusValue trims and upper-cases the value for comparison with fixed words, while StatusRaw
    /// only trims it, for text shown as it is. Both return an empty string for a missing or null
    /// key.
    /// </summary>
    private static string StatusValue(Dictionary<string,string> status,string key){string value;return status.TryGetValue(key,out value)&&value!=null?value.Trim().ToUpperInvariant():"";}
    private static string StatusRaw(Dictionary<string,string> status,string key){string value;return status.TryGetValue(key,out value)&&value!=null?value.Trim():"";}
    /// <summary>
    /// Parses with the invariant culture, so '12.5' parses but '12,5' fails and the key shows '?'.
    /// </summary>
    private static bool StatusNumber(Dictionary<string,string> status,string key,out double value){return double.TryParse(StatusRaw(status,key),NumberStyles.Float,CultureInfo.InvariantCulture,out value);}
    /// <summary>
    /// Lets the status file override a threshold such as BrakeWarningC, using the given default
    /// when the key is absent or not a number.
    /// </summary>
    private static double StatusNumberOr(Dictionary<string,string> status,string key,double fallback){double value;return StatusNumber(status,key,out value)?value:fallback;}
    /// <summary>
    /// With the default thresholds 2 and 5: 1.5 laps is red, 4.5 or 5 is yellow and 6 is green.
    /// Without FuelLaps the image is blue.
    /// </summary>
    private static string FuelImage(Dictionary<string,string> status){double laps;if(!StatusNumber(status,"FuelLaps",out laps))return "blue";double critical=StatusNumberOr(status,"FuelCriticalLaps",2),warning=StatusNumberOr(status,"FuelWarningLaps",5);return laps<critical?"red":laps<=warning?"yellow":"green";}
    /// <summary>
    /// 92.345 seconds gives '1:32.345'; zero, negative, NaN or infinite values give '?'.
    /// </summary>
    private static string FormatLapTime(double seconds){if(seconds<=0||double.IsNaN(seconds)||double.IsInfinity(seconds))return "?";int minutes=(int)(seconds/60);double rest=seconds-minutes*60;return minutes.ToString(CultureInfo.InvariantCulture)+":"+rest.ToString("00.000",CultureInfo.InvariantCulture);}
    /// <summary>
    /// Below an hour it shows minutes and seconds, so 125 gives '2:05'. From an hour on it shows
    /// hours and minutes, so 3725 gives '1:02'.
    /// </summary>
    private static string FormatDuration(double seconds){if(seconds<0||double.IsNaN(seconds)||double.IsInfinity(seconds))return "?";TimeSpan span=TimeSpan.FromSeconds(seconds);return span.TotalHours>=1?((int)span.TotalHours).ToString(CultureInfo.InvariantCulture)+":"+span.Minutes.ToString("00",CultureInfo.InvariantCulture):span.Minutes.ToString(CultureInfo.InvariantCulture)+":"+span.Seconds.ToString("00",CultureInfo.InvariantCulture);}
    /// <summary>
    /// Uses the same mapping as CommandFor minus the voice and IFlags actions, so only these keys
    /// can show CHECK DONE.
    /// </summary>
    private static string FeedbackCommandFor(string action){if(action.EndsWith(".fuel"))return "ENGINEER_FUEL";if(action.EndsWith(".damage"))return "ENGINEER_DAMAGE";if(action.EndsWith(".tyres"))return "ENGINEER_TYRES";if(action.EndsWith(".weather"))return "ENGINEER_WEATHER";if(action.EndsWith(".pit"))return "ENGINEER_PIT";if(action.EndsWith(".smart"))return "SMART_RACE";if(action.EndsWith(".pitcheck"))return "PIT_CHECK";if(action.EndsWith(".ddunext"))return "DDU_NEXT";if(action.EndsWith(".pitwallnext"))return "PITWALL_NEXT";return "";}
    /// <summary>
    /// True only when LastCommand names this command and LastCommandTicks, in UTC ticks, is under
    /// 3.5 seconds old and not in the future.
    /// </summary>
    private static bool IsRecentCommand(Dictionary<string,string> status,string command){if(StatusValue(status,"LastCommand")!=command)return false;long ticks;if(!long.TryParse(StatusRaw(status,"LastCommandTicks"),NumberStyles.Integer,CultureInfo.InvariantCulture,out ticks))return false;long age=DateTime.UtcNow.Ticks-ticks;return age>=0&&age<TimeSpan.FromSeconds(3.5).Ticks;}
    /// <summary>
    /// Returns the named status image as a PNG data URI, reading it once and caching the result.
    /// The lock covers both the lookup and the load.
    /// </summary>
    private static string LoadImage(string name) {
        lock(ImageData){
            string encoded;if(ImageData.TryGetValue(name,out encoded))return encoded;
            // Looks under imgs in PluginRoot, so name 'green' reads imgs/status-green.png. Missing
            // files and read errors are both cached as empty strings.
            try{string path=Path.Combine(PluginRoot,"imgs","status-"+name+".png");encoded=File.Exists(path)?"data:image/png;base64,"+Convert.ToBase64String(File.ReadAllBytes(path)):"";}catch{encoded="";}
            ImageData[name]=encoded;return encoded;
        }
    }

    /// <summary>
    /// Returns 0 when the connection ends normally and 1 after any unhandled exception, which is
    /// appended to PrisaTo.log under Root.
    /// </summary>
    public static int Main(string[] args) {
        // Blocks on the async Run, so the process stays alive until both loops end.
        try { Run(args).GetAwaiter().GetResult(); return 0; }
        catch (Exception exception) {
            // Logging failures are swallowed so that the exit code is still returned.
            try { Directory.CreateDirectory(Root); File.AppendAllText(Path.Combine(Root, "PrisaTo.log"), DateTime.Now + " " + exception + Environment.NewLine); } catch { }
            return 1;
        }
    }

    /// <summary>
    /// The host passes -port, -pluginUUID and -registerEvent. Without a port or UUID, the exception
    /// reaches Main and the process exits with 1.
    /// </summary>
    private static async Task Run(string[] args) {
        string port = Arg(args,"-port"), uuid = Arg(args,"-pluginUUID"), register = Arg(args,"-registerEvent");
        if (string.IsNullOrEmpty(port) || string.IsNullOrEmpty(uuid)) throw new InvalidOperationException("Stream Deck startparameters ontbreken.");
        // Connects only to the loopback address on the given port.
        Socket = new ClientWebSocket(); await Socket.ConnectAsync(new Uri("ws://127.0.0.1:" + port), CancellationToken.None);
        // Registration is sent before any other message, with the event name and UUID exactly as
        // passed.
        await Send(new Dictionary<string, object> { { "event", register }, { "uuid", uuid } });
        // Redraws all visible keys about once a second until the socket leaves the Open state. It
        // runs alongside the receive loop, which is why ContextActions, LastVisuals and Send are
        // guarded.
        Task titles = Task.Run(async () => { while (Socket.State == WebSocketState.Open) { await UpdateTitles(); await Task.Delay(1000); } });
        // The polling task is awaited after the receive loop, so its exceptions also reach Main.
        await ReceiveLoop(); await titles;
    }

    /// <summary>
    /// Reads one whole message at a time, parses it as JSON and acts on its event. It returns when
    /// the peer sends a close frame or the socket is no longer open.
    /// </summary>
    private static async Task ReceiveLoop() {
        byte[] buffer = new byte[65536];
        while (Socket.State == WebSocketState.Open) {
            var messageText = new StringBuilder();
            WebSocketReceiveResult r;
            // A message can arrive in several frames, so fragments are appended until
            // EndOfMessage.
            do {
                r = await Socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                // A close frame ends the loop at once, even partway through a message.
                if (r.MessageType == WebSocketMessageType.Close) return;
                messageText.Append(Encoding.UTF8.GetString(buffer,0,r.Count));
            } while (!r.EndOfMessage);
            // Parse errors are not caught here, so a malformed message ends Run and Main logs it.
            var message = Json.Deserialize<Dictionary<string, object>>(messageText.ToString());
            // Missing fields read as empty strings, so unknown events fall through every branch.
            string eventName = Value(message, "event"), context = Value(message, "context");
            string action = Value(message, "action");
            if (eventName == "willAppear" && !string.IsNullOrEmpty(context)) {
                // Records the key and draws it at once, instead of waiting up to a second for the
                // next poll.
                lock (ContextActions) ContextActions[context] = action;
                await UpdateVisual(context, action, ReadStatus());
            } else if (eventName == "willDisappear" && !string.IsNullOrEmpty(context)) {
                lock (ContextActions) ContextActions.Remove(context);
                // Forgetting the last visual means a key that appears again is always redrawn.
                lock (LastVisuals) LastVisuals.Remove(context);
            } else if (eventName == "keyDown"){SendCameraKey(action,true);}
            else if (eventName == "keyUp") {
                // keyDown only presses camera keys. keyUp releases them, or hands pit-menu actions
                // to PitMenuControls.Handle with 0 ticks on the thread pool so the loop keeps
                // reading, or else writes the mapped command, which WriteCommand skips when it is
                // empty.
                if(PitMenuControls.IsAction(action)){string selected=action;Task.Run(()=>PitMenuControls.Handle(selected,0));}else if(!SendCameraKey(action,false))WriteCommand(CommandFor(action));
            } else if (eventName == "dialRotate" && PitMenuControls.IsAction(action)) {
                object payload, ticks;
                // Only dial rotations on pit-menu actions whose payload object holds ticks are
                // handled.
                if (message.TryGetValue("payload", out payload) && payload is Dictionary<string,object>
                    && ((Dictionary<string,object>)payload).TryGetValue("ticks", out ticks)) {
                    int newTicks; string selected=action;
                    // Converting ticks through a string accepts whatever numeric type the JSON
                    // parser produced, as long as it forms an integer. The handler then runs on
                    // the thread pool with the parsed count.
                    if(int.TryParse(Convert.ToString(ticks, CultureInfo.InvariantCulture), out newTicks))Task.Run(()=>PitMenuControls.Handle(selected,newTicks));
                }
          }
        }
    }
    /// <summary>
    /// Serializes the value to JSON and sends it as one complete text frame, holding SendLock for
    /// the whole send.
    /// </summary>
    private static async Task Send(object value) { byte[] b = Encoding.UTF8.GetBytes(Json.Serialize(value)); await SendLock.WaitAsync(); try { await Socket.SendAsync(new ArraySegment<byte>(b), WebSocketMessageType.Text, true, CancellationToken.None); } finally { SendLock.Release(); } }
    /// <summary>
    /// Matches the name without case and returns the argument after it. Returns an empty string
    /// when the name is missing or is the last argument.
    /// </summary>
    private static string Arg(string[] args, string name) { for (int i = 0; i + 1 < args.Length; i++) if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)) return args[i + 1]; return ""; }
    /// <summary>
    /// Missing or null values give an empty string; all others are converted with Convert.ToString.
    /// </summary>
    private static string Value(Dictionary<string, object> message, string key) { object value; return message.TryGetValue(key, out value) && value != null ? Convert.ToString(value) : ""; }
}
