using System.Collections.Generic;

namespace Dorsatix.IDO.DataAccess
{
    /// <summary>
    /// The row filter of the current user on an IDO.
    /// </summary>
    internal static class FilterBuilder
    {
        /// <summary>
        /// The IDO's filters for the user and the user's groups, each in parentheses and joined
        /// with AND; empty when there are none.
        /// </summary>
        public static string GetFilterForCurrentUser(IRuntimeContext context, Metadata.IIDOMetadata idoDef)
        {
            List<string> filters = new List<string>();
            List<string> names = new List<string> { context.UserName };
            if (context.UserGroups != null)
                names.AddRange(context.UserGroups);
            foreach (string name in names)
                if (!string.IsNullOrEmpty(name))
                    foreach (Metadata.Filter filter in idoDef.Filters[name])
                        filters.Add("(" + filter.FilterText + ")");
            return string.Join(" AND ", filters);
        }
    }
}
