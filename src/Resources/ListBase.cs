/*
 * Base for list resources addressed by date: it fixes a result cap, redirects a request to today's
 * list and parses date segments taken from the URI. Derived classes supply the per-date URL
 * through ItemsOnDate.
 */
using System;
using System.Net;
using System.ServiceModel.Web;
using Calrotor.MobileBridge.WebService.Authorization;
using Calrotor.MobileBridge.WebService.DTO;
using Converter = Calrotor.MobileBridge.WebService.DTO.Converter;

namespace Calrotor.MobileBridge.WebService.Resources
{
    public abstract class ListBase
    {
        protected const int DefaultMaximumNumberOfResult = 500;

        protected readonly int _maxResults;

        protected ListBase(int maximumNumberOfResult)
        {
            // A zero or negative limit falls back to 500; for example, 0 gives 500 while 20 stays
            // 20.
            _maxResults = maximumNumberOfResult <= 0
                              ? DefaultMaximumNumberOfResult
                              : maximumNumberOfResult;
        }

        public void RedirectToTodays()
        {
            var context = WebOperationContext.Current;

            if (context == null)
                throw new WebFaultException(HttpStatusCode.TemporaryRedirect);

            var today = DateTime.Now.Date;
            var tomorrow = today.AddDays(1);
            var incomingUri = context.IncomingRequest.UriTemplateMatch.RequestUri;
            var query = incomingUri.Query;

            var response = context.OutgoingResponse;
            response.StatusCode = HttpStatusCode.TemporaryRedirect;
            // Uri.Query keeps its leading question mark or is empty, so the original query string
            // is carried over unchanged.
            response.Location = ItemsOnDate(today) + query;
            // Expires is local midnight tonight, written in RFC 1123 form, so caches drop the
            // redirect when the day changes.
            response.Headers[HttpResponseHeader.Expires] = tomorrow.ToUniversalTime().ToString("r");
        }
        protected abstract string ItemsOnDate(DateTime date);

        protected static DateTime ParseDateFromUri(string year, string month, string day)
        {
            try
            {
                return new DateTime(int.Parse(year), int.Parse(month), int.Parse(day));
            }
            catch (Exception ex)
            {
                // Any non-numeric or out-of-range part, for example month 13, becomes a 400 that
                // carries the parse message.
                throw new WebFaultException<string>(ex.Message, HttpStatusCode.BadRequest);
            }
        }

        protected static void SetStatusCode(HttpStatusCode statusCode)
        {
            ResourceHelpers.SetStatusCode(statusCode);
        }
    }
}
