using System.Collections.Generic;

namespace RALSALIA.Models
{
    /// <summary>
    /// Outcome of DataProcessingService.ProcessData. ErrorRows counts rows, Errors every message.
    /// </summary>
    public class ProcessingResult
    {
        public int TotalRows { get; set; }
        public int ProcessedRows { get; set; }
        public int ErrorRows { get; set; }
        public List<string> Errors { get; set; } = new List<string>();
        public string? OutputFilePath { get; set; }
        public bool Success { get; set; }
    }
}
