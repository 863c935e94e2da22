namespace RenvaTor.Runtime.Core.HardwareDetection;

/// <summary>
/// Opens one serial port for a detection probe. A port that cannot be opened throws; the
/// detector logs that and treats the port as silent.
/// </summary>
public interface IHardwareDetectionSerial
{
    Task<IHardwareDetectionSerialPort> OpenAsync(string port, int baud, CancellationToken cancellationToken);
}
