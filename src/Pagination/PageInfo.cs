namespace ALDENO.Pagination;

/// <summary>
/// A page of a list: where it starts, how long it is, and how many items the whole list has.
/// </summary>
public class PageInfo
{
    public int StartIndex { get; set; }
    public int PageSize { get; set; } = Configuration.AldenoConfiguration.PageSize;
    public int TotalItems { get; set; }
}
