/*
 * Abstract base of the gateway channels. A subclass supplies the sending, polling, completing and
 * decoding, and reports progress through four events; each protected On method raises its event
 * only when it has a subscriber. The protected ack field is left for subclasses to set, and Ack
 * only returns it, which is null until one does.
 */
using Solvodex.Configuration;
using Solvodex.DAL;
using Solvodex.Settings;
using Solvodex.Submissions;

namespace Solvodex.Channels
{
    /// <summary>
    /// A way of sending submissions to the gateway; it raises what it sends and receives as
    /// events, and keeps the last decoded ack.
    /// </summary>
    internal abstract class ChannelBase
    {
        protected AckInfo ack;

        public event SubmissionDataEventHandler Data;
        public event SubmissionResponseEventHandler Response;
        public event SubmissionCreatedEventHandler Created;
        public event SubmissionStatusEventHandler StatusChanged;

        /// <summary>
        /// Send and open timeout in minutes, from the channel's config element.
        /// </summary>
        public int TIMEOUT { get; private set; }

        public AckInfo Ack
        {
            get { return ack; }
        }

        public string DisplayName
        {
            get { return InternalDisplayName(); }
        }

        public void Initialize(ChannelElement element)
        {
            // Read once from the element. A channel whose Initialize was never called keeps a
            // TIMEOUT of 0.
            TIMEOUT = element.Timeout;
        }

        protected abstract string InternalDisplayName();
        public abstract void SendSubmission(SubmissionBase submission);
        public abstract void PollForResponse(SubmissionInfo submission);
        public abstract void CompleteTransaction(SubmissionInfo submission);
        protected abstract byte[] GetMinimalMessage(ref SubmissionBase submission);
        /// <summary>
        /// Each decoder has two overloads: one for a submission being sent (SubmissionBase), and
        /// one for a submission made earlier that is known only by its SubmissionInfo. The status
        /// comes back as an out value.
        /// </summary>
        public abstract AckInfo DecodeAck(ref byte[] response, SubmissionInfo submissionInfo, out SubmissionStatus status);
        public abstract AckInfo DecodeAck(ref byte[] response, SubmissionBase submission, out SubmissionStatus status);
        public abstract AckInfo DecodeResp(ref byte[] response, SubmissionInfo submissionInfo, out SubmissionStatus status);
        public abstract AckInfo DecodeResp(ref byte[] response, SubmissionBase submission, out SubmissionStatus status);

        protected void OnSubmissionData(SubmissionDataEventArgs e)
        {
            // Handlers run synchronously on the caller's thread, with this channel as the sender.
            if (Data != null) Data(this, e);
        }

        /// <summary>
        /// Response carries the same SubmissionDataEventArgs type as Data, so only the event raised
        /// tells a received body from a sent one.
        /// </summary>
        protected void OnSubmissionResponse(SubmissionDataEventArgs e)
        {
            if (Response != null) Response(this, e);
        }

        protected void OnSubmissionCreated(SubmissionCreatedEventArgs e)
        {
            if (Created != null) Created(this, e);
        }

        protected void OnSubmissionStatus(SubmissionStatusEventArgs e)
        {
            if (StatusChanged != null) StatusChanged(this, e);
        }
    }
}
