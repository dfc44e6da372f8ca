/*
 * Data contract pairing a string Id with an XML element Body.
 */
using System.Runtime.Serialization;
using System.Xml;


namespace Solvodex.Submissions.WS
{
    [DataContract(Namespace = "http://www.government-gateway.cz/wcf/submission")]
    public class BodyPart
    {
        [DataMember]
        public string Id;
        [DataMember]
        public XmlElement Body;		
    }
}
