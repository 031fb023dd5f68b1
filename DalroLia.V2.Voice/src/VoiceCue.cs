namespace DalroLia.V2.Voice
{
    /// <summary>
    /// One spoken call: its cue id, the line it says, and, for a sentence built from several
    /// clips, the clip ids in playing order (none means the clip of the cue id itself).
    /// </summary>
    public sealed class VoiceCue
    {
        public VoiceCue(string cueId, string message, params string[] audioCueIds)
        {
            CueId = cueId;
            Message = message;
            AudioCueIds = audioCueIds;
        }

        public string CueId { get; private set; }
        public string Message { get; private set; }
        public string[] AudioCueIds { get; private set; }
    }
}
