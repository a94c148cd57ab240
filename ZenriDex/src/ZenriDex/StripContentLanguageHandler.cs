/*
 * Clears the Content-Language header from each request body before handing the request to the base
 * handler; requests without a body pass through unchanged.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ZenriDex
{
    internal sealed class StripContentLanguageHandler : HttpClientHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (request.Content != null)
                request.Content.Headers.ContentLanguage.Clear();

            return base.SendAsync(request, cancellationToken);
        }
    }
}
