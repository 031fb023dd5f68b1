// Stand-in of the native telemetry object SimHub's LMU game reader hands over (LMU, the game,
// can't be had here): the shared-memory blocks with only the fields the plug-in's readers use.
// Names are NUL-padded byte arrays, as in the game's memory.
namespace GameReaderCommon
{
    public class LMUNativeTelemetry
    {
        public LmuTelemetry telemetry;
        public LmuScoring scoring;
    }

    public class LmuTelemetry
    {
        public int activeVehicles;
        public LmuVehicleTelemetry[] telemInfo;
    }

    public class LmuVehicleTelemetry
    {
        public int mID;
        public double mElapsedTime;
        public byte[] mTrackName;
        public double mFuel;
        public double mFuelCapacity;
        public double mLastImpactET;
        public double mLastImpactMagnitude;
        public double mUnfilteredSteering;
        public LmuWheel[] mWheels;
    }

    public class LmuWheel
    {
        /// <summary>0 dry, 1 wet, 2 grass, 3 dirt, 4 gravel, 5 rumble strip, 6 special.</summary>
        public byte mSurfaceType;
        public bool mFlat;
        public bool mDetached;
    }

    public class LmuScoring
    {
        public LmuScoringInfo scoringInfo;
        public LmuVehicleScoring[] vehScoringInfo;
    }

    public class LmuScoringInfo
    {
        public byte[] mTrackName;
        public double mCurrentET;
        public int mNumVehicles;
        public bool mInRealtime;
        public byte mGamePhase;
    }

    public class LmuVehicleScoring
    {
        public int mID;
        public byte[] mDriverName;
        public bool mIsPlayer;
        public int mControl;
        public int mPitState;
    }
}
