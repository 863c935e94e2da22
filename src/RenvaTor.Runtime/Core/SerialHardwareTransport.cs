using System.IO.Ports;
using System.Security.Cryptography;
using System.Text;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Serial byte transport for one hardware node. While open it holds an exclusive lock file for its
/// device in the installation's ownership store, so two processes never drive the same port.
/// </summary>
internal sealed class SerialHardwareTransport : IHardwareTransport
{
    private readonly SerialPort port;
    private readonly FileStream ownership;
    private int disposed;

    private SerialHardwareTransport(SerialPort port, FileStream ownership)
    {
        this.port = port;
        this.ownership = ownership;
    }

    internal static Task<IHardwareTransport> OpenAsync(HardwareTransportOwnershipStore store,
        HardwareTransportEndpoint endpoint, CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(endpoint);
        if (endpoint.Kind != "Serial" || string.IsNullOrWhiteSpace(endpoint.SerialDevice) || endpoint.BaudRate <= 0)
            throw new InvalidDataException("hardware_transport_kind_invalid");
        cancellation.ThrowIfCancellationRequested();
        Directory.CreateDirectory(store.Path);
        // The lock file is named by the hash of the device name, so any spelling of a path stays a
        // valid file name and one device always maps to one lock.
        var name = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(endpoint.SerialDevice.ToUpperInvariant()))) + ".lock";
        FileStream ownership;
        try
        {
            ownership = new FileStream(Path.Combine(store.Path, name), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException error)
        {
            throw new HardwareTransportOpenException("hardware_transport_in_use", error);
        }

        var port = new SerialPort(endpoint.SerialDevice, endpoint.BaudRate, Parity.None, 8, StopBits.One)
        {
            Handshake = endpoint.SerialHardwareHandshake ? Handshake.RequestToSend : Handshake.None,
            WriteTimeout = 250,
            ReadTimeout = SerialPort.InfiniteTimeout,
        };
        try
        {
            port.Open();
            return Task.FromResult<IHardwareTransport>(new SerialHardwareTransport(port, ownership));
        }
        catch (Exception error)
        {
            // Nothing took ownership of the port or the lock, so both are released here.
            port.Dispose();
            ownership.Dispose();
            if (error is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
                throw new HardwareTransportOpenException("hardware_transport_open_failed", error);
            throw;
        }
    }

    public int Send(ReadOnlySpan<byte> packet)
    {
        port.BaseStream.Write(packet);
        return packet.Length;
    }

    public ValueTask<int> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellationToken)
        => port.BaseStream.ReadAsync(buffer, cancellationToken);

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        // The port closes before the lock is released, so no other process opens it half-closed.
        try { port.Dispose(); }
        finally { ownership.Dispose(); }
    }
}
