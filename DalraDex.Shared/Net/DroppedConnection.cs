using System.Net.Http;
using System.Net.Sockets;

namespace DalraDex.Net;

/// <summary>
/// Classifies exceptions that indicate the cloud link (the model-call HTTP
/// client) was dropped. This class only classifies; it performs no IO and
/// holds no state.
/// </summary>
public static class DroppedConnection
{
    /// <summary>
    /// True when the exception is a dropped cloud link: either an
    /// <see cref="HttpIOException"/>, or an <see cref="IOException"/> whose
    /// <see cref="Exception.InnerException"/> is a <see cref="SocketException"/>.
    /// Pure function of its input.
    /// </summary>
    public static bool Is(Exception exception)
    {
        return exception is HttpIOException
            || (exception is IOException && exception.InnerException is SocketException);
    }
}
