/*
 * Base contract: each implementing action exposes a settable CultureInfo.
 */
using System.Globalization;

namespace ALDENO.Actions.Abstractions;

public interface IAldenoAction
{
	CultureInfo CurrentCultureInfo { get; set; }
}
