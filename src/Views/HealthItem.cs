/*
 * Holds one row of the health grid: component name, status text and remark.
 */
namespace QUADETRA.Views
{
    public class HealthItem
    {
        public string Component { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string Remarks { get; set; } = string.Empty;
    }
}
