/*
 * Plain data classes for machines and their test components, plus two enums. Each Component points
 * to its Machine through both MachineId and a Machine reference, while a Machine lists its
 * Components and Samples, both started empty by the constructor.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Model.Models.VitrosModels
{
    public class Component
    {
        public int Id { get; set; }

        public int MachineId { get; set; }
        public Machine Machine { get; set; }

        public string TestName { get; set; }
        public string DisplayName { get; set; }
        public bool IsActive { get; set; }

    }

    public class Machine
    {
        public int Id { get; set; }
        public string MachinedCode { get; set; }
        public string MachinedName { get; set; }
        public string Manufacture { get; set; }
        public string MachineDescription { get; set; }
        public string ParserName { get; set; }
        public string Remarks { get; set; }
        public bool IsActive { get; set; }
        public List<Component> Components { get; set; }
        public List<Sample> Samples { get; set; }

        public Machine()
        {
            Components = new List<Component>();
            Samples = new List<Sample>();
        }
    }

    public enum FluidType
    {
        /// <summary>
        /// Numbering starts at 1, so CSF is 2 and Urine is 3, and a default value of 0 matches no
        /// member.
        /// </summary>
        Serum = 1,
        CSF,
        Urine
    }

    public enum Mode
    {
        /// <summary>
        /// Select is 0, so it is what an unset Mode holds; Batch, Barcode and Manual follow as 1, 2
        /// and 3.
        /// </summary>
        Select = 0,
        Batch,
        Barcode,
        Manual,
    }

}
