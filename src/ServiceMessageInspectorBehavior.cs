/*
 * A base service behavior that attaches one message inspector, supplied by a subclass, to every
 * endpoint dispatcher of the host. Binding parameters and validation are left empty.
 */
using System.Collections.ObjectModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Calrotor.MobileBridge.WebService
{
    public abstract class ServiceMessageInspectorBehavior : IServiceBehavior
    {
        /// <summary>
        /// This is read once per endpoint. A subclass that returns a new instance each time gives
        /// every endpoint its own inspector, while one that returns a cached instance shares it.
        /// </summary>
        protected abstract IDispatchMessageInspector Inspector { get; }

        public void AddBindingParameters(
            ServiceDescription serviceDescription,
            System.ServiceModel.ServiceHostBase serviceHostBase,
            Collection<ServiceEndpoint> endpoints,
            BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(
            ServiceDescription serviceDescription,
            System.ServiceModel.ServiceHostBase serviceHostBase)
        {
            // The host's dispatchers are walked here because WCF has built them by the time
            // ApplyDispatchBehavior runs.
            foreach (ChannelDispatcher dispatcher in serviceHostBase.ChannelDispatchers)
            {
                foreach (EndpointDispatcher endpoint in dispatcher.Endpoints)
                {
                    endpoint.DispatchRuntime.MessageInspectors.Add(Inspector);
                }
            }
        }

        public void Validate(
            ServiceDescription serviceDescription,
            System.ServiceModel.ServiceHostBase serviceHostBase)
        {
        }
    }
}
