/*
 * Event argument types that ChannelBase raises with its events, plus SubmissionRecord, which pairs
 * an acknowledged submission's AckInfo with the name of the channel that sent it. Every value is
 * set once in a constructor and exposed read-only.
 */
using System;
using Solvodex.Settings;

namespace Solvodex.DAL
{
    public class SubmissionDataEventArgs : EventArgs
    {
        /// <summary>
        /// data is taken by ref, but only the array reference is stored. The args therefore share
        /// the caller's buffer, and later writes to that buffer show through Data.
        /// </summary>
        public SubmissionDataEventArgs(string internalID, ref byte[] data, string dataID)
        {
            InternalID = internalID;
            Data = data;
            DataID = dataID;
        }

        public string InternalID { get; private set; }
        public byte[] Data { get; private set; }
        public string DataID { get; private set; }
    }

    public class SubmissionCreatedEventArgs : EventArgs
    {
        public SubmissionCreatedEventArgs(SubmissionRecord record)
        {
            Record = record;
        }

        public SubmissionRecord Record { get; private set; }
    }

    public class SubmissionStatusEventArgs : EventArgs
    {
        public SubmissionStatusEventArgs(string internalID, SubmissionStatus status)
        {
            InternalID = internalID;
            Status = status;
        }

        public string InternalID { get; private set; }
        public SubmissionStatus Status { get; private set; }
    }

    /// <summary>
    /// A submission as the gateway acknowledged it, with the channel that sent it.
    /// </summary>
    public class SubmissionRecord
    {
        public SubmissionRecord(AckInfo ack, string channel)
        {
            Ack = ack;
            Channel = channel;
        }

        public AckInfo Ack { get; private set; }
        public string Channel { get; private set; }
    }
}
