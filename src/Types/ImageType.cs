namespace ALDENO.Types;

/// <summary>
/// Kind of a stored player image.
/// </summary>
public enum ImageType
{
    Avatar
}
