using Windows.Media.Core;
using Windows.Media.Playback;

namespace Knock.Windows.Platform.Notifications;

/// <summary>Plays the incoming-invitation sound through the Windows media player.</summary>
public sealed class WindowsInvitationSoundPlayer : IDisposable
{
    private readonly Uri _source;
    private MediaPlayer? _player;

    public WindowsInvitationSoundPlayer(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _source = new Uri(Path.GetFullPath(path));
    }

    public void PlayIncomingInvitation()
    {
        if (!File.Exists(_source.LocalPath))
        {
            return;
        }

        _player ??= new MediaPlayer { IsLoopingEnabled = false };
        _player.Source = MediaSource.CreateFromUri(_source);
        _player.Play();
    }

    public void Dispose()
    {
        _player?.Dispose();
        _player = null;
    }
}

/// <summary>Plays the invitation sound once per invitation.</summary>
public sealed class InvitationSoundPlaybackGate(Action play)
{
    private readonly Action _play = play ?? throw new ArgumentNullException(nameof(play));
    private readonly HashSet<string> _played = new(StringComparer.Ordinal);

    public void PlayIfNeeded(string invitationId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(invitationId);
        lock (_played)
        {
            if (!_played.Add(invitationId))
            {
                return;
            }
        }

        _play();
    }
}
