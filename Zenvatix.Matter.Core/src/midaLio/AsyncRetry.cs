/*
 * Runs an asynchronous operation up to maxRetryAttempts times. Each failure is logged as a warning
 * and followed by a fixed wait of waitingPeriod milliseconds, and the last failure is rethrown
 * once no attempts remain.
 */
using System;
using System.Threading.Tasks;
using Zenvatix.Matter.Shared;

namespace midaLio
{
    internal static class AsyncRetry
    {
        public static async Task<T> RetryAsync<T>(Func<Task<T>> function, string methodName, int maxRetryAttempts, int waitingPeriod)
        {
            for (int currentAttempt = 1; currentAttempt <= maxRetryAttempts; currentAttempt++)
            {
                try
                {
                    return await function();
                }
                catch (Exception exception)
                {
                    Logger.Warning(StringDecoder.Decode("rPN6e0crwyqE5nx2ajyACITg"), StringDecoder.Decode(""), 
                        string.Format(StringDecoder.Decode(""), currentAttempt, methodName, exception.GetType().Name, exception.Message));

                    // The final failed attempt rethrows the caught exception with its original
                    // stack trace instead of waiting again.
                    if (currentAttempt == maxRetryAttempts)
                    {
                        throw;
                    }

                    await Task.Delay(waitingPeriod);
                }
            }

            // Reached only when maxRetryAttempts is zero or negative, because the loop then never
            // runs.
            throw new Exception(StringDecoder.Decode(""));
        }
    }
}
