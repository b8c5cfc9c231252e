/*
 * Reads query-string parameters from the current WCF web request. Optional lookups fall back to
 * the default only when the parameter is absent. A required parameter that is absent or empty sets
 * a 400 Bad Request response with no body and throws ArgumentException.
 */
using System;
using System.ServiceModel.Web;

namespace SELREFEN.Util
{
    public class WebContext
    {
        public static string GetQueryString(string parmName)
        {
            return GetQueryString(parmName, string.Empty, false);
        }

        public static string GetQueryString(string parmName, string defaultValue)
        {
            return GetQueryString(parmName, defaultValue, false);
        }

        public static string GetRequiredQueryString(string parmName)
        {
            return GetQueryString(parmName, string.Empty, true);
        }

        public static string GetQueryString(string parmName, string defaultValue, bool isRequired)
        {
            // Called outside a web operation, this throws InvalidOperationException rather than
            // returning a default.
            if (WebOperationContext.Current == null)
            {
                throw new InvalidOperationException("WebOperationContext is null");
            }

            var parmValue = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters[parmName];

            // Check to see if required
            if ((isRequired) && (String.IsNullOrEmpty(parmValue)))
            {
                SetBadRequest(String.Format("Missing required query parameter \"{0}\"", parmName));
            }
            else if (parmValue == null)
            {
                // Only null is replaced: for "?a=" the value "" is returned even when the default
                // is "x".
                parmValue = defaultValue;
            }

            return parmValue;
        }

        /// <summary>
        /// Always throws, so a failed required-parameter check never returns to the caller.
        /// </summary>
        static private void SetBadRequest(String description)
        {
            // Set response status code
            if (WebOperationContext.Current != null)
            {
                WebOperationContext.Current.OutgoingResponse.StatusDescription = description;
                WebOperationContext.Current.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.BadRequest;
                WebOperationContext.Current.OutgoingResponse.SuppressEntityBody = true;
            }

            // Throw an exception that we can use to trace this call
            throw new ArgumentException(description);
        }

    }
}
