namespace ALDENO.Translations.Models;

/// <summary>
/// 
/// </summary>
public class TranslationBase
{
}
