using System.Xml.Serialization;

namespace Solvodex.Dzdpn
{
    /// <summary>
    /// The body of the gateway's answer, as far as Xml.Decode reads it:
    /// bodies/Body/Message/Body/ProcessingResponse/Data, the Message in the envelope namespace.
    /// </summary>
    [XmlRoot("bodies", Namespace = "")]
    public class bodies
    {
        public bodiesBody Body { get; set; }
    }

    public class bodiesBody
    {
        [XmlElement(Namespace = Message.Namespace)]
        public Message Message { get; set; }
    }

    [XmlType(Namespace = Message.Namespace)]
    public class Message
    {
        public const string Namespace = "http://www.cssz.cz/XMLSchema/envelope";

        public MessageBody Body { get; set; }
    }

    [XmlType(Namespace = Message.Namespace)]
    public class MessageBody
    {
        public ProcessingResponse ProcessingResponse { get; set; }
    }

    [XmlType(Namespace = Message.Namespace)]
    public class ProcessingResponse
    {
        public Data Data { get; set; }
    }

    [XmlType(Namespace = Message.Namespace)]
    public class Data
    {
        [XmlText]
        public string Value { get; set; }
    }
}
