using System;
using System.Threading;
using System.Threading.Tasks;

namespace Zenvatix.Matter.Shared
{
    /// <summary>
    /// Configurable retry policy for Matter operations.
    /// Supports exponential backoff with configurable limits and conditions.
    /// </summary>
    public class RetryPolicy
    {
        private const string MOD = "Matter/RetryPolicy";

        /// <summary>
        /// Maximum number of retry attempts.
        /// </summary>
        public int MaxRetries { get; set; } = 3;

        /// <summary>
        /// Initial delay before the first retry.
        /// </summary>
        public TimeSpan InitialDelay { get; set; } = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Maximum delay between retries (caps exponential backoff).
        /// </summary>
        public TimeSpan MaxDelay { get; set; } = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Multiplier for exponential backoff (delay increases by this factor each retry).
        /// </summary>
        public double BackoffMultiplier { get; set; } = 2.0;

        /// <summary>
        /// Creates a new RetryPolicy with default settings.
        /// </summary>
        public RetryPolicy()
        {
        }

        /// <summary>
        /// Creates a new RetryPolicy with custom settings.
        /// </summary>
        /// <param name="maxRetries">Maximum number of retry attempts</param>
        /// <param name="initialDelay">Initial delay before first retry</param>
        /// <param name="maxDelay">Maximum delay between retries</param>
        /// <param name="backoffMultiplier">Exponential backoff multiplier</param>
        public RetryPolicy(int maxRetries, TimeSpan initialDelay, TimeSpan maxDelay, double backoffMultiplier)
        {
            MaxRetries = maxRetries;
            InitialDelay = initialDelay;
            MaxDelay = maxDelay;
            BackoffMultiplier = backoffMultiplier;
        }

        /// <summary>
        /// Executes an async operation with retry logic.
        /// </summary>
        /// <typeparam name="T">Type of the operation result</typeparam>
        /// <param name="operation">The operation to execute</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <param name="shouldRetry">Optional predicate to determine if an exception should trigger a retry</param>
        /// <returns>The operation result</returns>
        public async Task<T> ExecuteAsync<T>(Func<Task<T>> operation, CancellationToken cancellationToken = default, Func<Exception, bool> shouldRetry = null)
        {
            // By default only network and mDNS-initialisation failures are retried. Any other
            // exception passes straight out of the first failing attempt without being wrapped.
            shouldRetry = shouldRetry ?? (ex => ex is MatterNetworkException || ex is MatterMdnsInitialisationException);

            Exception lastException = null;
            var currentDelay = InitialDelay;
            int attempt = 0;

            // The loop runs at most MaxRetries + 1 times, because the first call is not counted as
            // a retry. When MaxRetries is zero or negative, the operation still runs exactly once.
            while (attempt <= MaxRetries)
            {
                try
                {
                    return await operation();
                }
                catch (Exception ex) when (shouldRetry(ex) && attempt < MaxRetries)
                {
                    lastException = ex;
                    Logger.Warning(MOD, "ExecuteAsync", "Operation failed (attempt {0}/{1}): {2}", attempt + 1, MaxRetries + 1, ex.Message);
                    
                    // This is always true here because the catch filter already checked it.
                    if (attempt < MaxRetries)
                    {
                        Logger.Debug(MOD, "ExecuteAsync", $"Retrying in {currentDelay.TotalSeconds:F1} seconds...");
                        // Cancelling the token during the wait throws OperationCanceledException
                        // out of the method, and no further attempts are made.
                        await Task.Delay(currentDelay, cancellationToken);
                        
                        // Exponential backoff with cap
                        currentDelay = TimeSpan.FromMilliseconds(
                            Math.Min(currentDelay.TotalMilliseconds * BackoffMultiplier, MaxDelay.TotalMilliseconds)
                        );
                    }
                }
                
                attempt++;
            }

            // All retries exhausted
            throw new MatterException($"Operation failed after {MaxRetries + 1} attempts", lastException);
        }

        /// <summary>
        /// Executes an async operation with retry logic (void version).
        /// </summary>
        /// <param name="operation">The operation to execute</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <param name="shouldRetry">Optional predicate to determine if an exception should trigger a retry</param>
        public async Task ExecuteAsync(Func<Task> operation, CancellationToken cancellationToken = default, Func<Exception, bool> shouldRetry = null)
        {
            // Wraps the void operation so it shares the single retry loop. The bool result is
            // discarded.
            await ExecuteAsync(async () =>
            {
                await operation();
                return true; // Dummy return value
            }, cancellationToken, shouldRetry);
        }
    }

    /// <summary>
    /// Predefined retry policies for common scenarios.
    /// </summary>
    public static class RetryPolicies
    {
        /// <summary>
        /// Default retry policy for network operations.
        /// </summary>
        public static readonly RetryPolicy NetworkRetry = new RetryPolicy(
            maxRetries: 3,
            initialDelay: TimeSpan.FromSeconds(1),
            maxDelay: TimeSpan.FromSeconds(10),
            backoffMultiplier: 2.0
        );

        /// <summary>
        /// Retry policy for mDNS service initialisation.
        /// </summary>
        public static readonly RetryPolicy MdnsInitialisationRetry = new RetryPolicy(
            maxRetries: 5,
            initialDelay: TimeSpan.FromMilliseconds(500),
            maxDelay: TimeSpan.FromSeconds(5),
            backoffMultiplier: 1.5
        );

        /// <summary>
        /// Retry policy for device validation operations.
        /// </summary>
        public static readonly RetryPolicy DeviceValidationRetry = new RetryPolicy(
            maxRetries: 2,
            initialDelay: TimeSpan.FromMilliseconds(100),
            maxDelay: TimeSpan.FromSeconds(1),
            backoffMultiplier: 2.0
        );
    }
}
