/*
 * Percentage and status text reported for an extraction step.
 */
namespace GameLauncher
{
    public class ExtractProgressReport
    {
        public double Percentage { get; set; }
        public string StatusText { get; set; }
    }
}
