using System.Net.Sockets;

namespace RenvaTor.Runtime.Core;

internal static class GracefulSocketClose
{
  internal static readonly TimeSpan DrainBound = TimeSpan.FromMilliseconds(500);

  /// <summary>
  /// The drain task is discarded. The socket is disposed after the peer closes, a receive fails, or
  /// DrainBound expires.
  /// </summary>
  internal static void CloseInBackground(Socket socket)
  {
    if (ShutdownSend(socket))
      _ = DrainThenDisposeAsync(socket, DrainBound);
  }

  /// <summary>
  /// On a successful shutdown the socket is not disposed here, so the caller still owns it.
  /// </summary>
  internal static async Task ShutdownAndDrainAsync(Socket socket, TimeSpan bound)
  {
    if (ShutdownSend(socket))
      await DrainAsync(socket, bound).ConfigureAwait(false);
  }

  // True when the send side was shut down and the caller may drain, false
  // when the socket was already gone and the close is finished.
  private static bool ShutdownSend(Socket socket)
  {
    try
    {
      socket.Shutdown(SocketShutdown.Send);
      return true;
    }
    catch (Exception exception)
      when (exception is SocketException or ObjectDisposedException)
    {
      // Errors from disposing an already broken socket are swallowed, so a failed shutdown never
      // throws out of a close.
      try
      {
        socket.Dispose();
      }
      catch (Exception)
      {
      }

      return false;
    }
  }

  private static async Task DrainThenDisposeAsync(Socket socket, TimeSpan bound)
  {
    try
    {
      await DrainAsync(socket, bound).ConfigureAwait(false);
    }
    finally
    {
      try
      {
        socket.Dispose();
      }
      catch (Exception)
      {
      }
    }
  }

  private static async Task DrainAsync(Socket socket, TimeSpan bound)
  {
    var buffer = new byte[4096];
    // A single timeout covers the whole loop rather than each receive, so draining never lasts
    // past the bound.
    using var timeout = new CancellationTokenSource(bound);
    try
    {
      // Read until the peer closes its side or fails. This bounds the gap
      // between Shutdown(Send) and full Dispose/Close without changing
      // protocol framing.
      while (await socket.ReceiveAsync(buffer, SocketFlags.None,
               timeout.Token).ConfigureAwait(false) > 0)
      {
      }
    }
    catch (Exception exception)
      when (exception is OperationCanceledException or SocketException
             or ObjectDisposedException)
    {
    }
  }
}
