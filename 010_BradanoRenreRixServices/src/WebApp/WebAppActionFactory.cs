namespace Bradano.RenreRix.Services.WebApp
{
    using Newtonsoft.Json;

    using Validation;

    using Bradano.RenreRix.Services.YearText;

    /// <summary>
    /// Produces Actions sent from the native application to the web application.
    /// </summary>
    public class WebAppActionFactory
    {
        /// <summary>
        /// Used to communicate the result of <c>ActionCreators.requestYearText</c>. Passes the year's <see cref="YearText"/>
        /// to the web app for display in the date footer.
        /// </summary>
        public static WebAppAction SetYearText(YearText yearText)
        {
            // Throws when yearText is null, so the web app never receives a null payload.
            Requires.NotNull(yearText, nameof(yearText));

            // The result is script text invoking the web app's action creator with the serialized
            // YearText as its argument, for example ActionCreators.setYearText({...}). Focus is
            // not requested.
            return new WebAppAction(ActionCreatorsPrefix + $"setYearText({JsonConvert.SerializeObject(yearText)})");
        }

        /// <summary>
        /// Every action string starts with this prefix, so the web app must expose the function on
        /// an ActionCreators object.
        /// </summary>
        private const string ActionCreatorsPrefix = @"ActionCreators.";

        /// <summary>
        /// Encapsulates a web app ActionCreator function to invoke and optionally captures an event on the web app to signal focus to the native
        /// application when the ActionCreator function is invoked.
        /// </summary>
        public struct WebAppAction
        {
            /// <summary>Initializes a new instance of the <see cref="WebAppAction"/> struct.</summary>
            public WebAppAction(string action, bool focusOnInvoke = false)
            {
                this.Action = action;
                this.FocusNativeControlOnInvoke = focusOnInvoke;
            }

            /// <summary>Gets the action to send to the web app.</summary>
            public string Action { get; }

            /// <summary>Gets a value determining whether the web app should signal focus to the native application upon handling the action.</summary>
            public bool FocusNativeControlOnInvoke { get; }
        }
    }
}
