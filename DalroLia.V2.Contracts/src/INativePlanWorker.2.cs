/*
 * Contract for a plan worker with Initialize taking a nonce, Start taking event, team, role,
 * token, planner token, expiry and member id and name, and Stop. While set up, it accepts queued
 * edits, proposals, automatic pit estimates and finish resets, each reporting acceptance as a
 * bool. Proposals, estimates and resets carry an expected revision number, and Packet, Status and
 * Running expose its state.
 */
using System;
namespace DalroLia.V2.Contracts
{
    public interface INativePlanWorker
    {
        string Packet { get; }
        string Status { get; }
        bool Running { get; }
        void Initialize(string nonce);
        void Start(
            string eventValue,
            string teamValue,
            string roleValue,
            string tokenValue,
            string plannerTokenValue,
            DateTime expiry,
            string memberIdValue,
            string memberNameValue);
        bool QueueEdit(string action, int index);
        bool QueueProposal(
            long expectedRevision,
            int currentIndex,
            int suggestedStops,
            int suggestedMinutes,
            int suggestedPitSeconds,
            string suggestedDriver,
            string suggestedTyres);
        bool QueueAutomaticPitEstimate(
            long expectedRevision,
            int completedStintIndex,
            int estimatedPitSeconds,
            int sampleCount);
        bool QueueFinishReset(long expectedRevision);
        void Stop();
    }
}
