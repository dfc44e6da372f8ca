/*
 * Holds one poll result as a data contract in the same submission namespace as BodyPart. Each
 * public property wraps a private field and is a data member named after itself; with no Order
 * values set, DataContractSerializer writes them in alphabetical order, not declaration order. No
 * setter checks its value.
 */
using System;
using System.Runtime.Serialization;


namespace Solvodex.Submissions.WS
{ 
    [DataContract(Namespace="http://www.government-gateway.cz/wcf/submission")]
    public class PollResponse
    {
        private string _CorrelationID;

        [DataMember]
        public string CorrelationID
        {
            get { return _CorrelationID; }
            set { _CorrelationID = value; }
        }

        private string _Class;

        [DataMember]
        public string Class
        {
            get { return _Class; }
            set { _Class = value; }
        }

        private string _Function;

        [DataMember]
        public string Function
        {
            get { return _Function; }
            set { _Function = value; }
        }

        private string _Qualifier;

        [DataMember]
        public string Qualifier
        {
            get { return _Qualifier; }
            set { _Qualifier = value; }
        }

        private DateTime _GatewayTimestamp;

        [DataMember]
        public DateTime GatewayTimestamp
        {
            get { return _GatewayTimestamp; }
            set { _GatewayTimestamp = value; }
        }

        private string _BodyBase64XML;

        /// <summary>
        /// A plain string; nothing here decodes it as base64 or parses it as XML.
        /// </summary>
        [DataMember]
        public string BodyBase64XML
        {
            get { return _BodyBase64XML; }
            set { _BodyBase64XML = value; }
        }

        private TimeSpan _PollInterval;

        [DataMember]
        public TimeSpan PollInterval
        {
            get { return _PollInterval; }
            set { _PollInterval = value; }
        }

        GovTalkErrors _GovTalkErrors;

        [DataMember]
        public GovTalkErrors GovTalkErrors
        {
            get { return _GovTalkErrors; }
            set { _GovTalkErrors = value; }
        }
    }
}
