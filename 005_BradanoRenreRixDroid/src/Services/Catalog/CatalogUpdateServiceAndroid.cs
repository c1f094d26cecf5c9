/*
 * Runs a catalog update on the IntentService worker thread when the service is started, resolving
 * the catalog service through the service locator and logging failures instead of propagating
 * them.
 */
using Android.App;
using Android.Content;
using CommonServiceLocator;
using Splat;
using System;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Bradano.RenreRix.Services.Catalog;

namespace Bradano.RenreRix.Droid.Services.Catalog
{
    [Service(Label = "JW Library Catalog Data Staging", Icon = "@drawable/ic_launcher")]
    public class CatalogUpdateServiceAndroid : IntentService, IEnableLogger
    {
        /// <summary>
        /// Materialize turns a faulted update into a notification, so Wait returns normally once
        /// the Do handler has logged the error, and the exception never leaves the service.
        /// </summary>
        protected override void OnHandleIntent(Intent intent)
        {
            // The update is waited on, so OnHandleIntent returns only after the update
            // finishes; Take(1) ends it after the single result.
            ServiceLocator.Current
                .GetInstance<ICatalogService>()
                .TryUpdateCatalogAsync()
                .ToObservable()
                .Take(1)
                .Do(
                    result =>
                    {
                        if (result.Error != null)
                        {
                            if (result.Error.Exception != null)
                            {
                                this.Log().Error("Error attempting to update the catalog", result.Error.Exception);
                            }
                            else
                            {
                                // A result with no exception logs the HTTP status code, or 0 when
                                // none was recorded.
                                this.Log().Error($"Error attempting to update the catalog. HTTP status code was {result.Error.StatusCode ?? 0}");
                            }
                        }
                    },
                    ex => this.Log().Error("Error attempting to update the catalog", ex))
                .Materialize()
                .Wait();
        }
    }
}
