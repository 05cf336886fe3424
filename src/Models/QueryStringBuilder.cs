/*
 * Collects name and value pairs in insertion order and joins them, each URL-encoded, into a query
 * string.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace TelvoVan.Models
{
	class QueryStringArgument
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    class QueryStringBuilder
    {
        /// <summary>
        /// Duplicate names are kept as separate entries.
        /// </summary>
        readonly List<QueryStringArgument> _arguments = new List<QueryStringArgument>();
        public override string ToString()
        {
            // The delimiter starts empty so only arguments after the first get a leading &; a=1
            // and b=2 give "a=1&b=2", and no arguments give an empty string.
            string delimiter = "";
            var sb = new StringBuilder();
            foreach (var argument in _arguments)
            {
                sb.Append(delimiter);
                sb.Append(string.Format("{0}={1}", HttpUtility.UrlEncode(argument.Name), HttpUtility.UrlEncode(argument.Value)));
                delimiter = "&";
            }
            return sb.ToString();
        }

        internal void AddArgument(string name, string value)
        {
            _arguments.Add(new QueryStringArgument { Name = name, Value = value });
        }
    }
}
