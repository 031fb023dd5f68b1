/*
 * Contract for a plan worker. Initialize takes a nonce; Start takes event, team, role, two tokens,
 * an expiry and member details; Stop ends the work. Packet, Status, ProposalOutcome and Running
 * expose its state. The Queue methods submit edits, proposals, pit estimates and finish resets,
 * and each returns a bool.
 */
namespace DalroLia.V2.Contracts
{
    public interface INativePlanWorker
    {
        string Packet { get; }
        string Status { get; }
        string ProposalOutcome { get; }
        bool Running { get; }

        void Initialize(string nonce);
        void Start(string eventValue, string teamValue, string roleValue, string tokenValue, string plannerTokenValue, System.DateTime expiry, string memberIdValue, string memberNameValue);
        bool QueueEdit(string action, int index);
        bool QueueProposal(long expectedRevision, int currentIndex, int suggestedStops, int suggestedMinutes, int suggestedPitSeconds, string suggestedDriver, string suggestedTyres, string decisionId);
        bool QueueAutomaticPitEstimate(long expectedRevision, int completedStintIndex, int estimatedPitSeconds, int sampleCount);
        bool QueueFinishReset(long expectedRevision);
        void Stop();
    }
}
