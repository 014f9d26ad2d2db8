/*
 * Plays a folder of separated stem WAV files in sync. Each stream gets a row with a peak waveform,
 * a moving cursor, on/off and solo boxes, a "Nur dieser" button and a volume slider. The
 * constructor first reads the optional stream-options.json to decide whether the backing and crowd
 * vocal rows exist. It then loads each stream as a StreamTrack and builds a stopped playback graph
 * at zero. Every change to which tracks sound goes through BuildPlayback, which tears down the
 * output, the mixer and all readers and rebuilds them from the audible tracks at the shared
 * position, so readers exist only for tracks in the current mix. An 80 ms DispatcherTimer polls
 * CurrentPosition to refresh the time and cursors and to rewind when the song ends, while
 * _isRebuilding and _isClosing block rebuild requests made during a rebuild or after closing has
 * begun.
 */
#pragma warning disable CS8632
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Stem_Splitter
{
    public partial class StreamPlayerWindow : Window
    {
        /// <summary>
        /// Per-folder settings read from stream-options.json. A null instance means the file is
        /// absent or unreadable, and then the constructor's arguments are used instead.
        /// </summary>
        private sealed class StreamOptions
        {
            public bool IncludeBackingVocals { get; set; }
            public bool IncludeCrowdVocals { get; set; }
        }
        // Immer dieselbe Reihenfolge.
        // Ist ein Stream nicht vorhanden, bleibt er deaktiviert/ausgegraut.
        private static readonly string[] TargetStreamNames = new[]
        {
            "lead_vocals",
            "backing_vocals",
            "crowd_vocals",
            "kick",
            "snare",
            "percussion",
            "bass_stream",
            "guitar_stream",
            "piano_keys",
            "synth",
            "strings",
            "fx_other"
        };

        /// <summary>
        /// Folder in which each stream is looked up as "&lt;name&gt;.wav".
        /// </summary>
        private readonly string _stemDirectory;
        /// <summary>
        /// Together with _includeCrowdVocals, decides whether that row is created at all. Both are
        /// fixed after construction.
        /// </summary>
        private readonly bool _includeBackingVocals;
        private readonly bool _includeCrowdVocals;
        /// <summary>
        /// One entry per visible stream, in TargetStreamNames order, including streams whose file
        /// is missing. The index matches the row order and the brush choice.
        /// </summary>
        private readonly List<StreamTrack> _tracks = new();
        /// <summary>
        /// Runs only while playing. It is started by Play_Click or an auto-play build and stopped
        /// by pause, every rebuild and closing.
        /// </summary>
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Null when no track is audible, and after closing.
        /// </summary>
        private WaveOutEvent? _output;
        private MixingSampleProvider? _mixer;
        /// <summary>
        /// Length of the longest available track, whether it is switched on or not. It scales the
        /// cursors and the total time shown; zero means no cursor moves.
        /// </summary>
        private TimeSpan _duration = TimeSpan.Zero;
        /// <summary>
        /// True while BuildPlayback runs. RebuildAtCurrentPosition drops requests made during that
        /// time.
        /// </summary>
        private bool _isRebuilding;
        /// <summary>
        /// Set once in Window_Closing. After that, positions come only from _lastKnownPosition and
        /// no playback is built.
        /// </summary>
        private bool _isClosing;
        /// <summary>
        /// Cached shared position. CurrentPosition refreshes it from the live readers, and
        /// UpdateCursor reads it directly.
        /// </summary>
        private TimeSpan _lastKnownPosition = TimeSpan.Zero;

        /// <summary>
        /// Values from the JSON file replace the parameters whenever the file parses. A key missing
        /// from the file counts as false, not as the parameter default: passing
        /// includeBackingVocals true with a file lacking that key hides backing vocals.
        /// </summary>
        public StreamPlayerWindow(string stemDirectory, bool includeBackingVocals = true, bool includeCrowdVocals = false)
        {
            InitializeComponent();
            _stemDirectory = stemDirectory;
            var streamOptions = TryReadStreamOptions(stemDirectory);
            _includeBackingVocals = streamOptions?.IncludeBackingVocals ?? includeBackingVocals;
            _includeCrowdVocals = streamOptions?.IncludeCrowdVocals ?? includeCrowdVocals;
            FolderText.Text = stemDirectory;

            // The tick only polls positions. Audio timing is driven by the output device, not by
            // this timer.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
            _timer.Tick += (_, _) => UpdateTimeAndCursors();

            // LoadTracks must run first, because BuildPlayback reads _tracks, their files and
            // their durations.
            LoadTracks();
            BuildPlaybackFromStart();
        }

        /// <summary>
        /// Returns null when the file is missing or on any error, such as invalid JSON, a read
        /// failure or a property that is not true or false. GetBoolean throws on such a property,
        /// so the whole result becomes null rather than just that field.
        /// </summary>
        private static StreamOptions? TryReadStreamOptions(string stemDirectory)
        {
            try
            {
                var path = System.IO.Path.Combine(stemDirectory, "stream-options.json");
                if (!File.Exists(path)) return null;
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                var root = doc.RootElement;
                return new StreamOptions
                {
                    IncludeBackingVocals = root.TryGetProperty("includeBackingVocals", out var b) && b.GetBoolean(),
                    IncludeCrowdVocals = root.TryGetProperty("includeCrowdVocals", out var c) && c.GetBoolean()
                };
            }
            catch
            {
                return null;
            }
        }

        // ---------------- UI ----------------

        private static readonly Brush[] TrackBrushes = new Brush[]
        {
            BrushFrom("#22D3EE"), BrushFrom("#A78BFA"), BrushFrom("#F472B6"), BrushFrom("#FB7185"),
            BrushFrom("#FBBF24"), BrushFrom("#34D399"), BrushFrom("#60A5FA"), BrushFrom("#C084FC"),
            BrushFrom("#F97316"), BrushFrom("#2DD4BF"), BrushFrom("#E879F9"), BrushFrom("#84CC16")
        };

        /// <summary>
        /// Clears both the row list and the model list, then creates a row for every visible name.
        /// A missing file still gets a row, but its controls are disabled.
        /// </summary>
        private void LoadTracks()
        {
            StreamItems.Items.Clear();
            _tracks.Clear();

            // Both vocal streams are dropped here when their flags are off, so their rows and
            // colours never exist.
            var visibleStreamNames = TargetStreamNames
                .Where(name => name != "backing_vocals" || _includeBackingVocals)
                .Where(name => name != "crowd_vocals" || _includeCrowdVocals)
                .ToArray();

            for (int i = 0; i < visibleStreamNames.Length; i++)
            {
                var streamName = visibleStreamNames[i];
                var filePath = System.IO.Path.Combine(_stemDirectory, streamName + ".wav");
                // The brush is picked by position in the visible list and wraps with the modulo.
                // With all twelve names visible, each row gets its own brush.
                var brush = TrackBrushes[i % TrackBrushes.Length];
                var track = new StreamTrack(streamName, filePath, brush);
                track.Row = CreateTrackRow(track);
                _tracks.Add(track);
                StreamItems.Items.Add(track.Row);
            }
            // DefaultIfEmpty gives zero when no file exists, which keeps Max from throwing on an
            // empty sequence.
            _duration = _tracks.Where(t => t.IsAvailable).Select(t => t.Duration).DefaultIfEmpty(TimeSpan.Zero).Max();
            UpdateTimeAndCursors();
        }

        /// <summary>
        /// Builds a Border holding a three-column Grid: 210 px of labels, the waveform filling the
        /// middle, and 230 px of controls. The on/off box must stay the first CheckBox and solo the
        /// second. SetActiveVisual and SetSoloVisual find them by that order in the visual tree.
        /// </summary>
        private FrameworkElement CreateTrackRow(StreamTrack track)
        {
            var border = new Border
            {
                CornerRadius = new CornerRadius(14),
                Background = new SolidColorBrush(Color.FromArgb(185, 17, 24, 39)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(45, 59, 89)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10),
                Margin = new Thickness(0, 0, 0, 10)
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });

            var labels = new StackPanel { Orientation = Orientation.Vertical, VerticalAlignment = VerticalAlignment.Center };
            labels.Children.Add(new TextBlock { Text = track.Name, Foreground = track.Color, FontSize = 15, FontWeight = FontWeights.SemiBold });
            // Shows "duration · file name", or the "FEHLT" marker before the file name when the
            // file is missing.
            labels.Children.Add(new TextBlock { Text = track.IsAvailable ? $"{track.Duration:mm\\:ss\\.fff} · {System.IO.Path.GetFileName(track.FilePath)}" : "FEHLT · " + System.IO.Path.GetFileName(track.FilePath), Foreground = new SolidColorBrush(Color.FromRgb(174, 188, 215)), FontSize = 12, Margin = new Thickness(0, 4, 0, 0) });
            grid.Children.Add(labels);

            var waveformHost = new Grid { Height = 76, ClipToBounds = true, Background = new SolidColorBrush(Color.FromRgb(6, 11, 22)) };
            // The waveform is drawn only on SizeChanged. The first drawing waits until layout
            // gives the host a size, and each resize redraws to match the new pixel width.
            waveformHost.SizeChanged += (_, _) => RedrawWaveform(track, waveformHost);
            Grid.SetColumn(waveformHost, 1);
            grid.Children.Add(waveformHost);
            // Kept so UpdateCursor can scale the cursor to this host's width.
            track.WaveformHost = waveformHost;

            var controls = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            var activeCheck = new System.Windows.Controls.CheckBox { Content = track.IsAvailable ? "An" : "fehlt", IsChecked = track.IsAvailable, IsEnabled = track.IsAvailable, Margin = new Thickness(0, 0, 12, 0) };
            // Each toggle rebuilds the playback graph at the current position and keeps the play
            // or pause state.
            activeCheck.Checked += (_, _) => { if (track.IsAvailable) { track.IsActive = true; RebuildAtCurrentPosition(); } };
            activeCheck.Unchecked += (_, _) => { track.IsActive = false; RebuildAtCurrentPosition(); };
            controls.Children.Add(activeCheck);

            // Any soloed track overrides every on/off box (see GetAudibleTracks).
            var soloCheck = new System.Windows.Controls.CheckBox { Content = "Solo", IsChecked = false, IsEnabled = track.IsAvailable, Margin = new Thickness(0, 0, 12, 0) };
            soloCheck.Checked += (_, _) => { if (track.IsAvailable) { track.IsSolo = true; RebuildAtCurrentPosition(); } };
            soloCheck.Unchecked += (_, _) => { track.IsSolo = false; RebuildAtCurrentPosition(); };
            controls.Children.Add(soloCheck);

            var onlyButton = new System.Windows.Controls.Button { Content = "Nur dieser", Width = 92, Height = 34, IsEnabled = track.IsAvailable, Margin = new Thickness(0, 0, 10, 0) };
            onlyButton.Click += (_, _) => PlayOnly(track);
            controls.Children.Add(onlyButton);

            var volume = new Slider { Width = 78, Minimum = 0, Maximum = 1, Value = 1, IsEnabled = track.IsAvailable, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            // Applies the value live through the track's VolumeSampleProvider when the track is in
            // the mix. It also stores it in track.Volume, so the next rebuild keeps it.
            volume.ValueChanged += (_, e) => { track.Volume = (float)e.NewValue; if (track.VolumeProvider != null) track.VolumeProvider.Volume = track.Volume; };
            controls.Children.Add(volume);

            Grid.SetColumn(controls, 2);
            grid.Children.Add(controls);
            border.Child = grid;
            return border;
        }

        /// <summary>
        /// Clears the host and redraws a midline, then one of three things: a notice for a missing
        /// file, a filled envelope plus one vertical line per pixel, or a silence notice. The
        /// cursor rectangle goes in last so it sits on top. The minimum size of 20 by 30 keeps the
        /// drawing valid before layout. amp is half the height minus 5, at least 6; a 76 px host
        /// gives center 38 and amp 33.
        /// </summary>
        private void RedrawWaveform(StreamTrack track, Grid host)
        {
            host.Children.Clear();
            double w = Math.Max(20, host.ActualWidth);
            double h = Math.Max(30, host.ActualHeight);
            double center = h / 2.0;
            double amp = Math.Max(6, center - 5);

            host.Children.Add(new Line { X1 = 0, Y1 = center, X2 = w, Y2 = center, Stroke = new SolidColorBrush(Color.FromRgb(30, 41, 64)), StrokeThickness = 1 });

            if (!track.IsAvailable)
            {
                host.Children.Add(new TextBlock { Text = "Vocal-Stream noch nicht erzeugt", Foreground = track.Color, FontSize = 13, FontWeight = FontWeights.SemiBold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center });
                // A missing track still gets a faint cursor so UpdateCursor has something to move.
                track.Cursor = new Rectangle { Width = 2, Fill = System.Windows.Media.Brushes.White, Opacity = 0.25, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
                host.Children.Add(track.Cursor);
                return;
            }

            var data = track.Waveform;
            // Needs at least two buckets and some peak above 0.0001. BuildWaveform returns an
            // empty array on error, so an unreadable file ends up with the silence notice.
            if (data.Length > 1 && data.Any(v => v > 0.0001f))
            {
                // FL-Studio-ähnlicher Look: mittige Wellenform/Peak-Envelope.
                // Die Pixelwerte werden in der aktuellen Fensterbreite gezogen.
                var envelope = new StreamGeometry();
                using (var ctx = envelope.Open())
                {
                    // The top edge runs left to right and the bottom edge right to left, and
                    // closing the figure joins them into a shape that mirrors around the center
                    // line.
                    ctx.BeginFigure(new System.Windows.Point(0, center), isFilled: true, isClosed: true);

                    for (int x = 0; x < (int)w; x++)
                    {
                        // Maps pixel x to a bucket as x / w times the bucket count. With w 800 and
                        // 2400 buckets, x 100 gives index 300. Min keeps rounding at the right
                        // edge inside the array.
                        int index = Math.Min(data.Length - 1, (int)((x / w) * data.Length));
                        float v = data[index];
                        ctx.LineTo(new System.Windows.Point(x, center - (v * amp)), isStroked: true, isSmoothJoin: false);
                    }

                    for (int x = (int)w - 1; x >= 0; x--)
                    {
                        int index = Math.Min(data.Length - 1, (int)((x / w) * data.Length));
                        float v = data[index];
                        ctx.LineTo(new System.Windows.Point(x, center + (v * amp)), isStroked: true, isSmoothJoin: false);
                    }
                }
                // Freezing makes the finished geometry read-only.
                envelope.Freeze();
                host.Children.Add(new System.Windows.Shapes.Path
                {
                    Data = envelope,
                    Fill = track.Color,
                    Opacity = 0.22
                });

                // Zusätzlich eine dünne Peak/Valley-Linie für das Detail-Feeling, als eine einzige Geometry.
                var ripple = new StreamGeometry();
                // One open figure per pixel column, each a vertical line from -v to +v. The 0.012
                // floor keeps a tick even where a bucket is silent; with amp 33 that is about 0.4
                // px on each side.
                using (var ctx = ripple.Open())
                {
                    for (int x = 0; x < (int)w; x++)
                    {
                        int index = Math.Min(data.Length - 1, (int)((x / w) * data.Length));
                        float v = Math.Max(0.012f, data[index]);
                        ctx.BeginFigure(new System.Windows.Point(x, center - v * amp), isFilled: false, isClosed: false);
                        ctx.LineTo(new System.Windows.Point(x, center + v * amp), isStroked: true, isSmoothJoin: false);
                    }
                }
                ripple.Freeze();
                host.Children.Add(new System.Windows.Shapes.Path { Data = ripple, Stroke = track.Color, StrokeThickness = 1.15, Opacity = 0.98 });
            }
            else
            {
                host.Children.Add(new TextBlock { Text = "keine Waveform / Stille", Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)), FontSize = 12, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center });
            }
            // Full-opacity cursor, placed right away at the cached position by UpdateCursor.
            track.Cursor = new Rectangle { Width = 2, Fill = System.Windows.Media.Brushes.White, Opacity = 0.85, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            host.Children.Add(track.Cursor);
            UpdateCursor(track);
        }

        /// <summary>
        /// Parses a colour string and freezes the brush, so the shared static brushes can be used
        /// read-only by every row.
        /// </summary>
        private static SolidColorBrush BrushFrom(string hex)
        {
            var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
            brush.Freeze();
            return brush;
        }

        // ---------------- Playback ----------------

        private void BuildPlaybackFromStart() => BuildPlayback(TimeSpan.Zero, autoPlay: false);

        /// <summary>
        /// Reads the position and the play state before BuildPlayback disposes the readers and the
        /// output, then rebuilds with the same state. Nothing happens during a rebuild or after
        /// closing has begun.
        /// </summary>
        private void RebuildAtCurrentPosition()
        {
            if (_isRebuilding || _isClosing) return;
            var pos = CurrentPosition;
            bool playing = _output?.PlaybackState == PlaybackState.Playing;
            BuildPlayback(pos, playing);
        }

        /// <summary>
        /// Stops the timer, then disposes the output (after unsubscribing, so its stop does not
        /// queue a refresh) and every reader. It then opens readers for the audible tracks at the
        /// start position, adapts each to the mixer's format, wraps it in a volume stage and starts
        /// a new WaveOutEvent. With no audible track, _output stays null. The try/finally resets
        /// _isRebuilding even if opening a file throws, and the exception still leaves the method.
        /// </summary>
        private void BuildPlayback(TimeSpan startPosition, bool autoPlay)
        {
            if (_isClosing) return;

            _isRebuilding = true;
            try
            {
                // Set first, so CurrentPosition returns this value while no reader exists, and the
                // refresh in finally shows it.
                _lastKnownPosition = startPosition;
                _timer.Stop();
                if (_output != null)
                {
                    _output.PlaybackStopped -= Output_PlaybackStopped;
                    _output.Stop();
                    _output.Dispose();
                    _output = null;
                }
                _mixer = null;
                foreach (var track in _tracks)
                {
                    track.Reader?.Dispose();
                    track.Reader = null;
                    track.VolumeProvider = null;
                }

                var audible = GetAudibleTracks().ToList();
                // The return still runs the finally block.
                if (audible.Count == 0) { UpdateTimeAndCursors(); return; }

                // The first audible track fixes the mixer's sample rate and channel count.
                // MixingSampleProvider needs every input in that same float format, so the tracks
                // below are resampled, widened or narrowed to match it.
                var first = new AudioFileReader(audible[0].FilePath) { CurrentTime = ClampTime(startPosition, audible[0].Duration) };
                audible[0].Reader = first;
                int sampleRate = first.WaveFormat.SampleRate;
                int channels = first.WaveFormat.Channels;
                // ReadFully keeps the mixer returning silence after every input has ended, so the
                // output never stops by itself. The end of the song is detected in
                // UpdateTimeAndCursors by comparing the position with the longest audible track.
                _mixer = new MixingSampleProvider(WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels)) { ReadFully = true };

                foreach (var track in audible)
                {
                    // The reader opened for the first track is reused. Others open here, each
                    // clamped to its own length: starting at 3:00 puts a 2:10 track at 2:10, so it
                    // adds only silence.
                    var reader = track == audible[0] ? first : new AudioFileReader(track.FilePath) { CurrentTime = ClampTime(startPosition, track.Duration) };
                    if (track != audible[0]) track.Reader = reader;

                    ISampleProvider provider = reader;
                    // Resampling runs before the channel step, so the channel adapters see the
                    // mixer's rate.
                    if (reader.WaveFormat.SampleRate != sampleRate) provider = new WdlResamplingSampleProvider(provider, sampleRate);
                    // Mono is widened to stereo and stereo narrowed to mono; any other channel
                    // mismatch is mapped channel by channel onto the mixer's channel count.
                    if (provider.WaveFormat.Channels != channels)
                    {
                        provider = provider.WaveFormat.Channels == 1 && channels == 2
                            ? new MonoToStereoSampleProvider(provider)
                            : provider.WaveFormat.Channels == 2 && channels == 1
                                ? new StereoToMonoSampleProvider(provider)
                                : new MultiplexingSampleProvider(new[] { provider }, channels);
                    }
                    // track.Volume carries the slider value across rebuilds, because every rebuild
                    // creates a new VolumeSampleProvider.
                    var volume = new VolumeSampleProvider(provider) { Volume = track.Volume };
                    track.VolumeProvider = volume;
                    _mixer.AddMixerInput(volume);
                }

                // The master volume is taken from the slider at build time. Later slider changes
                // are applied by MasterVolumeSlider_ValueChanged.
                _output = new WaveOutEvent { DesiredLatency = 120, Volume = (float)MasterVolumeSlider.Value };
                _output.Init(_mixer);
                _output.PlaybackStopped += Output_PlaybackStopped;
                if (autoPlay)
                {
                    _output.Play();
                    _timer.Start();
                }
            }
            finally
            {
                _isRebuilding = false;
                // This refresh can detect the end of the song. So a playing build whose position
                // already stands at the end of every audible track is rebuilt at once, stopped at
                // zero.
                if (!_isClosing) UpdateTimeAndCursors();
            }
        }

        /// <summary>
        /// Posts the refresh to the dispatcher so it runs on the UI thread. Errors from posting are
        /// ignored, and the queued action checks _isClosing again.
        /// </summary>
        private void Output_PlaybackStopped(object? sender, StoppedEventArgs e)
        {
            if (_isClosing) return;
            try { Dispatcher.BeginInvoke(new Action(() => { if (!_isClosing) UpdateTimeAndCursors(); })); }
            catch { }
        }

        /// <summary>
        /// Missing files are never audible. If one or more available tracks are soloed, exactly
        /// those play, whatever their on/off state; otherwise all available tracks that are on
        /// play. With kick and snare on and bass soloed, only bass plays.
        /// </summary>
        private IEnumerable<StreamTrack> GetAudibleTracks()
        {
            var available = _tracks.Where(t => t.IsAvailable).ToList();
            var soloTracks = available.Where(t => t.IsSolo).ToList();
            if (soloTracks.Count > 0) return soloTracks;
            return available.Where(t => t.IsActive);
        }

        /// <summary>
        /// The getter also updates _lastKnownPosition whenever a live reader exists.
        /// </summary>
        private TimeSpan CurrentPosition
        {
            get
            {
                // After closing, the readers are disposed, so only the cached value is used.
                if (_isClosing) return _lastKnownPosition;

                // A short track stays at its own end, so the furthest live reader stands for the
                // shared position. A reader disposed during a rebuild is skipped; with no live
                // reader the last known position is used.
                TimeSpan? furthest = null;
                foreach (var track in _tracks)
                {
                    var reader = track.Reader;
                    if (reader != null)
                    {
                        try
                        {
                            var position = reader.CurrentTime;
                            if (furthest == null || position > furthest) furthest = position;
                        }
                        catch (ObjectDisposedException) { }
                        catch (NullReferenceException) { }
                    }
                }
                if (furthest != null) _lastKnownPosition = furthest.Value;
                return _lastKnownPosition;
            }
        }

        /// <summary>
        /// Clamps the value into the range from zero to max.
        /// </summary>
        private static TimeSpan ClampTime(TimeSpan value, TimeSpan max)
        {
            if (value < TimeSpan.Zero) return TimeSpan.Zero;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Builds a new graph when none exists or the output has stopped. The rebuild keeps it
        /// paused, and the Play call below starts it. When nothing is audible, _output stays null
        /// and nothing plays.
        /// </summary>
        private void Play_Click(object sender, RoutedEventArgs e)
        {
            if (_output == null || _output.PlaybackState == PlaybackState.Stopped) RebuildAtCurrentPosition();
            _output?.Play();
            _timer.Start();
        }

        /// <summary>
        /// Pausing keeps the readers where they are, so the next Play resumes from the same
        /// position.
        /// </summary>
        private void Pause_Click(object sender, RoutedEventArgs e) { _output?.Pause(); _timer.Stop(); UpdateTimeAndCursors(); }
        /// <summary>
        /// Stop is a stopped rebuild at zero rather than a call to Stop on the output, so every
        /// reader is reopened at the start.
        /// </summary>
        private void Stop_Click(object sender, RoutedEventArgs e) => BuildPlayback(TimeSpan.Zero, false);
        /// <summary>
        /// Setting IsChecked raises the boxes' handlers, which also rebuild when a value changes.
        /// The final call rebuilds once more so the mix matches even when no box changed.
        /// </summary>
        private void AllOn_Click(object sender, RoutedEventArgs e) { foreach (var t in _tracks) t.SetActiveVisual(t.IsAvailable); RebuildAtCurrentPosition(); }
        private void AllOff_Click(object sender, RoutedEventArgs e) { foreach (var t in _tracks) t.SetActiveVisual(false); RebuildAtCurrentPosition(); }
        /// <summary>
        /// Solos only this track and clears solo on every other track through their boxes. It then
        /// rebuilds at the current position and starts playback, whatever the previous play state
        /// was.
        /// </summary>
        private void PlayOnly(StreamTrack track)
        {
            if (!track.IsAvailable) return;
            foreach (var t in _tracks)
            {
                t.IsSolo = t.IsAvailable && t == track;
                t.SetSoloVisual(t.IsSolo);
            }
            BuildPlayback(CurrentPosition, true);
        }
        /// <summary>
        /// Applies the value live to the current output. A later build reads the slider again.
        /// </summary>
        private void MasterVolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) { if (_output != null) _output.Volume = (float)e.NewValue; }

        /// <summary>
        /// Called by the timer, after each build, on pause and after the output reports a stop. It
        /// refreshes the time text and every cursor, or rewinds when the song has ended.
        /// </summary>
        private void UpdateTimeAndCursors()
        {
            if (_isClosing) return;
            var pos = CurrentPosition;
            _lastKnownPosition = pos;

            // Because the mixer never ends on its own, reaching the end of the longest audible
            // track while playing rebuilds the playback, stopped, at zero. The rebuild shows time
            // and cursors at zero itself, so the old position is not written over them.
            var audibleEnd = _tracks.Where(t => t.Reader != null).Select(t => t.Duration).DefaultIfEmpty(TimeSpan.Zero).Max();
            if (_duration > TimeSpan.Zero && pos >= audibleEnd && _output?.PlaybackState == PlaybackState.Playing)
            {
                BuildPlayback(TimeSpan.Zero, false);
                return;
            }

            // The mm format shows the minutes part of the TimeSpan only, without hours.
            TimeText.Text = $"{pos:mm\\:ss\\.fff} / {_duration:mm\\:ss\\.fff}";
            foreach (var track in _tracks) UpdateCursor(track);
        }

        /// <summary>
        /// The ratio of position to _duration is clamped to 0..1 and scaled by the host width minus
        /// the 2 px cursor. For 60 s of 240 s in an 802 px host, x is 0.25 times 800, which is 200.
        /// </summary>
        private void UpdateCursor(StreamTrack track)
        {
            if (track.Cursor == null || track.WaveformHost == null || _duration.TotalSeconds <= 0) return;
            double ratio = Math.Clamp(_lastKnownPosition.TotalSeconds / _duration.TotalSeconds, 0, 1);
            double x = ratio * Math.Max(0, track.WaveformHost.ActualWidth - 2);
            track.Cursor.Margin = new Thickness(x, 0, 0, 0);
        }

        /// <summary>
        /// Takes the position while the readers are still live, then sets _isClosing so the timer,
        /// the stop callback and rebuild requests do nothing. It then disposes the output and the
        /// readers, ignoring errors from Stop and from reader disposal. A second call returns at
        /// once.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_isClosing) return;
            _lastKnownPosition = CurrentPosition;
            _isClosing = true;
            _timer.Stop();

            if (_output != null)
            {
                _output.PlaybackStopped -= Output_PlaybackStopped;
                try { _output.Stop(); } catch { }
                _output.Dispose();
                _output = null;
            }
            _mixer = null;

            foreach (var track in _tracks)
            {
                try { track.Reader?.Dispose(); } catch { }
                track.Reader = null;
                track.VolumeProvider = null;
            }
        }

        /// <summary>
        /// State of one stream. Existence, duration and waveform are read once in the constructor;
        /// the mix state and references to its row controls change later. The file is opened twice,
        /// once for the duration and once inside BuildWaveform. An exception from the first open is
        /// not caught here and leaves the constructor.
        /// </summary>
        private sealed class StreamTrack
        {
            public StreamTrack(string streamName, string filePath, Brush color)
            {
                FilePath = filePath;
                Color = color;
                // Underscores become spaces for display: "lead_vocals" becomes "lead vocals".
                Name = streamName.Replace('_', ' ');
                IsAvailable = File.Exists(filePath);
                IsActive = IsAvailable;   // Default: alle verfügbaren Spuren aktiv, fehlende aus.
                if (IsAvailable)
                {
                    using var reader = new AudioFileReader(filePath);
                    Duration = reader.TotalTime;
                    Waveform = BuildWaveform(filePath);
                }
                else
                {
                    Duration = TimeSpan.Zero;
                    Waveform = Array.Empty<float>();
                }
            }
            public string FilePath { get; }
            public string Name { get; }
            public Brush Color { get; }
            public bool IsAvailable { get; }
            public TimeSpan Duration { get; }
            public float[] Waveform { get; }
            public bool IsActive { get; set; }
            public bool IsSolo { get; set; }
            /// <summary>
            /// Starts at full volume, matching the slider's initial value of 1.
            /// </summary>
            public float Volume { get; set; } = 1f;
            /// <summary>
            /// Set only while the track is part of the current mix. BuildPlayback and
            /// Window_Closing dispose it and reset it to null.
            /// </summary>
            public AudioFileReader? Reader { get; set; }
            public VolumeSampleProvider? VolumeProvider { get; set; }
            public FrameworkElement? Row { get; set; }
            public Grid? WaveformHost { get; set; }
            public Rectangle? Cursor { get; set; }

            /// <summary>
            /// A missing track is always forced off. The model is updated first, then the first
            /// CheckBox found in the row's grid, which is the on/off box.
            /// </summary>
            public void SetActiveVisual(bool active)
            {
                active = active && IsAvailable;
                IsActive = active;
                if (Row is Border border && border.Child is Grid grid)
                {
                    var checks = FindVisualChildren<System.Windows.Controls.CheckBox>(grid).ToList();
                    if (checks.Count > 0) checks[0].IsChecked = active;
                }
            }

            /// <summary>
            /// Same as SetActiveVisual, but for the second CheckBox in the row, the solo box.
            /// </summary>
            public void SetSoloVisual(bool solo)
            {
                solo = solo && IsAvailable;
                IsSolo = solo;
                if (Row is Border border && border.Child is Grid grid)
                {
                    var checks = FindVisualChildren<System.Windows.Controls.CheckBox>(grid).ToList();
                    if (checks.Count > 1) checks[1].IsChecked = solo;
                }
            }

            /// <summary>
            /// Depth-first walk that yields each match before its descendants, in child order. That
            /// keeps the row's on/off box ahead of its solo box.
            /// </summary>
            private static IEnumerable<T> FindVisualChildren<T>(System.Windows.DependencyObject depObj) where T : System.Windows.DependencyObject
            {
                int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(depObj);
                for (int i = 0; i < count; i++)
                {
                    var child = System.Windows.Media.VisualTreeHelper.GetChild(depObj, i);
                    if (child is T t) yield return t;
                    foreach (var nested in FindVisualChildren<T>(child)) yield return nested;
                }
            }
        }

        /// <summary>
        /// Reduces a file to at most 2400 peak values scaled to 0..1. Each frame's largest absolute
        /// sample over all channels is kept as the maximum of the bucket that frame falls in, and
        /// then every bucket is divided by the overall peak. Any exception yields an empty array,
        /// which RedrawWaveform shows as silence.
        /// </summary>
        private static float[] BuildWaveform(string path, int buckets = 2400)
        {
            try
            {
                using var reader = new AudioFileReader(path);
                int channels = Math.Max(1, reader.WaveFormat.Channels);
                // Counts frames, not single samples: 3 minutes at 44100 Hz gives 7,938,000, so
                // 2400 buckets of 3307.5 frames each.
                long totalSamples = Math.Max(1L, (long)(reader.TotalTime.TotalSeconds * reader.WaveFormat.SampleRate));
                // At least 32 buckets. A 10-frame file gets 32 buckets of one frame each, so only
                // the first 10 receive data.
                int bucketCount = Math.Max(32, Math.Min(buckets, (int)Math.Min(int.MaxValue, totalSamples)));
                double samplesPerBucket = Math.Max(1.0, totalSamples / (double)bucketCount);
                var values = new float[bucketCount];
                // About a quarter second of whole frames per read. At 44100 Hz stereo that is 22050
                // floats, with at least 1024 frames.
                var buffer = new float[Math.Max(reader.WaveFormat.SampleRate / 4 * channels, channels * 1024)];
                long sampleIndex = 0;
                int read;
                while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (int i = 0; i < read; i += channels)
                    {
                        float max = 0;
                        for (int c = 0; c < channels && i + c < read; c++) max = Math.Max(max, Math.Abs(buffer[i + c]));
                        // Min keeps frames past the TotalTime estimate inside the last bucket.
                        int bucket = (int)Math.Min(bucketCount - 1, sampleIndex / samplesPerBucket);
                        // Clamp stops float samples above 1 from exceeding 1.
                        if (max > values[bucket]) values[bucket] = Math.Clamp(max, 0, 1);
                        sampleIndex++;
                    }
                }
                float maxValue = values.Length == 0 ? 0 : values.Max();
                // A silent file is returned unscaled, which avoids dividing by a near-zero peak.
                if (maxValue <= 0.0001f) return values;
                float scale = 1f / maxValue;
                // With a peak of 0.5 the scale is 2, so a bucket of 0.25 becomes 0.5 and the
                // loudest bucket becomes 1.
                for (int i = 0; i < values.Length; i++) values[i] = Math.Clamp(values[i] * scale, 0, 1);
                return values;
            }
            catch { return Array.Empty<float>(); }
        }
    }
}
