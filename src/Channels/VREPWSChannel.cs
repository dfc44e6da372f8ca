/*
 * Sends submissions to a SOAP web service over WCF and follows them through submit, poll and
 * dispose calls. Each public operation builds a fresh ServiceClient with CreateProxyClient,
 * attaches a "key" optional parameter and calls the service. It then publishes request and reply
 * bytes through the base class's data events and routes the reply through DecodeAck into
 * InternalDecode, which derives a SubmissionStatus. The void methods report only through events
 * and Trace, while the Ex variants also return a PollResponseEx carrying the raw text, the decoded
 * ack or an error message. Every exception raised from the service call onward is caught and
 * traced, never rethrown.
 */
using Solvodex.DAL;
using Solvodex.Settings;
using Solvodex.Submissions;
using Solvodex.Submissions.WS;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Xml;

namespace Solvodex.Channels
{
    internal class VREPWSChannel : ChannelBase
    {
        /// <summary>
        /// Endpoint address that CreateProxyClient uses whenever it gets no address, which is the
        /// case for every call in this class, so it has to be set before any operation runs.
        /// </summary>
        public string URIAnonymous { get; set; }

        protected override string InternalDisplayName()
        {
            // Fixed label used in the trace messages of every operation.
            return "VREPWS(SOAP)";
        }

        /// <summary>
        /// Submits one message and reports the outcome through events: the stripped request bytes
        /// as "submit" data, the base64-decoded reply as "ack" data, and after DecodeAck a
        /// SubmissionRecord built from this.Ack as created. Building and parsing the request happen
        /// before the try block, so failures there reach the caller, whereas any failure from
        /// Submit onward is only traced.
        /// </summary>
        public override void SendSubmission(SubmissionBase submission)
        {
            Trace.WriteLine(string.Format("Reading settings for channel {0}", InternalDisplayName()));

            Trace.WriteLine("Encoding submission");
            // Only the inner XML of the envelope's Body is sent; GetMinimalMessage returns null
            // when there is no such element.
            byte[] rawRequest = this.GetMinimalMessage(ref submission);
            // Raised before parsing, so listeners receive the bytes even when LoadXml then rejects
            // them.
            this.OnSubmissionData(new SubmissionDataEventArgs(submission.InternalID, ref rawRequest, "submit"));
            XmlDocument doc = new XmlDocument();
            // LoadXml needs a single root element, so a Body holding several sibling elements
            // throws XmlException here, outside the try block.
            doc.LoadXml(Encoding.UTF8.GetString(rawRequest));

            // The service receives the request as one body part with Id "0" whose content is the
            // parsed root element.
            BodyPart bodyPart = new BodyPart()
            {
                Id = "0",
                Body = doc.DocumentElement
            };
            BindingList<BodyPart> bodyparts = new BindingList<BodyPart>();
            bodyparts.Add(bodyPart);

            BindingList<OptionalParameter> parameters = new BindingList<OptionalParameter>();
            // The "key" parameter carries submission.ID.Value; the decode step later receives that
            // same value as VS, and polling and disposal send SubmissionInfo.VS under the same
            // name.
            parameters.Add(new OptionalParameter() { ParameterName = "key", ParameterType = "vars", ParameterValue = submission.ID.Value });
            parameters.Add(new OptionalParameter() { ParameterName = "timestampversion", ParameterValue = "xmldsig" });
            ServiceClient proxy = CreateProxyClient();
            try
            {
                // The submission's ClassName is passed as the transaction class; a declared
                // service error arrives as FaultException.
                var response = proxy.Submit(submission.ClassName, bodyparts, parameters);
                // A malformed base64 value throws FormatException, which only the general catch
                // below handles.
                byte[] rawResponse = Convert.FromBase64String(response.BodyBase64XML);
                this.OnSubmissionData(new SubmissionDataEventArgs(submission.InternalID, ref rawResponse, "ack"));
                Trace.WriteLine("Decoding ack");
                SubmissionStatus status;
                // The returned AckInfo and status are discarded here; InternalDecode has already
                // written its result to the inherited ack field.
                this.DecodeAck(ref response, submission, out status);
                // A created record is raised only when decoding succeeds, since any exception
                // skips this line.
                this.OnSubmissionCreated(new SubmissionCreatedEventArgs(new SubmissionRecord(this.Ack, this.DisplayName)));
            }
            catch (FaultException ex)
            {
                try
                {
                    // GetDetail deserializes the fault detail as GGErrorException; when the detail
                    // is absent or of another type it throws, and the inner catch falls back to
                    // the fault message.
                    MessageFault fault = ex.CreateMessageFault();
                    GGErrorException gge = fault.GetDetail<GGErrorException>();
                    Trace.WriteLine(string.Format("VREP Exception: {0} {1} {2} {3}", gge.Number, gge.RaisedBy, gge.Type, gge.Text));
                }
                catch
                {
                    Trace.WriteLine("VREP Exception: " + ex.Message);
                }
            }
            catch (XmlException xe)
            {
                Trace.WriteLine(string.Format("Exception: {0}", xe.ToString()));
            }
            catch (System.ServiceModel.Security.MessageSecurityException msx)
            {
                Trace.WriteLine(string.Format("Exception: {0}", msx.ToString()));
            }
            catch (Exception ex)
            {
                Trace.WriteLine(string.Format("Exception: {0}", ex.ToString()));
            }
        }

        /// <summary>
        /// Same submit sequence as SendSubmission, but it also returns a PollResponseEx holding the
        /// service reply, the listener's last request text, the decoded XML and the AckInfo, or the
        /// error text in Exception on failure.
        /// </summary>
        public PollResponseEx SendSubmissionEx(SubmissionBase submission)
        {
            Trace.WriteLine(string.Format("Reading settings for channel {0}", InternalDisplayName()));

            Trace.WriteLine("Encoding submission");
            byte[] rawRequest = this.GetMinimalMessage(ref submission);
            this.OnSubmissionData(new SubmissionDataEventArgs(submission.InternalID, ref rawRequest, "submit"));
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(Encoding.UTF8.GetString(rawRequest));

            BodyPart bodyPart = new BodyPart()
            {
                Id = "0",
                Body = doc.DocumentElement
            };
            BindingList<BodyPart> bodyparts = new BindingList<BodyPart>();
            bodyparts.Add(bodyPart);

            BindingList<OptionalParameter> parameters = new BindingList<OptionalParameter>();
            parameters.Add(new OptionalParameter() { ParameterName = "key", ParameterType = "vars", ParameterValue = submission.ID.Value });
            parameters.Add(new OptionalParameter() { ParameterName = "timestampversion", ParameterValue = "xmldsig" });
            ServiceClient proxy = CreateProxyClient();

            // Placeholder returned with only Exception set when Submit itself fails; once Submit
            // returns it is replaced, so fields filled before a later failure stay on the returned
            // object.
            PollResponseEx rex = new PollResponseEx(null);

            try
            {
                var response = proxy.Submit(submission.ClassName, bodyparts, parameters);
                rex = new PollResponseEx(response);
                // Tag holds the text found in the proxy listener's LastRequest after Submit
                // returns.
                rex.Tag = proxy.Listener.LastRequest;
                byte[] rawResponse = Convert.FromBase64String(response.BodyBase64XML);
                // The reply is decoded as UTF-8; for example base64 "PGE+PC9hPg==" becomes
                // "<a></a>".
                rex.BodyXML = System.Text.Encoding.UTF8.GetString(rawResponse);

                this.OnSubmissionData(new SubmissionDataEventArgs(submission.InternalID, ref rawResponse, "ack"));
                Trace.WriteLine("Decoding ack");
                SubmissionStatus status;
                var ack = this.DecodeAck(ref response, submission, out status);
                rex.AckInfo = ack;
                this.OnSubmissionCreated(new SubmissionCreatedEventArgs(new SubmissionRecord(this.Ack, this.DisplayName)));
            }
            catch (FaultException ex)
            {
                try
                {
                    MessageFault fault = ex.CreateMessageFault();
                    GGErrorException gge = fault.GetDetail<GGErrorException>();
                    rex.Exception = string.Format("VREP Exception: {0} {1} {2} {3}", gge.Number, gge.RaisedBy, gge.Type, gge.Text);
                }
                catch
                {
                    rex.Exception = "VREP Exception: " + ex.Message;
                }
                // Traced after either branch, so the detailed and the fallback message are both
                // logged the same way.
                Trace.WriteLine(rex.Exception);
            }
            catch (XmlException xe)
            {
                rex.Exception = xe.ToString();
                Trace.WriteLine(string.Format("Exception: {0}", xe.ToString()));
            }
            catch (System.ServiceModel.Security.MessageSecurityException msx)
            {
                rex.Exception = msx.ToString();
                Trace.WriteLine(string.Format("Exception: {0}", msx.ToString()));
            }
            catch (Exception ex)
            {
                rex.Exception = ex.ToString();
                Trace.WriteLine(string.Format("Exception: {0}", ex.ToString()));
            }

            return rex;
        }

        /// <summary>
        /// Polls the service for the transaction named by submission.ID, publishes the listener's
        /// request text as "poll" data and its reply text as "resp" data, then raises the status
        /// that DecodeAck derives. Unlike submit, the decoded reply body is not raised as data
        /// here; only InternalDecode may publish it as "response.decoded".
        /// </summary>
        public override void PollForResponse(SubmissionInfo submission)
        {
            Trace.WriteLine(string.Format("Reading settings for channel {0}", InternalDisplayName()));
            ServiceClient proxy = CreateProxyClient();
            BindingList<OptionalParameter> parameters = new BindingList<OptionalParameter>();
            parameters.Add(new OptionalParameter() { ParameterName = "key", ParameterType = "vars", ParameterValue = submission.VS });
            try
            {
                Trace.WriteLine("Encoding poll");
                var response = proxy.Poll(submission.ID, parameters);
                // Both helpers read what the listener recorded, so they run straight after Poll on
                // the same proxy.
                this.ProcessRequest(proxy, submission.internalID, "poll");
                this.ProcessResponse(proxy, submission.internalID, "resp");
                Trace.WriteLine("Decoding response");
                SubmissionStatus status;
                this.DecodeAck(ref response, submission, out status);

                // The status is created, sent or finished, as chosen in InternalDecode.
                this.OnSubmissionStatus(new SubmissionStatusEventArgs(submission.internalID, status));
            }
            catch (FaultException ex)
            {
                try
                {
                    MessageFault fault = ex.CreateMessageFault();
                    GGErrorException gge = fault.GetDetail<GGErrorException>();
                    Trace.WriteLine(string.Format("VREP Exception: {0} {1} {2} {3}", gge.Number, gge.RaisedBy, gge.Type, gge.Text));
                }
                catch
                {
                    Trace.WriteLine("VREP Exception: " + ex.Message);
                }
            }
            catch (XmlException xe)
            {
                Trace.WriteLine(string.Format("Exception: {0}", xe.ToString()));
            }
            catch (System.ServiceModel.Security.MessageSecurityException msx)
            {
                Trace.WriteLine(string.Format("Exception: {0}", msx.ToString()));
            }
            catch (Exception ex)
            {
                Trace.WriteLine(string.Format("Exception: {0}", ex.ToString()));
            }
        }

        /// <summary>
        /// Poll variant that also returns the reply, the decoded body, the last request text and
        /// the AckInfo in a PollResponseEx; the same data and status events fire as in
        /// PollForResponse.
        /// </summary>
        public PollResponseEx PollForResponseEx(SubmissionInfo submission)
        {
            Trace.WriteLine(string.Format("Reading settings for channel {0}", InternalDisplayName()));
            ServiceClient proxy = CreateProxyClient();
            BindingList<OptionalParameter> parameters = new BindingList<OptionalParameter>();
            parameters.Add(new OptionalParameter() { ParameterName = "key", ParameterType = "vars", ParameterValue = submission.VS });
            // As in SendSubmissionEx, this placeholder is what comes back with only Exception set
            // when Poll itself fails.
            PollResponseEx rex = new PollResponseEx(null);
            try
            {
                Trace.WriteLine("Encoding poll");
                var response = proxy.Poll(submission.ID, parameters);
                rex = new PollResponseEx(response);
                byte[] rawResponse = Convert.FromBase64String(response.BodyBase64XML);
                rex.BodyXML = System.Text.Encoding.UTF8.GetString(rawResponse);
                rex.Tag = proxy.Listener.LastRequest;
                this.ProcessRequest(proxy, submission.internalID, "poll");
                this.ProcessResponse(proxy, submission.internalID, "resp");
                Trace.WriteLine("Decoding response");
                SubmissionStatus status;
                var ack = this.DecodeAck(ref response, submission, out status);
                rex.AckInfo = ack;
                this.OnSubmissionStatus(new SubmissionStatusEventArgs(submission.internalID, status));
            }
            catch (FaultException ex)
            {
                try
                {
                    MessageFault fault = ex.CreateMessageFault();
                    GGErrorException gge = fault.GetDetail<GGErrorException>();
                    rex.Exception = string.Format("VREP Exception: {0} {1} {2} {3}", gge.Number, gge.RaisedBy, gge.Type, gge.Text);
                }
                catch
                {
                    rex.Exception = "VREP Exception: " + ex.Message;
                }
                Trace.WriteLine(rex.Exception);
            }
            catch (XmlException xe)
            {
                rex.Exception = xe.ToString();
                Trace.WriteLine(string.Format("Exception: {0}", xe.ToString()));
            }
            catch (System.ServiceModel.Security.MessageSecurityException msx)
            {
                rex.Exception = msx.ToString();
                Trace.WriteLine(string.Format("Exception: {0}", msx.ToString()));
            }
            catch (Exception ex)
            {
                rex.Exception = ex.ToString();
                Trace.WriteLine(string.Format("Exception: {0}", ex.ToString()));
            }

            return rex;
        }

        /// <summary>
        /// Asks the service to dispose of the transaction; Dispose returns nothing, so the status
        /// is set to finished directly rather than decoded. The captured request and reply are
        /// published under submission.ID with data ids "poll" and "close", while the status event
        /// uses submission.internalID.
        /// </summary>
        public override void CompleteTransaction(SubmissionInfo submission)
        {
            Trace.WriteLine(string.Format("Reading settings for channel {0}", InternalDisplayName()));
            ServiceClient proxy = CreateProxyClient();
            BindingList<OptionalParameter> parameters = new BindingList<OptionalParameter>();
            parameters.Add(new OptionalParameter() { ParameterName = "key", ParameterType = "vars", ParameterValue = submission.VS });
            try
            {
                Trace.WriteLine("Encoding delete");
                proxy.Dispose(submission.ID, parameters);
                this.ProcessRequest(proxy, submission.ID, "poll");
                this.ProcessResponse(proxy, submission.ID, "close");
                Trace.WriteLine("Decoding response");
                // Reaching this line means Dispose returned without a fault.
                SubmissionStatus status = SubmissionStatus.finished;
                this.OnSubmissionStatus(new SubmissionStatusEventArgs(submission.internalID, status));
            }
            catch (FaultException ex)
            {
                try
                {
                    MessageFault fault = ex.CreateMessageFault();
                    GGErrorException gge = fault.GetDetail<GGErrorException>();
                    Trace.WriteLine(string.Format("VREP Exception: {0} {1} {2} {3}", gge.Number, gge.RaisedBy, gge.Type, gge.Text));
                }
                catch
                {
                    Trace.WriteLine("VREP Exception: " + ex.Message);
                }
            }
            catch (System.ServiceModel.Security.MessageSecurityException msx)
            {
                Trace.WriteLine(string.Format("Exception: {0}", msx.ToString()));
            }
            catch (Exception ex)
            {
                Trace.WriteLine(string.Format("Exception: {0}", ex.ToString()));
            }
        }

        /// <summary>
        /// Dispose variant returning a PollResponseEx with no service response object; Tag and
        /// BodyXML take the listener's last request and response text.
        /// </summary>
        public PollResponseEx CompleteTransactionEx(SubmissionInfo submission)
        {
            Trace.WriteLine(string.Format("Reading settings for channel {0}", InternalDisplayName()));
            ServiceClient proxy = CreateProxyClient();
            BindingList<OptionalParameter> parameters = new BindingList<OptionalParameter>();
            parameters.Add(new OptionalParameter() { ParameterName = "key", ParameterType = "vars", ParameterValue = submission.VS });
            PollResponseEx rex = new PollResponseEx(null);
            try
            {
                Trace.WriteLine("Encoding delete");
                proxy.Dispose(submission.ID, parameters);
                rex = new PollResponseEx(null);
                rex.Tag = proxy.Listener.LastRequest;
                rex.BodyXML = proxy.Listener.LastResponse;
                this.ProcessRequest(proxy, submission.ID, "poll");
                this.ProcessResponse(proxy, submission.ID, "close");
                Trace.WriteLine("Decoding response");
                SubmissionStatus status = SubmissionStatus.finished;
                this.OnSubmissionStatus(new SubmissionStatusEventArgs(submission.internalID, status));
            }
            catch (FaultException ex)
            {
                try
                {
                    MessageFault fault = ex.CreateMessageFault();
                    GGErrorException gge = fault.GetDetail<GGErrorException>();
                    rex.Exception = string.Format("VREP Exception: {0} {1} {2} {3}", gge.Number, gge.RaisedBy, gge.Type, gge.Text);
                }
                catch
                {
                    rex.Exception = "VREP Exception: " + ex.Message;
                }
                Trace.WriteLine(rex.Exception);
            }
            catch (System.ServiceModel.Security.MessageSecurityException msx)
            {
                rex.Exception = msx.ToString();
                Trace.WriteLine(string.Format("Exception: {0}", msx.ToString()));
            }
            catch (Exception ex)
            {
                rex.Exception = ex.ToString();
                Trace.WriteLine(string.Format("Exception: {0}", ex.ToString()));
            }

            return rex;
        }

        /// <summary>
        /// Encodes the whole submission, parses it, and returns the UTF-8 bytes of the inner XML of
        /// the root GovTalkMessage's Body child. The XPath compares local-name() only, so the
        /// elements match under any namespace or prefix. When the Body holds one Request element,
        /// only that element's markup is returned. The result is null when the root is not
        /// GovTalkMessage or has no direct Body child.
        /// </summary>
        protected override byte[] GetMinimalMessage(ref SubmissionBase submission)
        {
            Trace.WriteLine(string.Format("Reading settings for channel {0}", InternalDisplayName()));
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(System.Text.Encoding.UTF8.GetString(submission.Encode()));
            XmlNode body = doc.SelectSingleNode("/*[local-name()='GovTalkMessage']/*[local-name()='Body']");
            if (body != null)
            {
                return System.Text.Encoding.UTF8.GetBytes(body.InnerXml);
            }
            return null;
        }

        public override AckInfo DecodeAck(ref byte[] response, SubmissionInfo submissionInfo, out SubmissionStatus status)
        {
            throw new NotImplementedException();
        }

        public override AckInfo DecodeAck(ref byte[] response, SubmissionBase submission, out SubmissionStatus status)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Decodes a service reply for a stored submission, passing SubmissionInfo.VS as the VS
        /// value.
        /// </summary>
        public AckInfo DecodeAck(ref Solvodex.Submissions.WS.PollResponse response, SubmissionInfo submissionInfo, out SubmissionStatus status)
        {
            return this.InternalDecode(ref response, submissionInfo.ClassName, submissionInfo.internalID, submissionInfo.VS, out status);
        }

        /// <summary>
        /// Same decoding for a live submission, where ID.Value plays the role of VS.
        /// </summary>
        public AckInfo DecodeAck(ref Solvodex.Submissions.WS.PollResponse response, SubmissionBase submission, out SubmissionStatus status)
        {
            return this.InternalDecode(ref response, submission.ClassName, submission.InternalID, submission.ID.Value, out status);
        }

        public override AckInfo DecodeResp(ref byte[] response, SubmissionInfo submissionInfo, out SubmissionStatus status)
        {
            throw new NotImplementedException();
        }

        public override AckInfo DecodeResp(ref byte[] response, SubmissionBase submission, out SubmissionStatus status)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Each DecodeResp overload behaves exactly like the DecodeAck overload with the same
        /// parameters, since both forward to InternalDecode.
        /// </summary>
        public AckInfo DecodeResp(ref Solvodex.Submissions.WS.PollResponse response, SubmissionInfo submissionInfo, out SubmissionStatus status)
        {
            return this.InternalDecode(ref response, submissionInfo.ClassName, submissionInfo.internalID, submissionInfo.VS, out status);
        }

        public AckInfo DecodeResp(ref Solvodex.Submissions.WS.PollResponse response, SubmissionBase submission, out SubmissionStatus status)
        {
            return this.InternalDecode(ref response, submission.ClassName, submission.InternalID, submission.ID.Value, out status);
        }

        /// <summary>
        /// Decodes the reply through WSResponse and picks a SubmissionStatus. It then writes the
        /// internal ID, class, VS and status name onto the result, which is stored in the inherited
        /// ack field and returned from there, so it persists after the call.
        /// </summary>
        AckInfo InternalDecode(ref Solvodex.Submissions.WS.PollResponse response, string className, string internalID, string VS, out SubmissionStatus status)
        {
            WSResponse wscmd = new WSResponse();
            byte[] data = new byte[0];
            // WSResponse is set up with an empty payload and only the VS pair; the reply itself is
            // handed to Decode on the next line.
            wscmd.Initialize(ref data, new KeyValuePair<string, string>("VS", VS), null, null, null);
            AckInfo ackInfo = new AckInfo();
            byte[] decoded = wscmd.Decode(ref response, out ackInfo);
            // Default when neither rule below matches.
            status = SubmissionStatus.created;
            // The match ignores case: function "Submit" with qualifier "Response" gives sent,
            // while qualifier "Error" gives sent only when ackInfo.ID is not blank, so an error
            // whose ID is " " stays created.
            if (ackInfo.function.ToLower() == "submit" && (ackInfo.qualifier.ToLower() == "response" || (ackInfo.qualifier.ToLower() == "error" && !string.IsNullOrWhiteSpace(ackInfo.ID))))
            {
                status = SubmissionStatus.sent;
                // The decoded payload is published as "response.decoded" only for replies judged
                // sent that also produced bytes.
                if (decoded != null)
                    OnSubmissionResponse(new SubmissionDataEventArgs(internalID, ref decoded, "response.decoded"));
            }
            // A "delete" reply with qualifier "response" gives finished; the two rules cannot both
            // match because they require different functions.
            if (ackInfo.function.ToLower() == "delete" && ackInfo.qualifier.ToLower() == "response")
            {
                status = SubmissionStatus.finished;
            }
            ack = ackInfo;
            ack.internalID = internalID;
            ack.Class = className;
            ack.VS = VS;
            // Status is stored as the enum name, for example "sent".
            ack.status = status.ToString();
            return ack;
        }

        /// <summary>
        /// Builds a new ServiceClient on every call, over a WSHttpBinding with message-level
        /// security and no client credential; the address falls back to URIAnonymous when it is
        /// null or empty.
        /// </summary>
        ServiceClient CreateProxyClient(string address = null)
        {
            if (string.IsNullOrEmpty(address))
                address = URIAnonymous;
            WSHttpBinding httpSignBinding = new WSHttpBinding(SecurityMode.Message);
            httpSignBinding.UseDefaultWebProxy = true;
            // No security context session is set up and the service credential is not negotiated,
            // so each message is secured on its own without extra handshake exchanges.
            httpSignBinding.Security.Message.EstablishSecurityContext = false;
            httpSignBinding.Security.Message.NegotiateServiceCredential = false;
            // WCF rejects replies larger than 512000 bytes; a single string inside a message may
            // be up to 640000 characters.
            httpSignBinding.MaxReceivedMessageSize = 512000;
            httpSignBinding.ReaderQuotas.MaxStringContentLength = 640000;
            // new TimeSpan(0, TIMEOUT, 0) is TIMEOUT minutes; a value of 2, for example, gives
            // 00:02:00 for both sending and opening.
            httpSignBinding.SendTimeout = new TimeSpan(0, TIMEOUT, 0);
            httpSignBinding.OpenTimeout = new TimeSpan(0, TIMEOUT, 0);
            httpSignBinding.Security.Message.ClientCredentialType = System.ServiceModel.MessageCredentialType.None;
            return new ServiceClient(httpSignBinding, new EndpointAddress(address), true);
        }

        /// <summary>
        /// Publishes the listener's last request text as UTF-8 bytes under the given data id;
        /// nothing is raised when no request was recorded.
        /// </summary>
        private void ProcessRequest(ServiceClient proxy, string internalId, string dataId)
        {
            var doc = proxy.Listener.LastRequest;
            if (doc != null)
            {
                byte[] body = Encoding.UTF8.GetBytes(doc);
                this.OnSubmissionData(new SubmissionDataEventArgs(internalId, ref body, dataId));
            }
        }

        /// <summary>
        /// Same as ProcessRequest, but for the listener's last response text.
        /// </summary>
        private void ProcessResponse(ServiceClient proxy, string internalId, string dataId)
        {
            var doc = proxy.Listener.LastResponse;
            if (doc != null)
            {
                byte[] body = Encoding.UTF8.GetBytes(doc);
                this.OnSubmissionData(new SubmissionDataEventArgs(internalId, ref body, dataId));
            }
        }
    }
}
