/*
 * Builds a build's unit test counts by summing the metric values whose names match each count's
 * property name; the list constructor calls Count once per count.
 */
using System.Collections.Generic;
using System.Linq;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Web.Builds.Models
{
    /// <summary>
    /// The unit test counts of a build, read from its metrics named TotalTests, ErroredTests and NewFailedTests.
    /// </summary>
    public class UnitTestsSummary
    {
        public UnitTestsSummary()
        {
        }

        public UnitTestsSummary(IList<MetricTotalDTO> metrics)
        {
            // nameof ties the metric name to the property name, so renaming a property changes
            // which metric is read.
            TotalTests = Count(metrics, nameof(TotalTests));
            ErroredTests = Count(metrics, nameof(ErroredTests));
            NewFailedTests = Count(metrics, nameof(NewFailedTests));
        }

        public int TotalTests { get; set; }
        public int ErroredTests { get; set; }
        public int NewFailedTests { get; set; }

        private static int Count(IList<MetricTotalDTO> metrics, string name)
        {
            // Null metrics give 0, and matching metrics are added, so values 3 and 4 give 7.
            return (int)(metrics?.Where(m => m.Name == name).Sum(m => m.Value) ?? 0);
        }
    }
}
