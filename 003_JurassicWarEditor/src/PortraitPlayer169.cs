using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using JurassicWar.Core.Maps;

namespace JurassicWar.Editor;

/// <summary>
/// Plays a portrait's frames in an Image as the game does: each frame for the frame time, looping
/// or holding the last frame.
/// </summary>
sealed class PortraitPlayer169
{
    readonly Image _image;
    readonly DispatcherTimer _timer = new();
    IReadOnlyList<BitmapSource> _frames = [];
    bool _loop;
    int _index;

    internal PortraitPlayer169(Image image)
    {
        _image = image;
        _timer.Tick += (_, _) => Advance();
    }

    /// <summary>A frame time outside the game's range is clamped to it; one frame shows as a still.</summary>
    internal void Play(IReadOnlyList<BitmapSource> frames, int frameMs, bool loop)
    {
        Stop();
        _frames = frames; _loop = loop; _index = 0;
        _image.Source = frames.Count > 0 ? frames[0] : null;
        if (frames.Count < 2) return;
        _timer.Interval = TimeSpan.FromMilliseconds(Math.Clamp(frameMs, AnimatedPortraits.MinimumFrameMs, AnimatedPortraits.MaximumFrameMs));
        _timer.Start();
    }

    /// <summary>Stops the animation and clears the picture.</summary>
    internal void Stop()
    {
        _timer.Stop();
        _frames = [];
        _image.Source = null;
    }

    void Advance()
    {
        if (_index + 1 >= _frames.Count && !_loop) { _timer.Stop(); return; }
        _index = (_index + 1) % _frames.Count;
        _image.Source = _frames[_index];
    }
}
