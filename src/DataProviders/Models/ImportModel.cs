namespace ALDENO.DataProviders.Models;

/// <summary>
/// A rating imported for a hand from an external system.
/// </summary>
public class ImportModel
{
    public int Id { get; set; }
    public int HandId { get; set; }
    public HandModel? Hand { get; set; }
    public DateTime Date { get; set; }
    public int Rating { get; set; }
    public int Games { get; set; }
    public string RatingSystem { get; set; } = string.Empty;
    public int ExternalRating { get; set; }
    public string? ProfileLink { get; set; }
    public int? UpdatedById { get; set; }
}
