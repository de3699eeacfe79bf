namespace ALDENO.Types;

/// <summary>
/// Which bracket a knockout match belongs to.
/// </summary>
public enum BracketKind
{
    None,
    Lower,
    Final,
    ThirdPlace
}
