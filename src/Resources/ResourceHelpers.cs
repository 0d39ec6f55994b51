/*
 * Reads query-string values from the current WCF web request and writes response headers, content
 * types and bodies for it, all through WebOperationContext.Current. Each helper checks that
 * context first. Outside a web operation it returns a neutral result such as false, Size.Empty or
 * null, or it does nothing. The conditional-GET helpers check the request's validators and then
 * set the matching response header, so callers should invoke them before building an expensive
 * body. The plain-text and image helpers set the content type and return a stream for WCF to
 * write.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Net.Mime;
using System.Xml.Serialization;
using Calrotor.MobileBridge.WebService.DTO;
using System.Drawing;
using System.ServiceModel.Web;
using System.IO;
using System.Text;
using System.Security.Principal;
using System.ServiceModel;

namespace Calrotor.MobileBridge.WebService.Resources
{
    public static class ResourceHelpers
    {
        /// <summary>
        /// Both width and height must parse as integers. For "?width=320&amp;height=240" this
        /// yields Size(320, 240). A missing or non-numeric value in either one yields Size.Empty,
        /// which is 0 by 0. Zero and negative numbers pass through unchanged.
        /// </summary>
        public static Size ParseSizeFromQueryString()
        {
            WebOperationContext ctx = WebOperationContext.Current;
            if (ctx != null)
            {
                NameValueCollection parameters = ctx.IncomingRequest.UriTemplateMatch.QueryParameters;
                string width = parameters["width"];
                string height = parameters["height"];
                int desiredWidth;
                int desiredHeight;
                if (int.TryParse(width, out desiredWidth) && int.TryParse(height, out desiredHeight))
                {
                    return new Size(desiredWidth, desiredHeight);
                }
            }
            return Size.Empty;
        }

        /// <summary>
        /// The return value only says whether a request context existed. Once it did, the result is
        /// true and value carries the interpretation.
        /// </summary>
        public static bool TryParseBoolFromQueryString(string parameterName, out bool value)
        {
            string parameterValue;
            if (!TryParseQueryParameter(parameterName, out parameterValue))
            {
                value = false;
                return false;
            }

            // An absent parameter arrives here as null, so "missing" and "present but blank" both
            // read as false.
            if (String.IsNullOrEmpty(parameterValue))
            {
                value = false;
                return true;
            }

            // Boolean.TryParse accepts "true" and "false" in any letter case. Other text falls
            // through to the "yes" check and otherwise reads as false, still reporting success.
            if (Boolean.TryParse(parameterValue, out value))
            {
                return true;
            }

            if (String.Equals("yes", parameterValue, StringComparison.InvariantCultureIgnoreCase))
            {
                value = true;
                return true;
            }

            value = false;
            return true;
        }

        /// <summary>
        /// Returns true whenever a web context exists, even when the parameter is absent. In that
        /// case value is null, because NameValueCollection returns null for an unknown key. A null
        /// or empty name throws.
        /// </summary>
        public static bool TryParseQueryParameter(string parameterName, out string value)
        {
            if (string.IsNullOrEmpty(parameterName))
                throw new ArgumentNullException("parameterName");

            var ctx = WebOperationContext.Current;
            if (ctx == null)
            {
                value = null;
                return false;
            }
            NameValueCollection parameters = ctx.IncomingRequest.UriTemplateMatch.QueryParameters;
            value = parameters[parameterName];
            return true;
        }

        public static bool TryParseTimestampFromQueryString(string parameterName, out DateTimeOffset timestamp)
        {
            // Presetting to DateTimeOffset.MinValue leaves timestamp defined on every false path.
            // The parsing itself is left to the TryParseRFC3339 string extension.
            timestamp = DateTimeOffset.MinValue;

            WebOperationContext ctx = WebOperationContext.Current;
            if (ctx == null)
                return false;

            string parameterValue = ctx.IncomingRequest.UriTemplateMatch.QueryParameters[parameterName];
            if (String.IsNullOrEmpty(parameterValue))
                return false;

            return parameterValue.TryParseRFC3339(out timestamp);
        }

        public static Stream ReturnPlainText(string text)
        {
            // Encoding.UTF8.BodyName is "utf-8", so the header reads "text/plain; charset=utf-8"
            // and matches the bytes produced below. Null text becomes an empty body.
            Encoding encoding = Encoding.UTF8;
            SetContentType(new ContentType(){
                MediaType = "text/plain", 
                CharSet = encoding.BodyName
            });

            return new MemoryStream(encoding.GetBytes(text ?? String.Empty));
        }

        public static Stream ReturnImage(Image thumbnail, Size bounds)
        {
            // The content type is set before the JPEG stream is produced. The bounds are passed
            // unchanged to the ToJpegStream extension.
            SetContentType("image/jpeg");

            return thumbnail.ToJpegStream(bounds);
        }

        public static void SetContentType(ContentType contentType)
        {
            SetContentType(contentType.ToString());
        }

        public static void SetContentType(string contentType)
        {
            WebOperationContext ctx = WebOperationContext.Current;
            if (ctx == null)
                return;
            ctx.OutgoingResponse.ContentType = contentType;
        }

        public static void SetStatusCode(HttpStatusCode statusCode)
        {
            WebOperationContext ctx = WebOperationContext.Current;
            if (ctx == null)
                return;

            ctx.OutgoingResponse.StatusCode = statusCode;
        }

        public static void CheckAndSetETag(DateTimeOffset timestamp)
        {
            // The round-trip "o" format with the invariant culture gives the same tag text for the
            // same instant and offset, whatever the server culture.
            CheckAndSetETag(timestamp.ToString("o", CultureInfo.InvariantCulture));
        }

        public static void CheckAndSetETag(string entityTag)
        {
            // The check runs first because a matching If-None-Match makes CheckConditionalRetrieve
            // throw a WebFaultException with 304 Not Modified. That ends the operation before
            // SetETag runs and before the caller builds a body.
            CheckETag(entityTag);
            SetETag(entityTag);
        }

        private static void CheckETag(string entityTag)
        {
            WebOperationContext ctx = WebOperationContext.Current;
            if (ctx == null)
                return;
            ctx.IncomingRequest.CheckConditionalRetrieve(entityTag);
        }

        private static void SetETag(string entityTag)
        {
            WebOperationContext ctx = WebOperationContext.Current;
            if (ctx == null)
                return;
            ctx.OutgoingResponse.SetETag(entityTag);
        }

        public static void CheckAndSetLastModified(DateTime lastModified)
        {
            // Same order as the entity-tag pair. A request whose If-Modified-Since shows the
            // resource unchanged is ended with 304 before Last-Modified is written.
            CheckLastModified(lastModified);
            SetLastModified(lastModified);
        }

        private static void CheckLastModified(DateTime lastModified)
        {
            WebOperationContext ctx = WebOperationContext.Current;
            if (ctx == null)
                return;
            ctx.IncomingRequest.CheckConditionalRetrieve(lastModified);
        }

        private static void SetLastModified(DateTime lastModified)
        {
            WebOperationContext ctx = WebOperationContext.Current;
            if (ctx == null)
                return;
            ctx.OutgoingResponse.LastModified = lastModified;
        }

        public static void SetNoCache()
        {
            WebOperationContext ctx = WebOperationContext.Current;
            if (ctx == null)
                return;
            ctx.OutgoingResponse.Headers["Cache-Control"] = "private, no-cache, no-store"; // disable cache insofar as possible
        }


        public static IIdentity GetCurrentIdentity()
        {
            // Yields the caller's primary identity, or null when the operation carries no security
            // context.
            ServiceSecurityContext context = ServiceSecurityContext.Current;
            return context != null ? context.PrimaryIdentity : null;
        }
    }
}
