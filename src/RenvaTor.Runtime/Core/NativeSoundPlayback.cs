using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Plays and stops the layout's designer sounds for automation sound steps. Each sound's audio is
/// written once to a private temporary file and handed to the host's sound player; a play step
/// starts one more playback of the sound, a stop step stops every playback of it. Disposing stops
/// everything and removes the files.
/// </summary>
internal sealed class NativeSoundPlayback : IDisposable
{
    /// <summary>Playbacks of one sound that may run at once; a further play step is refused.</summary>
    internal const int MaximumPlaysPerSound = 8;

    private readonly object gate = new();
    private readonly RuntimeLayoutSounds sounds;
    private readonly INativeSoundPlayer player;
    private readonly string folder = Path.Combine(Path.GetTempPath(), "renvator-sounds", Guid.NewGuid().ToString("N"));
    private readonly Dictionary<Guid, string> files = [];
    private readonly Dictionary<Guid, List<INativeSoundPlay>> playing = [];
    private bool disposed;

    internal NativeSoundPlayback(RuntimeLayoutSounds sounds)
    {
        this.sounds = sounds ?? RuntimeLayoutSounds.Absent;
        player = new ProcessSoundPlayer();
    }

    internal NativeAutomationRuleActionOutcome Apply(string actionType, Guid soundId)
    {
        lock (gate)
        {
            if (disposed)
                return Refused("sound_playback_retired");
            if (string.Equals(actionType, SoundActions.StopSound, StringComparison.OrdinalIgnoreCase))
                return Stop(soundId);
            if (!string.Equals(actionType, SoundActions.PlaySound, StringComparison.OrdinalIgnoreCase))
                return Refused("automation_action_unsupported");
            return Play(soundId);
        }
    }

    /// <summary>The number of playbacks still running, by sound; sounds with none are left out.</summary>
    internal ImmutableDictionary<Guid, int> PlayingForTests()
    {
        lock (gate)
        {
            Prune();
            return playing.Where(pair => pair.Value.Count > 0)
                .ToImmutableDictionary(pair => pair.Key, pair => pair.Value.Count);
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            foreach (var play in playing.Values.SelectMany(plays => plays))
            {
                play.Stop();
                play.Dispose();
            }
            playing.Clear();
            files.Clear();
            try
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
            }
            catch (IOException)
            {
                // A file a player still holds open stays behind in the temporary folder.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    private NativeAutomationRuleActionOutcome Play(Guid soundId)
    {
        if (!sounds.Sounds.TryGetValue(soundId, out var sound))
            return Refused("sound_unknown");
        if (!sound.HasAudio)
            return Refused(sound.Held ?? "sound_audio_missing");
        if (player.Unavailable(sound.ContentType) is { } unavailable)
            return Refused(unavailable);
        Prune();
        if (playing.TryGetValue(soundId, out var running) && running.Count >= MaximumPlaysPerSound)
            return Refused("sound_playback_capacity");
        string path;
        try
        {
            path = FileOf(sound);
        }
        catch (IOException)
        {
            return Refused("sound_file_unavailable");
        }
        catch (UnauthorizedAccessException)
        {
            return Refused("sound_file_unavailable");
        }
        var start = player.Start(path, sound.ContentType);
        if (start.Play is not { } play)
            return Refused(start.Refusal ?? "sound_playback_failed");
        if (running is null) playing[soundId] = running = [];
        running.Add(play);
        return new NativeAutomationRuleActionOutcome(NativeAutomationRuleActionOutcome.Committed, null);
    }

    private NativeAutomationRuleActionOutcome Stop(Guid soundId)
    {
        if (!sounds.Sounds.ContainsKey(soundId))
            return Refused("sound_unknown");
        Prune();
        if (!playing.Remove(soundId, out var running) || running.Count == 0)
            return new NativeAutomationRuleActionOutcome(NativeAutomationRuleActionOutcome.NoChange, null);
        foreach (var play in running)
        {
            play.Stop();
            play.Dispose();
        }
        return new NativeAutomationRuleActionOutcome(NativeAutomationRuleActionOutcome.Committed, null);
    }

    /// <summary>Forgets finished playbacks, so only running ones count.</summary>
    private void Prune()
    {
        foreach (var plays in playing.Values)
        {
            foreach (var done in plays.Where(play => !play.Playing).ToArray())
            {
                done.Dispose();
                plays.Remove(done);
            }
        }
    }

    private string FileOf(RuntimeLayoutSound sound)
    {
        if (files.TryGetValue(sound.Id, out var existing) && File.Exists(existing)) return existing;
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, sound.Id.ToString("N") +
            (sound.ContentType == RuntimeLayoutSoundsReader.Mp3 ? ".mp3" : ".wav"));
        File.WriteAllBytes(path, sound.Audio.AsSpan());
        files[sound.Id] = path;
        return path;
    }

    private static NativeAutomationRuleActionOutcome Refused(string reason) =>
        new(NativeAutomationRuleActionOutcome.Refused, reason);
}
