/*
 * Handles POST, PUT and DELETE for subscriptions by routing each request to a fixed list of
 * subscription handlers. Creation goes to the first handler that claims the request's service id.
 * Update and delete carry only a subscription id and are offered to every handler in turn.
 * Outcomes are reported as HTTP status codes on the current outgoing response, and the status
 * helpers skip this when no web context exists. The class runs as one concurrently used instance
 * and keeps no per-request state of its own.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Web;
using Calrotor.MobileBridge.WebService.DTO;
using System.Security.Principal;

namespace Calrotor.MobileBridge.WebService.Resources
{
    /// <summary>
    /// Services subscriptions
    /// </summary>
    [ServiceContract]
    [ServiceBehavior(
        InstanceContextMode = InstanceContextMode.Single,
        ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class Subscriptions
    {
        /// <summary>
        /// Copied from the constructor argument, so later changes to the caller's collection have
        /// no effect. List order decides which handler FindHandler picks.
        /// </summary>
        private readonly List<ISubscriptionHandler> _subscriptionHandlers;
        
        public Subscriptions(ICollection<ISubscriptionHandler> subscriptionHandlers)
        {
            if (subscriptionHandlers == null)
            {
                throw new ArgumentNullException("subscriptionHandlers");
            }

            _subscriptionHandlers = new List<ISubscriptionHandler>(subscriptionHandlers);
        }

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "")]
        public void CreateSubscription(SubscriptionDTO req)
        {
            ISubscriptionHandler handler = FindHandler(req.ServiceId);
            if (handler != null)
            {
                CreateSubscription(req, handler);
            }
            else
            {
                SetStatusAsBadRequest(string.Format("No subscription handler for service {0}", req.ServiceId));
            }
        }

        private void CreateSubscription(SubscriptionDTO req, ISubscriptionHandler handler)
        {
            // A null or empty client id is rejected with 400 before any handler is called. The
            // user is the caller's identity name, or "Unknown User" when there is no security
            // context.
            string clientId = req.ClientId;
            if (!string.IsNullOrEmpty(clientId))
            {
                var user = GetUserFromRequest();
                string[] events = req.Events;
                IDictionary<string, object> data = req.DataEntries;
                string subscriptionId = handler.Subscribe(clientId, user, events, data);
                // The id returned by the handler becomes a 201 Created response whose Location
                // header is the relative subscription URI built from that id.
                SetStatusAsCreated(subscriptionId);
            }
            else
            {
                SetStatusAsBadRequest("Missing client id");
            }
        }

        /// <summary>
        /// The status helpers are virtual, so a subclass can change how outcomes are reported. This
        /// one also writes the message to standard output.
        /// </summary>
        protected virtual void SetStatusAsBadRequest(string message)
        {
            Console.Out.WriteLine(message);
            ResponseAction(resp =>
            {
                resp.StatusCode = HttpStatusCode.BadRequest;
                resp.StatusDescription = message;
            });
        }
        
        protected virtual void SetStatusAsCreated(string subscriptionId)
        {
            Console.Out.WriteLine(string.Format("Status: created with ID:{0}", subscriptionId));
            ResponseAction(resp =>
            {
                Uri subscriptionUri = new Uri(ResourceUris.Subscription(subscriptionId), UriKind.Relative);
                resp.SetStatusAsCreated(subscriptionUri);
            });
        }

        protected virtual void SetStatusAsOk()
        {
            ResponseAction(resp =>
            {
                resp.StatusCode = HttpStatusCode.OK;
            });
        }

        protected virtual void SetStatusAsNotFound(string id)
        {
            ResponseAction(resp =>
            {
                string description = string.Format("No subscription found with ID {0}", id);
                resp.SetStatusAsNotFound(description);
            });
        }

        /// <summary>
        /// Runs the action only when a web response context exists, so these helpers do nothing
        /// outside a WCF web operation.
        /// </summary>
        private void ResponseAction(Action<OutgoingWebResponseContext> action)
        {
            var resp = CurrentResponse;
            if (resp != null)
            {
                action(resp);
            }
        }

        private OutgoingWebResponseContext CurrentResponse
        {
            get
            {
                var context = WebOperationContext.Current;
                return context != null ? context.OutgoingResponse : null;
            }
        }

        private ISubscriptionHandler FindHandler(string serviceIdentifier)
        {
            // Returns the first handler whose CanHandle accepts the id, or null when none does,
            // which the caller turns into a 400.
            return _subscriptionHandlers.Find(h => h.CanHandle(serviceIdentifier));
        }
        
        private string GetUserFromRequest()
        {
            IIdentity ident = ResourceHelpers.GetCurrentIdentity();
            return ident == null ? "Unknown User" : ident.Name;
        }

        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/{id}")]
        public void UpdateSubscription(string id, SubscriptionDTO req)
        {
            try
            {
                var user = GetUserFromRequest();
                string[] events = req.Events;
                IDictionary<string, object> data = req.DataEntries;
                // Every handler receives the update in list order. If one throws
                // SubscriptionNotFoundException, later handlers are not called, earlier updates
                // stay applied, and the response is 404.
                _subscriptionHandlers.ForEach(h => h.UpdateSubscription(id, user, events, data));
                SetStatusAsOk();
            }
            catch (SubscriptionNotFoundException)
            {
                SetStatusAsNotFound(id);
            }
        }

        [OperationContract]
        [WebInvoke(Method = "DELETE", UriTemplate = "/{id}")]
        public void DeleteSubscription(string id)
        {
            bool subscriptionDeleted = false;
            foreach (var subscriptionHandler in _subscriptionHandlers)
            {
                // The |= operator does not short-circuit, so every handler gets the Unsubscribe
                // call even after one has succeeded. For example, results false, true, false give
                // true and a 200, while all false give 404.
                subscriptionDeleted |= subscriptionHandler.Unsubscribe(id);
            }

            if (subscriptionDeleted)
            {
                SetStatusAsOk();
                return;
            }

            SetStatusAsNotFound(id);
        }
    }
}
