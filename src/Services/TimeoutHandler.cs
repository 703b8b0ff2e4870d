/*
 * Delegating handler that enforces a timeout on each request. The limit is taken from the
 * request's stored timeout or from DefaultTimeout. It links a cancellation source to the caller's
 * token and turns a cancellation that the caller did not ask for into a TimeoutException.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace NorsaDex.Services
{
    class TimeoutHandler : DelegatingHandler
    {
        /// <summary>
        /// Used when the request carries no timeout of its own; 60 seconds unless changed.
        /// </summary>
        public TimeSpan DefaultTimeout { get; set; } = TimeSpan.FromSeconds(60);

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The source is disposed when the send finishes; a null source, meaning no limit, is
            // allowed by using.
            using (CancellationTokenSource cts = GetCancellationTokenSource(request, cancellationToken))
            {
                try
                {
                    // With no source, the caller's token is passed through unchanged.
                    return await base.SendAsync(request, cts?.Token ?? cancellationToken);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    throw new TimeoutException();
                }
            }
        }

        private CancellationTokenSource GetCancellationTokenSource(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Example: a request stored with 10 seconds is cancelled after 10 seconds, and one
            // with no stored value after DefaultTimeout.
            TimeSpan timeout = request.GetTimeout() ?? DefaultTimeout;
            if (timeout == Timeout.InfiniteTimeSpan)
            {
                // No need to create a CTS if there's no timeout
                return null;
            }
            else
            {
                // Linking means either the caller's cancellation or the timer cancels the send.
                CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                cts.CancelAfter(timeout);
                return cts;
            }
        }
    }
}
