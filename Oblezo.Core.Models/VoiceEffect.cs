namespace Oblezo.Core.Models;

/// <summary>
/// A real-time voice transformation applied to the microphone on the virtual-cable path.
/// </summary>
public sealed class VoiceEffect
{
    /// <summary>
    /// Not part of the sound: SameSound ignores it, and Copy replaces it when a name is passed.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Pitch shift, -100 (deep) to +100 (chipmunk). 0 = unchanged.</summary>
    public double Pitch { get; set; }

    /// <summary>Timbre brightness, -100 (dark) to +100 (bright). 0 = natural voice.</summary>
    public double Timbre { get; set; }

    /// <summary>Warbling depth, 0 (none) to 100 (strong pitch wobble).</summary>
    public double Wobble { get; set; }

    /// <summary>Robot / metallic ring-modulation amount, 0 (none) to 100 (full).</summary>
    public double Robot { get; set; }

    /// <summary>Frequency of the robot ring-modulation, in Hz (tone color). Higher = more metallic.</summary>
    public double RobotHz { get; set; } = 95;

    /// <summary>Whisper mix, 0 (none) to 100 (almost all breath).</summary>
    public double Whisper { get; set; }

    /// <summary>Sub bass weight, 0 (none) to 100 (boomy below the voice).</summary>
    public double Sub { get; set; }

    /// <summary>Metallic bite, 0 (none) to 100 (sharp clang on the voice).</summary>
    public double Metal { get; set; }

    /// <summary>Frequency of the metallic clang, in Hz (its pitch). Higher = thinner ring.</summary>
    public double MetalHz { get; set; } = 60;

    /// <summary>Slow vibrato/tremolo depth, 0 (none) to 100 (strong).</summary>
    public double Vibrato { get; set; }

    /// <summary>Frequency of the tremolo shimmer, in Hz (its pace). Higher = faster flutter.</summary>
    public double VibratoHz { get; set; } = 6;

    /// <summary>Saturation/distortion, 0 (clean) to 100 (driven).</summary>
    public double Drive { get; set; }

    /// <summary>Double-pitch layers, 0 (none) to 100 (full duet).</summary>
    public double Choir { get; set; }

    /// <summary>Echo mix, 0 (none) to 100 (very echoey).</summary>
    public double Echo { get; set; }

    /// <summary>Delay time of the echo, in milliseconds (the length of the repeat).</summary>
    public double EchoMs { get; set; } = 300;

    /// <summary>Reverb depth, 0 (none) to 100 (a lot of room).</summary>
    public double Space { get; set; }

    /// <summary>
    /// Compared by exact value in SameSound, unlike the numeric controls, which are compared with a
    /// tolerance.
    /// </summary>
    public VoiceFilter Filter { get; set; } = VoiceFilter.None;

    /// <summary>A copy of this effect under a (possibly different) name.</summary>
    public VoiceEffect Copy(string? name = null) => new()
    {
        Name = name ?? Name,
        Pitch = Pitch,
        Timbre = Timbre,
        Wobble = Wobble,
        Robot = Robot,
        RobotHz = RobotHz,
        Whisper = Whisper,
        Sub = Sub,
        Metal = Metal,
        MetalHz = MetalHz,
        Vibrato = Vibrato,
        VibratoHz = VibratoHz,
        Drive = Drive,
        Choir = Choir,
        Echo = Echo,
        EchoMs = EchoMs,
        Space = Space,
        Filter = Filter
    };

    /// <summary>True when two effects produce the same sound (ignores the name and any inactive extras).</summary>
    public bool SameSound(VoiceEffect other)
    {
        // Controls count as equal within half a unit. For example 10.3 and 10.7 match, but 10.0
        // and 10.5 do not.
        static bool Same(double a, double b) => Math.Abs(a - b) < 0.5;
        // Each rate/time setting (RobotHz, MetalHz, VibratoHz, EchoMs) is compared only while this
        // effect's matching amount is at least 0.5. Only this side's amount is checked, so the
        // result can differ when the two operands are swapped.
        return Same(Pitch, other.Pitch) && Same(Timbre, other.Timbre) && Same(Wobble, other.Wobble)
            && Same(Robot, other.Robot) && Same(Whisper, other.Whisper) && Same(Sub, other.Sub)
            && Same(Metal, other.Metal) && Same(Vibrato, other.Vibrato) && Same(Drive, other.Drive)
            && Same(Choir, other.Choir) && Same(Echo, other.Echo) && Same(Space, other.Space)
            && Filter == other.Filter
            && (Robot < 0.5 || Same(RobotHz, other.RobotHz))
            && (Metal < 0.5 || Same(MetalHz, other.MetalHz))
            && (Vibrato < 0.5 || Same(VibratoHz, other.VibratoHz))
            && (Echo < 0.5 || Same(EchoMs, other.EchoMs));
    }

    /// <summary>True when every control is at its neutral value, i.e. the voice does nothing.</summary>
    public bool IsNeutral => SameSound(new VoiceEffect());
}
