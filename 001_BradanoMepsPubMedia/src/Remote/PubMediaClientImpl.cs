using System;
using System.Net.Http;
using Bradano.Meps.PubMedia.Query;

namespace Bradano.Meps.PubMedia.Remote
{
    /// <summary>
    /// Each QueryBuilder read asks the domain function again, so a changed domain applies to the
    /// queries built after it.
    /// </summary>
    internal sealed class PubMediaClientImpl : IPubMediaClient
    {
        private readonly HttpClient _httpClient;
        private readonly Func<string> _getDomain;

        internal PubMediaClientImpl(HttpClient httpClient, Func<string> getDomain = null)
        {
            _httpClient = httpClient;
            _getDomain = getDomain ?? (() => MediaFileQuery.DefaultDomain);
        }

        public IQueryBuilder QueryBuilder => new MediaFileQuery.QueryBuilder(_httpClient, _getDomain());
    }
}
