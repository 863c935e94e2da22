using System.Diagnostics;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Plays a sound file through a command-line audio player found on the host's PATH: paplay or
/// aplay for WAV, ffplay or mpg123 for MP3 (ffplay also plays WAV). A host without any of them
/// cannot play sounds, and says so instead of pretending to.
/// </summary>
internal sealed class ProcessSoundPlayer : INativeSoundPlayer
{
    private const string Wav = "audio/wav";
    private const string Mp3 = "audio/mpeg";

    public string Unavailable(string contentType) =>
        contentType is not (Wav or Mp3)
            ? "sound_content_type_unsupported"
            : Command(contentType) is null ? "sound_player_unavailable" : null;

    public NativeSoundPlayStart Start(string path, string contentType)
    {
        if (Unavailable(contentType) is { } refusal)
            return new NativeSoundPlayStart(null, refusal);
        var (program, arguments) = Command(contentType)!.Value;
        var start = new ProcessStartInfo(program)
        {
            UseShellExecute = false,
            RedirectStandardInput = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
        };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        start.ArgumentList.Add(path);
        try
        {
            var process = Process.Start(start);
            if (process is null)
                return new NativeSoundPlayStart(null, "sound_playback_failed");
            // The player's own output is read and dropped so a chatty player never blocks on a full pipe.
            process.OutputDataReceived += static (_, _) => { };
            process.ErrorDataReceived += static (_, _) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return new NativeSoundPlayStart(new ProcessSoundPlay(process), null);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return new NativeSoundPlayStart(null, "sound_player_unavailable");
        }
    }

    private static (string Program, string[] Arguments)? Command(string contentType)
    {
        string[] ffplay = ["-nodisp", "-autoexit", "-loglevel", "quiet"];
        (string Program, string[] Arguments)[] candidates = contentType == Wav
            ? [("paplay", Array.Empty<string>()), ("aplay", new[] { "-q" }), ("ffplay", ffplay)]
            : [("ffplay", ffplay), ("mpg123", new[] { "-q" })];
        foreach (var candidate in candidates)
            if (OnPath(candidate.Program) is { } program)
                return (program, candidate.Arguments);
        return null;
    }

    private static string? OnPath(string program)
    {
        var folders = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
        foreach (var folder in folders)
        {
            var candidate = Path.Combine(folder, program);
            if (File.Exists(candidate)) return candidate;
            if (OperatingSystem.IsWindows() && File.Exists(candidate + ".exe")) return candidate + ".exe";
        }
        return null;
    }
}
