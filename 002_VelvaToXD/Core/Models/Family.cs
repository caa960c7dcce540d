using System;

namespace VelvaTo.Core.Models
{
    /// <summary>
    /// An item family.
    /// </summary>
    public class Family
    {
        public int FamilyID { get; set; }

        /// <summary>
        /// The parent family, 0 for a top family.
        /// </summary>
        public int ParentID { get; set; }

        public string Description { get; set; }

        public bool ExportToTouch { get; set; }

        public string FamilyPicturePath { get; set; }

        /// <summary>
        /// Date of the last change.
        /// </summary>
        public DateTime DtAlt { get; set; }
    }
}
