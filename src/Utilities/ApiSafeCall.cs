using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Refit;

namespace LanriLor.Utilities
{
    /// <summary>
    /// Centralized, safe wrappers for Refit/HTTP calls.
    /// Keeps UI handlers slick while ensuring errors are captured with status/body.
    /// </summary>
    public static class ApiSafeCall
    {
        /// <summary>
        /// Run an async Refit call that returns a value. Logs the error on failure.
        /// </summary>
        public static async Task<(bool ok, T value)> RunAsync<T>(Func<Task<T>> action, string context = "")
        {
            try
            {
                // ConfigureAwait(false) means the code after the await may run off the UI thread.
                var result = await action().ConfigureAwait(false);
                return (true, result);
            }
            catch (ApiException ex)
            {
                // Every failure is logged and turned into (false, default), so callers have to
                // check ok before they use value.
                Logger.Error($"[API ERROR] {context} => {(int)ex.StatusCode} {ex.StatusCode}\n{ex.Content}");
            }
            catch (TaskCanceledException)
            {
                Logger.Error($"[TIMEOUT] {context} => request took too long.");
            }
            catch (HttpRequestException ex)
            {
                Logger.Error($"[NETWORK ERROR] {context} => {ex.Message}");
            }
            catch (Exception ex)
            {
                Logger.Error($"[UNEXPECTED] {context} => {ex.Message}");
            }

            return (false, default);
        }

        /// <summary>
        /// Run an async Refit call that returns no value (204 No Content).
        /// </summary>
        public static async Task<bool> RunAsync(Func<Task> action, string context = "")
        {
            try
            {
                await action().ConfigureAwait(false);
                return true;
            }
            // 204 empty
            catch (ApiException ex) when (ex.StatusCode == HttpStatusCode.NoContent)
            {
                Logger.Error($"[NO CONTENT] {context} => 204 received, treated as success.");
                return true;
            }
            catch (ApiException ex)
            {
                Logger.Error($"[API ERROR] {context} => {(int)ex.StatusCode} {ex.StatusCode}\n{ex.Content}");
            }
            catch (TaskCanceledException)
            {
                Logger.Error($"[TIMEOUT] {context} => request took too long.");
            }
            catch (HttpRequestException ex)
            {
                Logger.Error($"[NETWORK ERROR] {context} => {ex.Message}");
            }
            catch (Exception ex)
            {
                Logger.Error($"[UNEXPECTED] {context} => {ex.Message}");
            }

            return false;
        }
    }
}
