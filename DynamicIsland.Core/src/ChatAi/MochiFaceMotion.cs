/*
 * Drives a face's idle motion from per-frame Step calls. Each Step advances a clock and springs
 * the gaze toward a target. The target is the supplied pointer look, or else a random glance or a
 * time-based pattern, plus small random jitter. Step then updates blink, gesture and speaking
 * values that callers read as properties. PlayGesture and BlinkNow only stamp start times, and the
 * next Step turns those into output. Restart puts every field back to its initial value except
 * Pattern and Drowsy.
 */
namespace DynamicIsland.Core.ChatAi;

public sealed class MochiFaceMotion
{
    // Gaze easing — underdamped so the eyes overshoot and settle.
    private const double SaccadeStiffness = 420.0;
    /// <summary>
    /// Critical damping would be 2·√420 ≈ 41, so 25 leaves the spring underdamped.
    /// </summary>
    private const double SaccadeDamping = 25.0;
    private const double BlinkSeconds = 0.18;
    /// <summary>
    /// With 0.18 s per blink, the lid closes over the first 0.081 s and opens over the remaining
    /// 0.099 s.
    /// </summary>
    private const double BlinkClosingShare = 0.45;
    private const double MorphRate = 10.0;
    private const double PointerRestSeconds = 2.5;

    private readonly Random _random;
    private double _time;
    private double _lastStepAt;
    private double _gazeX, _gazeY, _gazeVx, _gazeVy;
    private double _jitterX, _jitterY, _nextJitterAt;
    private double _nextGlanceAt;
    private double _glanceX, _glanceY;
    private MochiGesture _gesture;
    private double _speaking;
    private double _voiceAt;
    private double _nextBlinkAt = 1.2;
    /// <summary>
    /// Negative start times make the blink, gesture and look read as long finished when the clock
    /// starts at zero.
    /// </summary>
    private double _blinkAt = -1.0;
    private double _gestureAt = -10.0;
    private double _lookAt = -10.0;

    public MochiFaceMotion(int? seed = null) { _random = seed is { } value ? new Random(value) : new Random(); }

    public double Time => _time;
    public double GazeX => _gazeX;
    public double GazeY => _gazeY;
    public double Blink { get; private set; }
    public double Lift { get; private set; }
    public double Squash { get; private set; }
    public double GesturePitch { get; private set; }
    public double GestureYaw { get; private set; }
    public MochiGesture Gesture => _gesture;
    public double Speaking => _speaking;
    /// <summary>
    /// Goes true 2.5 s after the last Step that was given a look.
    /// </summary>
    public bool PointerRested => (_time - _lookAt) > PointerRestSeconds;
    public MochiGazePattern Pattern { get; set; } = MochiGazePattern.Free;
    public bool Drowsy { get; set; }
    public void Restart()
    {
        _time = 0.0; _lastStepAt = 0.0;
        _gazeX = _gazeY = _gazeVx = _gazeVy = 0.0;
        _jitterX = _jitterY = 0.0; _nextJitterAt = 0.0; _nextBlinkAt = 1.2;
        _blinkAt = -1.0; _nextGlanceAt = 0.0; _glanceX = _glanceY = 0.0;
        _gesture = MochiGesture.None; _gestureAt = -10.0; _lookAt = -10.0;
        _speaking = 0.0; _voiceAt = 0.0;
        Blink = 0.0; GesturePitch = GestureYaw = Lift = Squash = 0.0;
    }
    /// <summary>Play a gesture.</summary>
    public void PlayGesture(MochiGesture gesture) { _gesture = gesture; _gestureAt = _time; }
    /// <summary>
    /// Ignored while a blink is still running, so a blink in progress is never restarted.
    /// </summary>
    public void BlinkNow() { if (_time - _blinkAt > BlinkSeconds) _blinkAt = _time; }

    public void Step(double dt, (double X, double Y)? look, double level = 0.0)
    {
        // Caps a single step at 0.1 s so a long frame gap cannot push the gaze spring through one
        // huge update; negative dt becomes zero.
        dt = Math.Clamp(dt, 0.0, 0.1);
        _lastStepAt = _time;
        _time += dt;
        var target = look ?? OwnLook();
        if (look is not null) _lookAt = _time;
        if (_time >= _nextJitterAt)
        {
            _jitterX = (_random.NextDouble() * 2 - 1) * 0.05;
            _jitterY = (_random.NextDouble() * 2 - 1) * 0.04;
            _nextJitterAt = _time + 0.35 + _random.NextDouble() * 0.6;
        }
        var tx = Math.Clamp(target.X + _jitterX, -1, 1);
        var ty = Math.Clamp(target.Y + _jitterY, -1, 1);
        // Velocity is updated first and the new velocity then moves the position, a semi-implicit
        // Euler step.
        _gazeVx += ((tx - _gazeX) * SaccadeStiffness - _gazeVx * SaccadeDamping) * dt;
        _gazeVy += ((ty - _gazeY) * SaccadeStiffness - _gazeVy * SaccadeDamping) * dt;
        _gazeX += _gazeVx * dt;
        _gazeY += _gazeVy * dt;
        _gazeX = Math.Clamp(_gazeX, -1, 1);
        _gazeY = Math.Clamp(_gazeY, -1, 1);
        StepBlink();
        StepGesture();
        StepSpeaking(dt, level);
        // This extra decay runs every step after StepSpeaking, so even sustained voice leaves
        // Speaking settled below 1.
        _speaking += (0.0 - _speaking) * (1.0 - Math.Exp(-dt * 1.5));
    }

    public void Step(double dt) => Step(dt, null, 0.0);

    private void StepBlink()
    {
        if (_time >= _nextBlinkAt)
        {
            _blinkAt = _time;
            // Drowsy faces wait 3.5–6.5 s between blinks; otherwise the wait is 1.9–4.6 s.
            _nextBlinkAt = _time + (Drowsy ? 3.5 + _random.NextDouble() * 3.0 : 1.9 + _random.NextDouble() * 2.7);
            // About 18% of blinks schedule a quick second blink 0.26 s later.
            if (_random.NextDouble() < 0.18) _nextBlinkAt = _time + 0.26;
        }
        var age = _time - _blinkAt;
        if (age < 0 || age >= BlinkSeconds) { Blink = 0.0; return; }
        var phase = age / BlinkSeconds;
        // The value rises linearly to 1 and falls back to 0. For example, age 0.04 s gives phase ≈
        // 0.222 and Blink ≈ 0.49.
        Blink = phase < BlinkClosingShare ? phase / BlinkClosingShare
            : 1.0 - (phase - BlinkClosingShare) / (1 - BlinkClosingShare);
    }

    private void StepGesture()
    {
        // All gesture outputs are zeroed each step, so only the active gesture's channel is
        // non-zero.
        GesturePitch = GestureYaw = Lift = Squash = 0.0;
        if (_gesture == MochiGesture.None) return;
        var age = _time - _gestureAt;
        var length = _gesture switch { MochiGesture.Nod => 0.7, MochiGesture.Shake => 0.62, MochiGesture.Hop => 0.6, _ => 0.0 };
        // Values outside the three listed gestures get zero length and are cleared at once.
        if (length <= 0 || age >= length) { _gesture = MochiGesture.None; return; }
        switch (_gesture)
        {
            case MochiGesture.Nod:
                // A 0.34 s oscillation of up to 11 whose amplitude shrinks linearly to 0 at 0.7 s.
                GesturePitch = -11.0 * Math.Sin(age * 2 * Math.PI / 0.34) * (1 - age / length);
                break;
            case MochiGesture.Shake:
                GestureYaw = 14.0 * Math.Sin(age * 2 * Math.PI / 0.24) * (1 - age / length);
                break;
            case MochiGesture.Hop:
                // Hop lifts on a half sine over 0.36 s with a slight negative squash, then
                // squashes up to 0.09 over 0.24 s, ending at 0.6 s.
                var rise = Math.Max(0.0, Math.Sin(Math.PI * age / 0.36));
                Lift = age < 0.36 ? rise : 0.0;
                Squash = age >= 0.36 ? 0.09 * Math.Sin(Math.PI * (age - 0.36) / 0.24) : -0.05 * rise;
                break;
        }
    }

    private void StepSpeaking(double dt, double level)
    {
        // Any level above 0.12 records the time of the last voice.
        if (level > 0.12) _voiceAt = _time;
        // Above 0.2 the value chases 1 at rate 6; otherwise it decays toward 0 at rate 1.5.
        var voiced = level > 0.2 ? 1.0 : 0.0;
        var rate = level > 0.2 ? 6.0 : 1.5;
        _speaking += (voiced - _speaking) * (1.0 - Math.Exp(-dt * rate));
    }

    private (double X, double Y) OwnLook()
    {
        // Patterns other than Free are pure functions of time. Free picks a random glance that is held
        // for 1–3.2 s.
        if (Pattern != MochiGazePattern.Free) return PatternLook();
        if (_time >= _nextGlanceAt)
        {
            _glanceX = (_random.NextDouble() * 2 - 1) * 0.8;
            _glanceY = (_random.NextDouble() * 2 - 1) * 0.5;
            _nextGlanceAt = _time + 1.0 + _random.NextDouble() * 2.2;
        }
        return (_glanceX, _glanceY);
    }

    private (double X, double Y) PatternLook() => Pattern switch
    {
        MochiGazePattern.Thinking => (0.3 + 0.18 * Math.Sin(_time * 1.3), -0.15 + 0.08 * Math.Cos(_time * 0.9)),
        MochiGazePattern.Working => (0.45 * Math.Sin(_time * 0.8), 0.22 + 0.06 * Math.Sin(_time * 0.5)),
        MochiGazePattern.Reading => (0.6 * Math.Sin(_time * 2.2), 0.1 + 0.05 * Math.Sin(_time * 0.55)),
        MochiGazePattern.Asking => AskingLook(),
        _ => (0.0, 0.0),
    };

    private (double X, double Y) AskingLook()
    {
        // Raised cosine from 0 to 1 with a period of 2π/0.9 ≈ 7 s, so the gaze drifts diagonally
        // and back.
        var phase = 0.5 - 0.5 * Math.Cos(_time * 0.9);
        return (0.5 * phase, 0.5 * phase);
    }

    /// <summary>
    /// Ranges from 1.0 when silent up to 1.28 when Speaking is 1.
    /// </summary>
    public double ListeningBoost => 1.0 + 0.28 * _speaking;
}

public enum MochiGazePattern
{
    Free,
    Thinking,
    Working,
    Reading,
    Asking,
}

public enum MochiGesture
{
    None,
    Nod,
    Shake,
    Hop,
}
