/*
 * Serves digital inputs and outputs over WCF REST: a GET lists the items the caller may observe,
 * and two POSTs switch a single output on or off. Outcomes are reported through the HTTP status of
 * the current outgoing web response. Every status is set through the overridable SetStatusAs
 * helpers, which all funnel into SetResponseStatus and then ResponseAction. One service instance
 * handles calls concurrently, and the only state it shares between them is the readonly
 * repository.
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

namespace Calrotor.MobileBridge.WebService.Resources
{
    [ServiceContract]
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class DigitalIOs
    {
        private readonly IDioRepository _dioRepository;

        public DigitalIOs(IDioRepository dioRepository)
        {
            if (dioRepository == null)
                throw new ArgumentNullException("dioRepository");
            _dioRepository = dioRepository;
        }

        [OperationContract]
        [WebGet(UriTemplate = "")]
        public DioDTO[] GetAllDigitalIO()
        {
            try
            {
                // WARNING: You must select before you add. Otherwise it will be cast as an IDioAbstract and it will not resolve to DioDTO
                var inputs = _dioRepository.GetAllDigitalInputs().Where(i => i.HasClaim(claim => claim.Right == "http://schemas.ixtano.com/rights/observe-state")).Select(i => i.ToDTO());
                // Only items that carry the observe-state claim right are listed; an item without
                // it is left out silently rather than reported as forbidden.
                var outputs = _dioRepository.GetAllDigitalOutputs().Where(o => o.HasClaim(claim => claim.Right == "http://schemas.ixtano.com/rights/observe-state")).Select(o => o.ToDTO());
                var result = new List<DioDTO>();
                // Inputs are added before outputs, so the array lists every visible input first.
                result.AddRange(inputs);
                result.AddRange(outputs);
                SetStatusAsOk();
                return result.ToArray();
            }
            catch (NotAvailableException e)
            {
                SetStatusAsServiceUnavailable(e.Message);
                // The body is null, the status is 503 and the exception message becomes the status
                // description.
                return null;
            }
            catch (Exception ex)
            {
                // An unexpected failure is logged and then reported as 500, with its message as
                // the status description.
                AILog.Log(ex);
                SetStatusAsInternalServerError(ex.Message);
                return null;
            }
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "/{id}/activate", Method = "POST")]
        public void ActivateDigitalIO(string id)
        {
            // Activate and deactivate share one path; the lambda only chooses which state change
            // runs.
            ChangeDigitalIOState(id, o => o.Activate());
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "/{id}/deactivate", Method = "POST")]
        public void DeactivateDigitalIO(string id)
        {
            ChangeDigitalIOState(id, o => o.Deactivate());
        }

        private void ChangeDigitalIOState(string id, Action<IDigitalOutput> action)
        {
            try
            {
                // The id is looked up among outputs only, and an unknown id raises
                // DigitalOutputNotFoundException, which is mapped to 404 below.
                var digitalOutput = _dioRepository.GetDigitalOutput(id);
                // The action runs only when the output grants the change-output-state right;
                // otherwise nothing changes and 403 is set.
                if (digitalOutput.HasChangeOutputStateRight())
                {
                    action(digitalOutput);
                    // 202 Accepted, not 200, is set once the action has returned without throwing.
                    SetStatusAsAccepted();
                }
                else
                    SetStatusAsForbidden("Not authorized");
            }
            catch (DigitalOutputNotFoundException exception)
            {
                SetStatusAsNotFound(exception.Message);
            }
            catch (Exception exception)
            {
                AILog.Log(exception);
                SetStatusAsInternalServerError(exception.Message);
            }
        }

        /// <summary>
        /// Each SetStatusAs helper is virtual, so a derived class can override how that status is
        /// reported.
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

        private void ResponseAction(Action<OutgoingWebResponseContext> action)
        {
            // Outside a WCF web operation, WebOperationContext.Current is null, so the status is
            // skipped silently instead of throwing.
            var resp = CurrentResponse;
            if (resp != null)
                action(resp);
        }

        private OutgoingWebResponseContext CurrentResponse
        {
            get
            {
                var context = WebOperationContext.Current;
                return context == null ? null : context.OutgoingResponse;
            }
        }
    }
}
