/*
 * WCF data contracts in the gateway's submission namespace, covering optional call parameters,
 * SOAP fault details and error lists. DataContractSerializer maps each DataMember by its property
 * name, and GovTalkErrors serializes as a list of Error items.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Solvodex.Submissions.WS
{
    [DataContract(Namespace = "http://www.government-gateway.cz/wcf/submission")]
    public class OptionalParameter
    {
        [DataMember]
        public string ParameterName { get; set; }
        [DataMember]
        public string ParameterType { get; set; }
        [DataMember]
        public string ParameterValue { get; set; }
    }

    /// <summary>
    /// The detail of the gateway's SOAP faults.
    /// </summary>
    [DataContract(Namespace = "http://www.government-gateway.cz/wcf/submission")]
    public class GGErrorException
    {
        [DataMember]
        public int Number { get; set; }
        [DataMember]
        public string RaisedBy { get; set; }
        [DataMember]
        public string Type { get; set; }
        [DataMember]
        public string Text { get; set; }
    }

    /// <summary>
    /// The error texts the gateway reports with an answer.
    /// </summary>
    [CollectionDataContract(Namespace = "http://www.government-gateway.cz/wcf/submission", ItemName = "Error")]
    public class GovTalkErrors : List<string>
    {
    }

    /// <summary>
    /// Has no members, so DataContractSerializer drops whatever the gateway puts in this body.
    /// </summary>
    [DataContract(Namespace = "http://www.government-gateway.cz/wcf/submission")]
    public class DataResponseBody
    {
    }
}
