namespace ALDENO.Types.ApiResponses;

/// <summary>
/// Error codes of the API responses.
/// </summary>
public enum ErrorCode
{
    Unknown,
}
