namespace ALDENO.Actions;

/// <summary>
/// 
/// </summary>
public class Discarder
{
}
