/*
 * Wraps the invoker of every operation of an endpoint in ImpersonateOperationInvoker, which clears
 * the session held by the given ISessionContextAccessor after each call. Added as an endpoint
 * behavior, it registers itself as an operation behavior on each operation of the endpoint's
 * contract. Its operation-level ApplyDispatchBehavior then replaces that operation's invoker. The
 * remaining interface members are empty.
 */
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Security;

namespace Calrotor.MobileBridge.WebService {
    public class ImpersonateOperationBehavior : IOperationBehavior, IEndpointBehavior {

        /// <summary>
        /// A single accessor is shared by every invoker this behavior creates.
        /// </summary>
        private ISessionContextAccessor _sessionContextAccessor;

        public ImpersonateOperationBehavior(ISessionContextAccessor sessionContextAccessor) {
            _sessionContextAccessor = sessionContextAccessor;
        }
        #region IOperationBehavior

        public void ApplyDispatchBehavior(OperationDescription operationDescription, DispatchOperation dispatchOperation) {
            // The existing invoker becomes the inner one, so the wrapper still forwards each call
            // to it.
            dispatchOperation.Invoker = new ImpersonateOperationInvoker(dispatchOperation.Invoker, _sessionContextAccessor);
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher) {
            foreach (OperationDescription operation in endpoint.Contract.Operations)
            {
                operation.Behaviors.Add(this);
            }
        }

        public void AddBindingParameters(OperationDescription operationDescription, BindingParameterCollection bindingParameters) {
        }

        public void ApplyClientBehavior(OperationDescription operationDescription, ClientOperation clientOperation) {
        }

        public void Validate(OperationDescription operationDescription) {
        }

        #endregion

        #region IEndpointBehavior

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime) {
        }

        public void Validate(ServiceEndpoint endpoint) {
        }

        #endregion

    }

}
