/*
 * Holds one record of a subject, a label and an integer FireLine as plain settable properties,
 * with no logic or validation.
 */
namespace ZoneEye.Module.Repositories
{
    public class DiskTable
    {
        public string Subject { get; set; }
        public string Label { get; set; }
        public int FireLine { get; set; }
    }
}
