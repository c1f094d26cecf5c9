// Stand-in for Java.Net (Mono.Android): the socket exceptions the native HTTP stack throws.
namespace Java.Net
{
    public class SocketException : Java.IO.IOException
    {
        public SocketException(string message = null, System.Exception inner = null) : base(message, inner)
        {
        }
    }

    public class ConnectException : SocketException
    {
        public ConnectException(string message = null, System.Exception inner = null) : base(message, inner)
        {
        }
    }

    public class NoRouteToHostException : SocketException
    {
        public NoRouteToHostException(string message = null, System.Exception inner = null) : base(message, inner)
        {
        }
    }

    public class PortUnreachableException : SocketException
    {
        public PortUnreachableException(string message = null, System.Exception inner = null) : base(message, inner)
        {
        }
    }

    public class UnknownHostException : Java.IO.IOException
    {
        public UnknownHostException(string message = null, System.Exception inner = null) : base(message, inner)
        {
        }
    }
}
