using System;
using System.Reactive.Subjects;
using System.Reactive.Linq;
using Newtonsoft.Json.Linq;
using Bradano.RenreRix.Services.WebApp;
using static Bradano.RenreRix.Services.WebApp.WebAppActionFactory;
using Validation;

namespace Bradano.RenreRix.Forms.ViewModels.WebApp
{
    /// <summary>
    /// Describes a web application for use as a content view within the app.
    /// </summary>
    public class HtmlContentViewModel
    {
        private readonly ISubject<WebAppMessageType> _messagesSubject;
        private readonly ISubject<WebAppAction> _actionsSubject;
        private readonly Lazy<Uri> _contentSourceLazy;

        /// <summary>
        /// Initializes a new WebApp content view model.
        /// </summary>
        public HtmlContentViewModel(
            WebAppContentType type,
            IWebAppFileLocatorService fileProviderService)
        {
            ContentType = type;
            // The file locator is asked only on first read of SourcePath, and the resulting Uri is
            // then cached for the life of this view model.
            _contentSourceLazy = new Lazy<Uri>(
                () => fileProviderService.GetSourceUri(type));

            // Synchronize serializes OnNext calls so that messages arriving from the web view on
            // other threads cannot interleave for subscribers.
            _messagesSubject = Subject
                .Synchronize(new Subject<WebAppMessageType>());

            MessagesUpdates = _messagesSubject.AsObservable();

            // Actions may be pushed from several threads too; the same synchronized wrapper keeps
            // observers seeing one action at a time.
            _actionsSubject = Subject
                .Synchronize(new Subject<WebAppAction>());

            ActionsUpdates = _actionsSubject.AsObservable();
        }

        /// <summary>
        /// Gets the type of this WebApp.
        /// </summary>
        /// <value>The type.</value>
        public WebAppContentType ContentType { get; }

        /// <summary>
        /// Gets an observable on all messages received here from the WebApp.
        /// </summary>
        /// <value>The messages updates.</value>
        public IObservable<WebAppMessageType> MessagesUpdates { get; }

        /// <summary>
        /// Gets an observable on all actions to be invoked on the WebApp.
        /// </summary>
        /// <value>The actions updates.</value>
        public IObservable<WebAppAction> ActionsUpdates { get; }

        /// <summary>
        /// Gets the path from which the WebApp's html content can be loaded.
        /// </summary>
        /// <value>The source path.</value>
        public Uri SourcePath => _contentSourceLazy.Value;

        /// <summary>
        /// Call this method to invoke an action on the WebApp, triggering
        /// an available javascript-side instruction on the currently loaded
        /// WebApp content or just pushing a command for later resolution
        /// when the content is loaded at a later time.
        /// </summary>
        /// <param name="action">Action.</param>
        public void InvokeAction(WebAppAction action)
        {
            // A default-valued action would be pushed to the web content as an empty instruction,
            // so it is rejected with an exception before reaching subscribers.
            Requires.ValidState(
                !action.Equals(default(WebAppAction)),
                $"A {nameof(WebAppAction)} with a default value cannot be invoked " +
                $"on the {nameof(HtmlContentViewModel)}.");

            // The subject does not replay, so an observer attached after this call never sees the
            // action.
            _actionsSubject.OnNext(action);
        }

        /// <summary>
        /// Processes the given message from the WebApp.
        /// </summary>
        /// <param name="message">Message.</param>
        public void ProcessMessage(string message)
        {
            Requires.NotNullOrEmpty(message, nameof(message));

            // JObject.Parse throws on input that is not a JSON object, so malformed messages
            // surface as exceptions to the caller.
            var messageJObject = JObject.Parse(message);
            var messageTypeName = messageJObject["type"]?.ToString();

            // Messages without a "type" field, or with an empty one, are dropped silently.
            if (string.IsNullOrEmpty(messageTypeName))
            {
                return;
            }

            // Type names missing from the map are ignored rather than raising an error.
            if (WebAppMessageNameToTypeMap
                .NameToMessageType
                .TryGetValue(
                    messageTypeName, out WebAppMessageType messageType))
            {
                _messagesSubject.OnNext(messageType);
            }
        }
    }
}
