/*
 * Checks one field value and returns an error code: EmptyError, LengthError or PatternError, or 0
 * when every check passes.
 */
using System.Text.RegularExpressions;

namespace NdsCawsCheck
{
    class Rule
    {
        public string Evaluate { get; set; }

        public bool isAttribute { get; set; }

        public string Pattern { get; set; }

        public int Length { get; set; }

        public int EmptyError { get; set; }

        public int LengthError { get; set; }

        public int PatternError { get; set; }

        public bool isPrior { get; set; } // Первичность

        // Настройки для автоматической проставки правил для полей
        public FieldType Target { get; set; }

        private Regex patternRe;

        /// <summary>
        /// Checks run in the order empty, exact length, pattern: with Length 10, the value "123"
        /// returns LengthError without the pattern being tried. The compiled Regex is built on
        /// first use and then kept, so later changes to Pattern are not seen.
        /// </summary>
        public int validate(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return EmptyError;
            }
            if (value.Length != Length)
            {
                return LengthError;
            }
            var re = patternRe ?? (patternRe = new Regex(Pattern, RegexOptions.Compiled));
            if (!re.IsMatch(value))
            {
                return PatternError;
            }
            return 0;
        }
    }
}
