/*
 * Holds the list of Rule objects that make up one schema.
 */
using System.Collections.Generic;

namespace NdsCawsCheck
{
    class Schema
    {
        public List<Rule> Rules { get; set; }
    }
}
