using System.Text;
using System.Xml;
using Solvodex.Settings;
using Solvodex.Submissions.WS;

namespace Solvodex.Submissions
{
    /// <summary>
    /// Reads a gateway answer: the ack from its fields and, where its body holds an envelope
    /// Message, the decrypted and decompressed data of that Message.
    /// </summary>
    class WSResponse : SubmissionResponseBase
    {
        protected override string InternalDisplayName()
        {
            return "VREPWS response";
        }

        public byte[] Decode(ref PollResponse response, out AckInfo ack)
        {
            ack = new AckInfo
            {
                ID = response.CorrelationID,
                function = response.Function,
                qualifier = response.Qualifier,
                Class = response.Class,
                VS = ID.Value
            };
            if (response.GovTalkErrors != null && response.GovTalkErrors.Count > 0)
                ack.errTxt = string.Join("; ", response.GovTalkErrors);
            if (string.IsNullOrEmpty(response.BodyBase64XML)) return null;

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(Encoding.UTF8.GetString(Decode64(response.BodyBase64XML)));
            XmlNode message = doc.SelectSingleNode("//*[local-name()='Message' and namespace-uri()='" + GovTalkSubmission.EnvelopeNamespace + "']");
            if (message == null) return null;
            return DecodeCSSZMessage(ref ack, ref message);
        }
    }
}
