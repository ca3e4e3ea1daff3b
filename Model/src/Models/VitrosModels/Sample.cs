using System;
using System.Collections.Generic;

namespace Model.Models.VitrosModels
{
    /// <summary>
    /// One sample line of the analyzer's result report, with the result lines that follow it.
    /// </summary>
    public class Sample
    {
        public int Id { get; set; }
        public DateTime DateTime { get; set; }
        public FluidType Fluid { get; set; }
        public string Quadrant { get; set; }
        public string Cup { get; set; }
        public string TrayName { get; set; }
        public string StatFlag { get; set; }
        public string ControlFlag { get; set; }
        public Mode Mode { get; set; }
        public string DilutionFactor { get; set; }
        public string BarCodeNumber { get; set; }
        public List<Result> Results { get; set; }

        public Sample()
        {
            // Starts empty, never null, because the parser adds results as soon as they are read.
            Results = new List<Result>();
        }
    }
}
