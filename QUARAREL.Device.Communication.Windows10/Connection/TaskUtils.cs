using System;
using System.Threading.Tasks;

namespace QUARAREL.Device.Communication.Windows10.Connection;

/// <summary>
/// Retry helpers for flaky asynchronous steps such as Bluetooth calls.
/// </summary>
public static class TaskUtils
{
    /// <summary>
    /// Executes an asynchronous action with a retry mechanism until success or maximum retries are reached.
    /// </summary>
    /// <typeparam name="TReturn"></typeparam>
    /// <param name="action">The asynchronous action to be executed.</param>
    /// <param name="successCondition">The success condition to determine if the action was successful.</param>
    /// <param name="maxRetries">The maximum number of retries before throwing an exception. Default is 3.</param>
    /// <param name="delayMilliseconds">The delay between each retries in milliseconds. Default is 1000, or 1 second.</param>
    /// <returns>The value returned by the action when successful.</returns>
    /// <exception cref="Exception">Thrown when the action fails after the maximum number of retries.</exception>
    public static async Task<TReturn> RetryActionAsync<TReturn>(Func<Task<TReturn>> action,
        Func<TReturn, bool> successCondition, int maxRetries = 3,int delayMilliseconds = 1000)
    {
        int attempt = 1;
        // If maxRetries is zero or less the loop never runs and the final exception is thrown.
        while (attempt <= maxRetries)
        {
            try
            {
                var returnValue = await action();
                // On the last attempt the value is returned even if it fails the condition, so
                // callers must check it again.
                if (successCondition(returnValue) || attempt == maxRetries)
                {
                    return returnValue;
                }
            }
            catch (Exception ex)
            {
                if (attempt == maxRetries)
                {
                    // Only a throw on the last attempt escapes, wrapped with the last exception as
                    // inner.
                    throw new Exception($"Action failed after {maxRetries} attempts.", ex);
                }

                // The delay only follows a thrown exception; an unsuccessful return value is
                // retried immediately.
                await Task.Delay(delayMilliseconds);
            }

            attempt++;
        }

        throw new Exception("Unexpected error in RetryAction.");
    }
}
