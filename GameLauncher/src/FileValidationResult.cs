using System.Collections.Generic;

namespace GameLauncher
{
    /// <summary>
    /// Problems and Summary default to non-null values, so callers can read them without checks.
    /// </summary>
    public class FileValidationResult
    {
        public bool IsValid { get; set; }
        public IReadOnlyList<string> Problems { get; set; } = new List<string>();
        public string Summary { get; set; } = string.Empty;
    }
}
