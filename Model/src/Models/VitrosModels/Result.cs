using System.Collections.Generic;

namespace Model.Models.VitrosModels
{
    /// <summary>
    /// One result line of the analyzer's report. It has no reference back to its Sample, so the
    /// samples serialise to JSON without a cycle.
    /// </summary>
    public class Result
    {
        public int Id { get; set; }
        public string Test { get; set; }
        public string Value { get; set; }
        public string Unit { get; set; }
        public string ErrorFlag { get; set; }
        public string Error { get; set; }
        public string WarningFlag { get; set; }
        public string Warning { get; set; }

        /// <summary>
        /// Meaning of each error flag character. A blank flag has no entry, so Error stays null.
        /// </summary>
        public static readonly Dictionary<string, string> ErrorTypes = new Dictionary<string, string>
        {
            { ">", "Above the dynamic range" },
            { "<", "Below the dynamic range" },
        };

        /// <summary>
        /// Meaning of each warning flag character. A blank flag has no entry, so Warning stays null.
        /// </summary>
        public static readonly Dictionary<string, string> WarningTypes = new Dictionary<string, string>
        {
            { "H", "Above the reference range" },
            { "L", "Below the reference range" },
        };
    }
}
