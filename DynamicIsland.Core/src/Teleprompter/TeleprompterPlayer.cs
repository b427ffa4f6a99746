namespace DynamicIsland.Core.Teleprompter;

/// <summary>
/// The teleprompter's transport and scroll position without any UI: the host ticks it and the
/// reader window only draws <see cref="ScrollOffset"/>. Start goes through CountingDown (when a
/// countdown is set) to Running, Pause and Resume toggle Paused, and reaching the end stops it in
/// Idle with <see cref="IsFinished"/> set.
/// </summary>
public sealed class TeleprompterPlayer(TeleprompterSettings settings)
{
    private int _wordCount;
    private double _countdownLeft;
    private TeleprompterState _resumeTo = TeleprompterState.Running;

    public TeleprompterSettings Settings { get; private set; } = settings.Normalized();

    public TeleprompterState State { get; private set; }

    public bool IsFinished { get; private set; }

    public double ScrollOffset { get; private set; }

    public double ContentHeight { get; private set; }

    public double ViewportHeight { get; private set; }

    public double MaxScroll => Math.Max(0, ContentHeight - ViewportHeight);

    /// <summary>0..1 of the scroll range.</summary>
    public double Progress => MaxScroll > 0 ? ScrollOffset / MaxScroll : IsFinished ? 1 : 0;

    /// <summary>
    /// The whole content passes in the script's reading time at the set words per minute; zero
    /// until there are words and a layout.
    /// </summary>
    public double ScrollSpeedDipPerSecond
    {
        get
        {
            var seconds = _wordCount * 60.0 / Settings.WordsPerMinute;
            return seconds > 0 ? ContentHeight / seconds : 0;
        }
    }

    /// <summary>The whole seconds left in the countdown, e.g. "3"; empty outside it.</summary>
    public string CountdownLabel => State == TeleprompterState.CountingDown
        ? Math.Max(1, (int)Math.Ceiling(_countdownLeft)).ToString(System.Globalization.CultureInfo.InvariantCulture)
        : "";

    public void SetWordCount(int words) => _wordCount = Math.Max(0, words);

    public void ApplySettings(TeleprompterSettings settings) => Settings = settings.Normalized();

    public void SetLayout(double contentHeight, double viewportHeight)
    {
        ContentHeight = double.IsFinite(contentHeight) ? Math.Max(0, contentHeight) : 0;
        ViewportHeight = double.IsFinite(viewportHeight) ? Math.Max(0, viewportHeight) : 0;
        ScrollOffset = Math.Min(ScrollOffset, MaxScroll);
    }

    /// <summary>Starts over from the top.</summary>
    public void Start()
    {
        ScrollOffset = 0;
        IsFinished = false;
        _countdownLeft = Settings.CountdownSeconds;
        State = _countdownLeft > 0 ? TeleprompterState.CountingDown : TeleprompterState.Running;
    }

    public void Pause()
    {
        if (State is TeleprompterState.Running or TeleprompterState.CountingDown)
        {
            _resumeTo = State;
            State = TeleprompterState.Paused;
        }
    }

    public void Resume()
    {
        if (State == TeleprompterState.Paused)
        {
            State = _resumeTo;
        }
    }

    public void Reset()
    {
        State = TeleprompterState.Idle;
        IsFinished = false;
        ScrollOffset = 0;
        _countdownLeft = 0;
    }

    /// <summary>Manual scroll, kept inside the range; true if the position moved.</summary>
    public bool ScrollBy(double deltaDip)
    {
        if (!double.IsFinite(deltaDip))
        {
            return false;
        }

        var next = Math.Clamp(ScrollOffset + deltaDip, 0, MaxScroll);
        if (next == ScrollOffset)
        {
            return false;
        }

        ScrollOffset = next;
        return true;
    }

    /// <summary>
    /// Advances the countdown or the scroll by <paramref name="deltaSeconds"/>. True when something
    /// shown changed: the position, the countdown second, or the end of the countdown.
    /// </summary>
    public bool Tick(double deltaSeconds)
    {
        if (!(deltaSeconds > 0))
        {
            return false;
        }

        if (State == TeleprompterState.CountingDown)
        {
            var label = CountdownLabel;
            _countdownLeft -= deltaSeconds;
            if (_countdownLeft <= 0)
            {
                State = TeleprompterState.Running;
                return true;
            }

            return label != CountdownLabel;
        }

        if (State != TeleprompterState.Running || ContentHeight <= 0)
        {
            return false;
        }

        var moved = ScrollBy(ScrollSpeedDipPerSecond * deltaSeconds);
        if (ScrollOffset >= MaxScroll)
        {
            State = TeleprompterState.Idle;
            IsFinished = true;
        }

        return moved;
    }
}
