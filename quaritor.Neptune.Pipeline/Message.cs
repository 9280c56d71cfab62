/*
 * Serializable record of one pipeline message, with a helper that formats it as a padded
 * single-line report.
 */
using System;
using System.Linq;

namespace quaritor.Neptune.Pipeline
{
    [Serializable]
    public class Message
    {
        public string Description { get; set; }
        public int Code { get; set; } 
        public string Type { get; set; }
        public string PipelineId { get; set; }
        public Boolean Error { get; set; }
        public string StackTrace { get; set; }

        public string ToReportString()
        {
            // Only the text after the last dot of Type is shown, so "A.B.Step" gives "Step"; a
            // null Type shows as empty.
            var name = Type?.Split(new char[]{'.'}).Last() ?? String.Empty;
            return $"[ID: {PipelineId,-5}] [{name,-15}] [Code: {Code,-4}] {Description}";
        }
    }
}
