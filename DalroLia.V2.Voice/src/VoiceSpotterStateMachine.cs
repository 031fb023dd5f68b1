namespace DalroLia.V2.Voice
{
    /// <summary>
    /// Turns the left and right overlap signals into spotter calls on each change of state: a car
    /// arriving on a side, three wide, one side clearing while the other stays, and all clear.
    /// A side whose signal is unavailable counts as clear.
    /// </summary>
    public sealed class VoiceSpotterStateMachine
    {
        public VoiceTrafficState State { get; private set; }

        public void Reset() { State = VoiceTrafficState.Clear; }

        public VoiceCue Observe(bool leftAvailable, bool left, bool rightAvailable, bool right)
        {
            bool l = leftAvailable && left, r = rightAvailable && right;
            VoiceTrafficState next = l && r ? VoiceTrafficState.Both : l ? VoiceTrafficState.Left
                : r ? VoiceTrafficState.Right : VoiceTrafficState.Clear;
            VoiceTrafficState previous = State;
            if (next == previous) return null;
            State = next;
            switch (next)
            {
                case VoiceTrafficState.Both: return new VoiceCue("three_wide", "Three wide.");
                case VoiceTrafficState.Left:
                    return previous == VoiceTrafficState.Both ? new VoiceCue("clear_right", "Clear right.") : new VoiceCue("car_left", "Car left.");
                case VoiceTrafficState.Right:
                    return previous == VoiceTrafficState.Both ? new VoiceCue("clear_left", "Clear left.") : new VoiceCue("car_right", "Car right.");
                default: return new VoiceCue("clear", "Clear.");
            }
        }
    }
}
