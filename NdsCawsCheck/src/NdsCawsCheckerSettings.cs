/*
 * Holds the options CheckerNP reads from the batch configuration and passes on to NdsCawsChecker.
 */
namespace NdsCawsCheck
{
    internal class NdsCawsCheckerSettings
    {
        public string NdsNpServiceUrl { get; set; }
        
        public bool UseDefaultProxy { get; set; }

        /// <summary>
        /// True when the configuration has no Proxy section; stays false when no configuration XML
        /// is given.
        /// </summary>
        public bool DisableProxy { get; set; }

        public string ProxyUrl { get; set; }

        public string ProxyUsername { get; set; }

        public string ProxyPassword { get; set; }

        public int DegreeOfSendParallelism { get; set; }

        public int MaxBatchSize { get; set; }

        public bool SkipInvalidDetails { get; set; }

        public string TemplateXmlPath { get; set; }

        public string TemplateHeader { get; set; }
    }
}
