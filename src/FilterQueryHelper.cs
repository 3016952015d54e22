/*
 * Collects the optional filtering, sorting and paging arguments into a name-to-value dictionary
 * that QueryStringHelper then encodes. An entry is added only for arguments that were actually
 * supplied, and the key names are the query parameter names the endpoints receive.
 */
using System.Collections.Generic;

namespace Dallator.sdk.Chat.Service.Client
{
    /// <summary>
    /// Helper class for filter query validation and processing
    /// </summary>
    public static class FilterQueryHelper
    {
        /// <summary>
        /// Gathers supplied filter query arguments into a collection
        /// </summary>
        /// <param name="filters">The filters to apply to the query</param>
        /// <param name="sortOrder">The field to sort the collection against</param>
        /// <param name="pageNumber">The number of the page holding the collection</param>
        /// <param name="pageSize">The number of items in the collection</param>
        public static Dictionary<string, string> GatherQueryParams(string filters = null, string sortOrder = null, int? pageNumber = null, int? pageSize = null)
        {
            var queryParams = new Dictionary<string, string>();

            // Empty strings are skipped like null, so an empty filter sends no parameter at all.
            if (!string.IsNullOrEmpty(filters))
                queryParams["Filters"] = filters;

            if (!string.IsNullOrEmpty(sortOrder))
                queryParams["SortOrder"] = sortOrder;

            // Any value is passed through, including 0 or negatives; for example, pageNumber 0
            // gives PageNumber "0".
            if (pageNumber.HasValue)
                queryParams["PageNumber"] = pageNumber.ToString();

            if (pageSize.HasValue)
                queryParams["PageSize"] = pageSize.ToString();

            return queryParams;
        }
    }
}
