/*
 * One service-manager grid row: internal name, display name, description and status text, all
 * empty by default.
 */
namespace QUADETRA.Views
{
    public class ServiceRow
    {
        public string ServiceName { get; set; } = string.Empty;

        public string DisplayName { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public string Status { get; set; } = string.Empty;
    }
}
