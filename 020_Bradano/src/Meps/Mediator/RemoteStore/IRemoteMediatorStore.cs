/*
 * Internal remote contract in which every call is asynchronous and wraps its payload in
 * IHttpRequestResult. The language and content-availability calls take a locator, the current ETag
 * and a forced-update flag, while the others list languages, list item titles by key and fetch
 * image sizes.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Bradano.Meps.Mediator.Data;
using Bradano.Meps.Mediator.Entity;
using Bradano.Meps.XPlat.Http;

namespace Bradano.Meps.Mediator.RemoteStore
{
    internal interface IRemoteMediatorStore
    {
        Task<IHttpRequestResult<LanguageData>> GetLanguageAsync(ILanguageDataLocator locator, string currentETag, bool addendumForcedUpdate);
        Task<IHttpRequestResult<bool>> IsContentAvailableAsync(ILanguageDataLocator locator, string currentETag, bool addendumForcedUpdate);
        Task<IHttpRequestResult<IEnumerable<ILanguageDataLocator>>> GetAvailableLanguagesAsync();
        Task<IHttpRequestResult<IEnumerable<MediaItemTitle>>> GetAvailableLanguagesAsync(string languageAgnosticNaturalKey);
        Task<IHttpRequestResult<ImageSizes>> GetImageSizesAsync();
    }
}
