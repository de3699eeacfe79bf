using System.Net.Http;

namespace ALDENO.Core;

/// <summary>
/// Tells the polling errors after which the client can't go on and a new scope is needed.
/// </summary>
public static class CriticalErrorDetector
{
    /// <summary>
    /// A disposed object, or a request that failed before any HTTP answer, anywhere in the chain.
    /// </summary>
    public static bool IsCriticalError(Exception exception)
    {
        for (Exception? ex = exception; ex != null; ex = ex.InnerException)
        {
            if (ex is ObjectDisposedException or HttpRequestException { StatusCode: null })
            {
                return true;
            }
        }

        return false;
    }
}
