/*
 * Wraps the Android native HTTP handler internally without changing behavior.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using Xamarin.Android.Net;

namespace Bradano.Meps.XPlat.Http
{
    internal class NativeClientHandler : AndroidClientHandler
    {
    }
}
