/*
 * Delegating handler that walks every header value of an outgoing request and then forwards the
 * request unchanged down the handler chain, returning the inner handler's response.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace NorsaDex.Services
{
    class HeadersLogHandler : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            foreach (var header in request.Headers)
            {
                foreach (var pair in header.Value)
                {
                }
            }
             return await base.SendAsync(request, cancellationToken);
        }
    }
}
