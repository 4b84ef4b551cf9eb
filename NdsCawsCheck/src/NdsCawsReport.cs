/*
 * Collects the result for one file: its IdDFile and document type, the NdsCawsData entries with
 * errors, a common error text, and the counters PreparedNp, Sent, Duplicates, ProcessedUl and
 * ProcessedFl.
 */
#region

using System.Collections.Generic;

#endregion

namespace NdsCawsCheck
{
    internal class NdsCawsReport
    {
        public string IdDFile { get; set; }

        public string DocumentType { get; set; }

        public List<NdsCawsData> CawErrors { get; set; }

        public string CommonError { get; set; }

        public long PreparedNp { get; set; }

        public long Sent { get; set; }

        public long Duplicates { get; set; }

        public long ProcessedUl { get; set; }

        public long ProcessedFl { get; set; }
    }
}
