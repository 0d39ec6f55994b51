/*
 * Writes a one-line record of each incoming request and each outgoing reply to the process's
 * standard error stream. ConsoleMessageTracer starts timing in AfterReceiveRequest and hands the
 * start time to WCF as correlation state. WCF passes that state to BeforeSendReply, which uses it
 * to compute the elapsed time. ConsoleMessageTracerBehaviour supplies the tracer instance to the
 * service.
 */
using System;
using System.Text;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;

namespace Calrotor.MobileBridge.WebService
{
    /// <summary>
    /// Implements a service per-call message tracer that logs HTTP method, URL, response code and duration.
    /// This tracer outputs to console window associated with the app.
    /// </summary>
    internal class ConsoleMessageTracer : IDispatchMessageInspector
    {
        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            // PathAndQuery keeps the query string but drops scheme and host, e.g. /api/items?id=3.
            string url = request.Headers.To.PathAndQuery;

            HttpRequestMessageProperty httpRequest = request.Properties[HttpRequestMessageProperty.Name] as HttpRequestMessageProperty;
            // Non-HTTP messages lack this property, so the method column is left empty instead of
            // failing.
            string method = httpRequest != null ? httpRequest.Method : string.Empty;

            var log = new StringBuilder();
            log.AppendFormat("> {0}\t{1}", method, url).AppendLine();

            Console.Error.Write(log.ToString());

            // The local start time is boxed and returned as correlation state for BeforeSendReply.
            return DateTime.Now;
        }

        public void BeforeSendReply(ref Message reply, object correlationState)
        {
            // Without correlation state the start falls back to now, so the logged duration is
            // about zero.
            DateTime startTime = correlationState != null ? (DateTime)correlationState : DateTime.Now;

            HttpResponseMessageProperty response = reply.Properties[HttpResponseMessageProperty.Name] as HttpResponseMessageProperty;
            // Replies without an HTTP response property are not logged at all.
            if (response == null)
            {
                return;
            }

            var log = new StringBuilder()
                .AppendFormat("< {0}", response.StatusCode);

            if (!string.IsNullOrWhiteSpace(response.StatusDescription))
            {
                log.AppendFormat("\t{0}", response.StatusDescription);
            }
            // The elapsed TimeSpan prints in its default form, so a 120 ms call shows as
            // 00:00:00.1200000.
            log.AppendFormat("\t{0}", DateTime.Now.Subtract(startTime)).AppendLine();

            Console.Error.Write(log.ToString());
        }
    }

    /// <summary>
    /// Service behavior helps register an custom per-call tracer <see cref="ConsoleMessageTracer"/>
    /// </summary>
    internal class ConsoleMessageTracerBehaviour : ServiceMessageInspectorBehavior
    {
        protected override IDispatchMessageInspector Inspector
        {
            get
            {
                // A new tracer is created on each read; start times travel in the correlation
                // state, so the tracer keeps nothing between calls.
                return new ConsoleMessageTracer();
            }
        }
    }

}
