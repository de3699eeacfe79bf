/*
 * Record for one calculator warning, holding a tone, a code and a text.
 */
using ALDENO.Types;

namespace ALDENO.Tournaments;

public readonly record struct CalcWarning(string Tone, string Code, string Text);
