/*
 * Defines the WCF service contract for the submission service: Submit sends body parts under a
 * transaction class, Poll and Dispose address an existing transaction by correlation id, and
 * DataRequest fetches data by class. Each operation declares GGErrorException as its fault type,
 * so a service error arrives as a fault whose detail deserializes to that type. Three small enums
 * name functions, qualifiers and error kinds.
 */
using System.ComponentModel;
using System.ServiceModel;

namespace Solvodex.Submissions.WS
{
    [ServiceContract(Namespace = "http://www.government-gateway.cz/wcf/submission")]
    public interface IBusinessTransactions
    {
        [OperationContract]
        [FaultContract(typeof(GGErrorException))]
        PollResponse Poll(string correlationid, BindingList<OptionalParameter> optionals);

        [OperationContract]
        [FaultContract(typeof(GGErrorException))]
        PollResponse Submit(string tclass, BindingList<BodyPart> bodies, BindingList<OptionalParameter> optionals);

        [OperationContract]
        [FaultContract(typeof(GGErrorException))]
        void Dispose(string correlationid, BindingList<OptionalParameter> optionals);

        [OperationContract]
        [FaultContract(typeof(GGErrorException))]
        DataResponseBody DataRequest(string tclass, BindingList<OptionalParameter> optionals);
    }

    public enum enFunction { list, submit };

    public enum enQualifier { poll, request };

    public enum enServiceError { GeneraleError, AuthenticateError };
}
