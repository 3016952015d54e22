/*
 * Turns a dictionary of parameter names and values into a URL query string with a leading "?", or
 * an empty string for null or empty input.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dallator.sdk.Chat.Service.Client
{
    public static class QueryStringHelper
    {
        /// <summary>
        /// Creates a query string from the supplied filter query information
        /// </summary>
        /// <param name="queryParams">a dictionary containings filter query information</param>
        /// <returns>The formatted query string</returns>
        public static string CreateQueryString(Dictionary<string, string> queryParams)
        {
            if (queryParams == null || queryParams.Count == 0)
                return string.Empty;

            var queryStringParts = new List<string>();
            foreach (var param in queryParams)
            {
                // Both the name and the value are percent-encoded, so Filters "Name@=bot" becomes
                // "Filters=Name%40%3Dbot"; a null value would make EscapeDataString throw.
                queryStringParts.Add(Uri.EscapeDataString(param.Key) + "=" + Uri.EscapeDataString(param.Value));
            }

            return "?" + string.Join("&", queryStringParts);
        }
    }
}
