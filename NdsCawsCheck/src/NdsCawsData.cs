/*
 * Holds an Inn, Kpp and Date value, their check state and a Rule for each field.
 */
#region


#endregion

namespace NdsCawsCheck
{
    class NdsCawsData
    {
        public string Inn { get; set; }
        public string Kpp { get; set; }
        public string Date { get; set; }
        public NdsCawsState State { get; set; }

        /// <summary>
        /// Because the concatenated text is hashed, Inn "12" with Kpp "3" and Inn "1" with Kpp "23"
        /// hash alike for the same date.
        /// </summary>
        public override int GetHashCode()
        {
            return (Inn + Kpp + Date).GetHashCode();
        }

        // Правила
        public Rule RuleInn { get; set; }

        public Rule RuleKpp { get; set; }

        public Rule RuleDate { get; set; }
    }
}
