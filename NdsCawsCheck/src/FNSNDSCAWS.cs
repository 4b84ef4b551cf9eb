using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;

namespace NdsCawsCheck.FNSNDSCAWS
{
    /// <summary>
    /// Client of the tax service that checks counterparties: SOAP 1.1, a body NdsRequest of NP elements,
    /// answered by NdsResponse of NP elements with their State.
    /// </summary>
    [ServiceContract(Namespace = FNSNDSCAWS_Port.Namespace)]
    public interface FNSNDSCAWS_Port
    {
        const string Namespace = "urn:ndscaws";

        [OperationContract(Action = "NdsRequest", ReplyAction = "*")]
        [XmlSerializerFormat]
        NdsResponse NdsRequest(NdsRequest request);
    }

    public class FNSNDSCAWS_PortClient : ClientBase<FNSNDSCAWS_Port>
    {
        public FNSNDSCAWS_PortClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        public NdsResponse NdsRequest(NdsRequestNP[] NP)
        {
            return Channel.NdsRequest(new NdsRequest { NP = NP });
        }
    }

    [MessageContract(WrapperName = "NdsRequest", WrapperNamespace = FNSNDSCAWS_Port.Namespace)]
    public class NdsRequest
    {
        [MessageBodyMember(Namespace = FNSNDSCAWS_Port.Namespace)]
        [XmlElement("NP")]
        public NdsRequestNP[] NP;
    }

    public class NdsRequestNP
    {
        [XmlAttribute]
        public string INN;

        [XmlAttribute]
        public string KPP;

        [XmlAttribute]
        public string DT;
    }

    /// <summary>
    /// errMsg is set by the checker itself when the request failed.
    /// </summary>
    [MessageContract(WrapperName = "NdsResponse", WrapperNamespace = FNSNDSCAWS_Port.Namespace)]
    public class NdsResponse
    {
        [MessageBodyMember(Namespace = FNSNDSCAWS_Port.Namespace)]
        [XmlElement("NP")]
        public NdsResponseNP[] NP;

        [MessageBodyMember(Namespace = FNSNDSCAWS_Port.Namespace)]
        public string errMsg;
    }

    public class NdsResponseNP : NdsRequestNP
    {
        [XmlAttribute]
        public NdsResponseNPState State;
    }

    /// <summary>
    /// The service's state codes, in order.
    /// </summary>
    public enum NdsResponseNPState
    {
        [XmlEnum("0")] Item0,
        [XmlEnum("1")] Item1,
        [XmlEnum("2")] Item2,
        [XmlEnum("3")] Item3,
        [XmlEnum("4")] Item4,
        [XmlEnum("5")] Item5,
        [XmlEnum("6")] Item6,
        [XmlEnum("7")] Item7,
        [XmlEnum("8")] Item8,
        [XmlEnum("9")] Item9,
        [XmlEnum("10")] Item10,
        [XmlEnum("11")] Item11,
        [XmlEnum("12")] Item12
    }
}
