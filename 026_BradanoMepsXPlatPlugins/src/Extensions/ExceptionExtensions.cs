/*
 * Guesses from an exception's type whether it came from a lost network connection, returning true
 * for a match and null, meaning unknown, otherwise; it never returns false.
 */
using System;
using System.Net;
using Java.Net;
using Exception = System.Exception;

namespace Bradano.Meps.XPlat.Plugins.Extensions;

internal static class ExceptionExtensions
{
	internal static bool? LikelyRepresentsNoConnection(this Exception? exception)
	{
		if (exception is null)
		{
			return null;
		}
		
		if (exception is OperationCanceledException)
		{
			return true;
		}

		return PlatformLikelyRepresentsNoConnection(exception);
	}

	private static bool? PlatformLikelyRepresentsNoConnection(Exception exception)
	{
		switch (exception)
		{
			// Other WebException statuses, such as timeouts, fall through to the default null.
			case WebException { Status: WebExceptionStatus.ConnectFailure or WebExceptionStatus.ConnectionClosed or WebExceptionStatus.NameResolutionFailure }:
			case NoRouteToHostException:
			case PortUnreachableException:
			case SocketException:
			case UnknownHostException:
				return true;
			default:
				return null;
		}
	}
}
