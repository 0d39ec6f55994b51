/*
 * Exposes rules over a WCF REST contract: a GET lists every rule the caller has a claim on, as
 * DTOs, and POSTs to a rule's activate or deactivate path change its state once the caller's
 * change right is checked. Results are reported by setting the status code and description on the
 * current outgoing web response. Failures never reach the client as faults; they become 404, 403,
 * 503 or 500 statuses, and the listing returns null. A single instance serves concurrent calls, so
 * the only state is the injected repository.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Web;
using Calrotor.BaseLibCS;
using Calrotor.MobileBridge.WebService.Authorization;
using Calrotor.MobileBridge.WebService.DTO;
using System.Xml.Serialization;

namespace Calrotor.MobileBridge.WebService.Resources
{
    /// <summary>
    /// A service for accessing Rules.
    /// </summary>
    [ServiceContract]
    [ServiceBehavior(
        InstanceContextMode = InstanceContextMode.Single,
        ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class Rules
    {
        /// <summary>
        /// Shared by all concurrent requests, because the service runs as one instance with
        /// multiple concurrency.
        /// </summary>
        private readonly IRuleRepository _ruleRepository;

        public Rules(IRuleRepository ruleRepository)
        {
            if (ruleRepository == null)
            {
                throw new ArgumentNullException("ruleRepository");
            }

            _ruleRepository = ruleRepository;
        }

        /// <summary>
        /// Gets a list of all Rules.
        /// </summary>
        /// <returns>all rules</returns>
        [OperationContract]
        [WebGet(UriTemplate = "")]
        public RuleDTO[] GetAllRules()
        {
            try
            {
                // GetAllRules on the repository runs when the query is built, but HasClaim and
                // ToDTO run only when AddRange enumerates it, still inside the try, so their
                // exceptions are caught below.
                var dtosForRules = from rule in _ruleRepository.GetAllRules()
                    where rule.HasClaim()
                    select rule.ToDTO();

                var result = new List<RuleDTO>();
                 result.AddRange(dtosForRules);

                // OK is set only after every DTO has been built, so a failure partway never
                // reports success.
                SetStatusAsOk();
                return result.ToArray();
            }
            catch (NotAvailableException ex)
            {
                // The response body is null and the exception message becomes the status
                // description.
                SetStatusAsServiceUnavailable(ex.Message);
                return null;
            }
            catch (Exception ex)
            {
                // Any other failure is logged, then reported as 500 with its message.
                AILog.Log(ex);
                SetStatusAsInternalServerError(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Activates the rule
        /// </summary>
        /// <param name="id"></param>
        [OperationContract]
        [WebInvoke(UriTemplate = "/{id}/activate", Method = "POST")]
        public void ActivateRule(string id)
        {
            // The action runs only after the lookup and the right check in ChangeRuleState
            // succeed.
            ChangeRuleState(id, o => o.Activate());
        }

        /// <summary>
        /// Deactivates the rule
        /// </summary>
        /// <param name="id"></param>
        [OperationContract]
        [WebInvoke(UriTemplate="/{id}/deactivate", Method="POST")]
        public void DeactivateRule(string id)
        {
            ChangeRuleState(id, o => o.Deactivate());
        }

        private void ChangeRuleState(string id, Action<IRule> action)
        {
            try
            {
                var rule = _ruleRepository.GetRule(id);

                // On a missing right the method returns before the action, so the rule's state is
                // left unchanged and the status is 403.
                if (rule.HasChangeRuleRight() == false)
                {
                    SetStatusAsForbidden("Not authorized");
                    return;
                }

                action(rule);
                // Accepted is set only after the action returns without throwing.
                SetStatusAsAccepted();
            }
            catch (DigitalOutputNotFoundException ex)
            {
                // This exception, whether from the lookup or the action, becomes a 404 with its
                // message and is not logged.
                SetStatusAsNotFound(ex.Message);
            }
            catch (Exception ex)
            {
                AILog.Log(ex);
                SetStatusAsInternalServerError(ex.Message);
            }
        }

        /// <summary>
        /// The status setters are virtual, so a derived class can change how outcomes are recorded;
        /// the base versions all go through SetResponseStatus.
        /// </summary>
        protected virtual void SetStatusAsOk()
        {
            SetResponseStatus(HttpStatusCode.OK, string.Empty);
        }

        protected virtual void SetStatusAsAccepted()
        {
            SetResponseStatus(HttpStatusCode.Accepted, string.Empty);
        }

        protected virtual void SetStatusAsServiceUnavailable(string description)
        {
            SetResponseStatus(HttpStatusCode.ServiceUnavailable, description);
        }

        protected virtual void SetStatusAsInternalServerError(string description)
        {
            SetResponseStatus(HttpStatusCode.InternalServerError, description);
        }

        protected virtual void SetStatusAsNotFound(string description)
        {
            SetResponseStatus(HttpStatusCode.NotFound, description);
        }

        protected virtual void SetStatusAsForbidden(string description)
        {
            SetResponseStatus(HttpStatusCode.Forbidden, description);
        }

        private void SetResponseStatus(HttpStatusCode code, string description)
        {
            ResponseAction(resp =>
            {
                resp.StatusCode = code;
                resp.StatusDescription = description;
            });
        }

        /// <summary>
        /// Without a current web operation context, such as a call from outside a WCF web request,
        /// the status change is skipped silently.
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
                WebOperationContext ctx = WebOperationContext.Current;
                return ctx != null ? ctx.OutgoingResponse : null;
            }
        }
    }
}
