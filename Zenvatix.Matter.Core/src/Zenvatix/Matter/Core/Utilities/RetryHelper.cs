using System;
using System.Threading.Tasks;
using Zenvatix.Matter.Shared;

namespace Zenvatix.Matter.Core.Utilities
{
    /// <summary>
    /// Generic retry mechanism that allows for recovery after transient exchange failures
    /// </summary>
    internal static class RetryHelper
    {
        private const string MOD = "Matter/RetryHelper";

        // Generic function to retry asynchronous operations (message retries, etc)
        public static async Task<T> RetryAsync<T>(Func<Task<T>> action, string label, int maxRetries = 4, int delayMs = 500)
        {
            // maxRetries counts all attempts, including the first. The defaults give 4 attempts
            // with 3 delays of 500 ms.
            for (int i = 1; i <= maxRetries; i++)
            {
                try
                {
                    return await action();
                }
                catch (Exception e)
                {
                    Logger.Warning(MOD, nameof(RetryAsync), $"FAILED ATTEMPT #{i}, {label}, Exception: {e.GetType().Name}, Message: {e.Message}");
                    if (i == maxRetries)
                    {
                        // A bare throw keeps the last exception's original stack trace.
                        throw;
                    }

                    await Task.Delay(delayMs);
                }
            }

            // This is reached only when maxRetries is below 1, in which case action never runs.
            throw new Exception("Unexpected retry logic failure");
        }
    }
}
