/*
 * Holds the job details and export choices for one report, starting as empty text with both
 * sections included.
 */
namespace LanraTec
{
    // the job notes a tech types before exporting a report
    public class ReportInfo
    {
        public string Customer = "";
        public string Unit = "";
        public string Invoice = "";
        public string Tech = "";
        public string Notes = "";
        public string Mileage = "";
        /// <summary>
        /// Both sections are on by default.
        /// </summary>
        public bool IncludeLive = true;
        public bool IncludeModules = true;
    }
}
