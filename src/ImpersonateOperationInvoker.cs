/*
 * Decorates an operation invoker so that the session held by ISessionContextAccessor is cleared
 * after each call, and failures are logged and turned into HTTP faults. Synchronous calls go
 * through Invoke. Asynchronous calls go through InvokeBegin and InvokeEnd, with the session
 * cleared when InvokeEnd finishes or when InvokeBegin fails.
 */
using System;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using Calrotor.BaseLibCS;

namespace Calrotor.MobileBridge.WebService {

    class ImpersonateOperationInvoker : IOperationInvoker {

        private IOperationInvoker _innerOperationInvoker;
        private ISessionContextAccessor _sessionContextAccessor;

        public ImpersonateOperationInvoker(IOperationInvoker invoker, ISessionContextAccessor sessionContextAccessor) {
            _innerOperationInvoker = invoker;
            _sessionContextAccessor = sessionContextAccessor;
        }

        public object[] AllocateInputs() {
            return _innerOperationInvoker.AllocateInputs();
        }

        public object Invoke(object instance, object[] inputs, out object[] outputs) {

            try {
                return _innerOperationInvoker.Invoke(instance, inputs, out outputs);
            }
            catch (Exception exc) { 
                // ReportException throws a new fault for most exceptions, so the rethrow below is
                // reached only for WebFaultException types; the finally block runs in both cases.
                ReportException(exc); 
                throw;
            }
            finally {
                // This runs after success and after failure alike, so no synchronous call leaves
                // its session set.
                _sessionContextAccessor.ClearSession();
            }
        }

        /// <summary>
        /// There is no finally here because the call is still running; the session is cleared in
        /// InvokeEnd, or here when the call fails to begin.
        /// </summary>
        public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state) {

            try {
                return _innerOperationInvoker.InvokeBegin(instance, inputs, callback, state);
            }
            catch (Exception exc) { 
                _sessionContextAccessor.ClearSession();
                ReportException(exc); 
                throw;
            }
        }

        public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result) {

            try {
                return _innerOperationInvoker.InvokeEnd(instance, out outputs, result);
            }
            catch (Exception exc) {
                ReportException(exc);
                throw;
            }
            finally {
                _sessionContextAccessor.ClearSession();
            }
        }

        private void ReportException(Exception e) {
            AILog.Log(e);
            Console.Error.WriteLine(e.ToString());
            // NotAvailableException maps to 503, and any other exception that is not already a
            // WebFaultException or WebFaultException<string> maps to 500, both with the original
            // message as the body; existing web faults fall through to the caller's rethrow.
            if (e is NotAvailableException)
                throw new WebFaultException<string>(e.Message, HttpStatusCode.ServiceUnavailable);
            else if (!(e is WebFaultException || e is WebFaultException<string>))
                throw new WebFaultException<string>(e.Message, HttpStatusCode.InternalServerError);
        }

        public bool IsSynchronous {
            // Forwarded so the dispatcher picks the same sync or async path the inner invoker
            // expects.
            get { return _innerOperationInvoker.IsSynchronous; }
        }
    }

}
