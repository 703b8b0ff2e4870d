/*
 * Lets a timeout be attached to a single HttpRequestMessage through its Properties bag, so a
 * handler further down the pipeline can read it back when the request is sent.
 */
using System;
using System.Net.Http;

namespace NorsaDex.Services
{
    public static class HttpRequestExtensions
    {
        private static readonly string TimeoutPropertyKey = "RequestTimeout";

        public static void SetTimeout(this HttpRequestMessage request, TimeSpan? timeout)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            // Storing null is allowed and reads back as "no timeout set", because GetTimeout
            // rejects any value that is not a TimeSpan.
            request.Properties[TimeoutPropertyKey] = timeout;
        }

        public static TimeSpan? GetTimeout(this HttpRequestMessage request)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            object value;
            // The key may be missing or hold null; both return null, so the reader falls back to
            // its own default.
            if (request.Properties.TryGetValue(TimeoutPropertyKey, out value) && value is TimeSpan)
            {
                return (TimeSpan)value;
            }

            return null;
        }
    }
}
