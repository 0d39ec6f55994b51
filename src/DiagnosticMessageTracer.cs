/*
 * Traces each HTTP request and reply, including every header, through System.Diagnostics.Trace
 * under the categories HTTP Request and HTTP Response. AfterReceiveRequest builds a "METHOD path"
 * identifier and logs it with the request headers. It then returns the identifier with a UTC
 * timestamp in a private MessageCorrelation object. WCF passes that object to BeforeSendReply,
 * which prefixes the reply log with the identifier and the elapsed time. Both directions share
 * AppendHeaders, which masks the Authorization value, and DiagnosticMessageTracerBehaviour
 * supplies a new tracer instance.
 */
using System;
using System.Net;
using System.Text;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;

namespace Calrotor.MobileBridge.WebService
{
    /// <summary>
    /// Implements a service per-call message tracer that logs HTTP headers and response code.
    /// This tracer uses <see cref="System.Diagnostics.Trace"/> to write out the log.
    /// </summary>
    internal class DiagnosticMessageTracer : IDispatchMessageInspector
    {
        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            HttpRequestMessageProperty httpRequest = request.Properties[HttpRequestMessageProperty.Name] as HttpRequestMessageProperty;
            if (httpRequest == null)
            {
                // Without HTTP request data nothing is logged and the correlation state is null,
                // so the matching reply log carries no identifier or duration.
                return null;
            }

            var log = new StringBuilder();
            string url = request.Headers.To.PathAndQuery;
            string identifier = string.Format("{0} {1}", httpRequest.Method, url);

            log.Append(identifier + ";");
            log.AppendLine();
            AppendHeaders(log, httpRequest.Headers);

            Trace.WriteLine(log.ToString(), "HTTP Request");

            return new MessageCorrelation
            {
                RequestIdentifier = identifier,
                Timestamp = DateTime.UtcNow
            };
        }

        public void BeforeSendReply(ref Message reply, object correlationState)
        {
            HttpResponseMessageProperty httpResponse = reply.Properties[HttpResponseMessageProperty.Name] as HttpResponseMessageProperty;
            if (httpResponse == null)
            {
                return;
            }

            var log = new StringBuilder();
            var messageCorrelation = correlationState as MessageCorrelation;
            if (messageCorrelation != null)
            {
                // Example: GET /items?id=3 answered after 45 ms gives "GET
                // /items?id=3;\tDuration:00:00:00.0450000;\t" before the status part.
                log.AppendFormat("{0};\tDuration:{1};\t", messageCorrelation.RequestIdentifier, DateTime.UtcNow - messageCorrelation.Timestamp);
            }
            log.Append(string.Format("Status:{0} {1};", httpResponse.StatusCode, httpResponse.StatusDescription));
            log.AppendLine();
            AppendHeaders(log, httpResponse.Headers);

            Trace.WriteLine(log.ToString(), "HTTP Response");
        }

        private static void AppendHeaders(StringBuilder sb, WebHeaderCollection headers)
        {
            foreach (var key in headers.AllKeys)
            {
                // The Authorization value is written as **** so the credential itself does not
                // appear in the trace output.
                string val = key != "Authorization" ? headers[key] : "****";
                sb.AppendLine(key + ":" + val);
            }
        }

        /// <summary>
        /// Carries one call's request identifier and UTC arrival time from AfterReceiveRequest to
        /// BeforeSendReply.
        /// </summary>
        private class MessageCorrelation
        {
            public string                RequestIdentifier;
            public DateTime              Timestamp;
        }
    }

    /// <summary>
    /// Service behavior helps register an custom per-call tracer <see cref="DiagnosticMessageTracer"/>
    /// </summary>
    internal class DiagnosticMessageTracerBehaviour : ServiceMessageInspectorBehavior
    {
        protected override IDispatchMessageInspector Inspector
        {
            get
            {
                return new DiagnosticMessageTracer();
            }
        }
    }

}
