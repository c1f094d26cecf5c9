/*
 * Keeps track of which installed Bible is current. The key is persisted in settings and cached in
 * a field, and each change is pushed to subscribers through a synchronized subject. Reads and
 * writes of the cache go through one static lock, so every instance shares it.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using CommonServiceLocator;
using Plugin.Settings.Abstractions;
using Validation;
using Bradano.RenreRix.Core.Settings;
using Bradano.RenreRix.Meps.JWPub;
using Bradano.RenreRix.Meps.Unit;

namespace Bradano.RenreRix.Services.Meps.JWPub
{
    public class BibleService : IBibleService
    {
        private const string CurrentBibleSettingsKey = "current_bible_key";
        private readonly ISubject<CurrentBibleChangeEvent, CurrentBibleChangeEvent> _currentBibleChangeEventsSubject;

        private readonly IPublicationCollection _pubCollection;
        private readonly ISettings _settings;

        private IPublicationKey _currentBiblePubKey;

        public BibleService(IPublicationCollection pubCollection = null, ISettings appSettings = null)
        {
            _pubCollection = pubCollection ?? ServiceLocator.Current.GetInstance<IPublicationCollection>();
            _settings = appSettings ?? ServiceLocator.Current.GetInstance<ISettings>();

            _currentBibleChangeEventsSubject = Subject.Synchronize(new Subject<CurrentBibleChangeEvent>());
            CurrentBibleChangeEvents = _currentBibleChangeEventsSubject.AsObservable();
        }

        public IPublicationKey CurrentBiblePubKey
        {
            get
            {
                lock (Locker)
                {
                    // The stored string is parsed only while the cache is empty. If it is missing
                    // or unparsable, the getter returns null and tries again on the next read.
                    if (_currentBiblePubKey is null && PublicationKey.TryParse(_settings.GetValueOrDefaultSafely(CurrentBibleSettingsKey, string.Empty), out var storedBibleKey)) _currentBiblePubKey = storedBibleKey;

                    return _currentBiblePubKey;
                }
            }
        }

        public IObservable<CurrentBibleChangeEvent> CurrentBibleChangeEvents { get; }

        public async Task<IBible> GetCurrentBibleAsync()
        {
            IPublicationKey pubKey;
            // The key is read under the lock, but opening the Bible is awaited after the lock is
            // released, since await is not allowed inside a lock block. Taking Locker again
            // through the getter works because Monitor locks are re-entrant.
            lock (Locker)
            {
                pubKey = CurrentBiblePubKey;
                if (pubKey is null) return null;
            }

            return await _pubCollection.OpenBibleAsync(pubKey);
        }

        public async Task<bool> IsAnyBibleInstalledAsync()
        {
            var bibles = await _pubCollection.GetPublicationCardsAsync(PublicationType.Bible).ConfigureAwait(false);
            return bibles.Any();
        }

        public async Task<bool> SetCurrentBibleAsync(IPublicationKey pubKey)
        {
            Requires.NotNull(pubKey, nameof(pubKey));
            // Returns false without raising an event when the key is already current or when the
            // collection has no card for it.
            if (pubKey.Equals(CurrentBiblePubKey)) return false;

            if (await _pubCollection.GetPublicationCardAsync(pubKey).ConfigureAwait(false) == null) return false;

            // Settings, cache and event are updated under one lock, so subscribers run while the
            // lock is still held.
            lock (Locker)
            {
                _settings.AddOrUpdateValue(CurrentBibleSettingsKey, $"{pubKey}");
                _currentBiblePubKey = pubKey;
                _currentBibleChangeEventsSubject.OnNext(new CurrentBibleChangeEvent(pubKey));
                return true;
            }
        }

        private static readonly object Locker = new object();
    }

    public class CurrentBibleChangeEvent : EventArgs
    {
        public CurrentBibleChangeEvent(IPublicationKey pubKey)
        {
            PublicationKey = pubKey;
        }

        public IPublicationKey PublicationKey { get; }
    }
}
