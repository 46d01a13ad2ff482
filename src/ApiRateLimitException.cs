/*
 * Carries the time a rate-limited API call may be retried, plus a flag, as an
 * InvalidOperationException whose message is always "too_many_requests".
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Cyvitec.Wpf
{
    internal sealed class ApiRateLimitException : InvalidOperationException
    {
        internal DateTime RetryAt { get; }
        internal bool Suppressed { get; }
        internal ApiRateLimitException(DateTime retryAt, bool suppressed = false) : base("too_many_requests")
        {
            RetryAt = retryAt;
            Suppressed = suppressed;
        }
    }
}
