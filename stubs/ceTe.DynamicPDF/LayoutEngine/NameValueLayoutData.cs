// Stand-in for the ceTe.DynamicPDF package (not served here): the named values and record sets a report layout is filled with.
using System.Collections.Generic;

namespace ceTe.DynamicPDF.LayoutEngine
{
    public class NameValueLayoutData
    {
        internal List<KeyValuePair<string, object>> Values { get; } = new List<KeyValuePair<string, object>>();

        /// <summary>
        /// Adds a value under <paramref name="name"/>. A value that is a list of records fills the
        /// report's table; any other value is printed in the report's header.
        /// </summary>
        public void Add(string name, object value)
        {
            Values.Add(new KeyValuePair<string, object>(name, value));
        }
    }
}
