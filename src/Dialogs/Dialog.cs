namespace ALDENO.Dialogs;

/// <summary>
/// 
/// </summary>
public class Dialog
{
}
