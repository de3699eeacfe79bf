/*
 * Holds one stored exception report: its message, optional type, stack trace and source, and a
 * dictionary of extra values.
 */
namespace ALDENO.DataProviders.Models;

/// <summary>
/// A stored exception report.
/// </summary>
public class ExceptionLogModel
{
    public int Id { get; set; }
    public DateTime Date { get; set; }
    public string Message { get; set; } = string.Empty;
    public string? ExceptionType { get; set; }
    public string? StackTrace { get; set; }
    public string? Source { get; set; }
    public Dictionary<string, object>? AdditionalInfo { get; set; }
}
