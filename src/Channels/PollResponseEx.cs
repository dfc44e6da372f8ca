using Solvodex.Settings;
using Solvodex.Submissions.WS;

namespace Solvodex.Channels
{
    /// <summary>
    /// A gateway answer with what the channel read of it: the SOAP request sent (Tag), the decoded
    /// body, the ack, and the error text of a failed call.
    /// </summary>
    public class PollResponseEx
    {
        public PollResponseEx(PollResponse response)
        {
            PollResponse = response;
        }

        public PollResponse PollResponse { get; private set; }
        public object Tag { get; set; }
        public string BodyXML { get; set; }
        public AckInfo AckInfo { get; set; }
        public string Exception { get; set; }
    }
}
