// Stand-in for Assetto Corsa (a game, not rebuilt): it creates the three shared memory maps the
// game writes (Local\acpmf_physics, acpmf_graphics, acpmf_static) and writes into them the frames of
// an input file, at the offsets the companion's AcTelemetry reads. Under Mono a named map is seen only
// inside the process that made it, so Main then runs the companion's own entry point in this process.
//
// Input: one frame a line, comma-separated, '#' starts a comment:
// ms,status,speedKmh,rpm,rawGear,throttle,brake,steering,fuel,session,completedLaps,lastLapMs,bestLapMs,position,tyresOut,damage0,damage1,damage2,damage3,car,track
using System.Globalization;
using System.IO.MemoryMappedFiles;
using System.Text;

namespace AssettoCorsaStandIn;

internal sealed record AcInputFrame(int Ms, int Status, float Speed, int Rpm, int RawGear, float Throttle, float Brake, float Steering, float Fuel,
    int Session, int CompletedLaps, int LastLapMs, int BestLapMs, int Position, int TyresOut, float[] Damage, string Car, string Track);

internal sealed class AcSharedMemory : IDisposable
{
    private readonly MemoryMappedFile physics = MemoryMappedFile.CreateNew("Local\\acpmf_physics", 4096);
    private readonly MemoryMappedFile graphics = MemoryMappedFile.CreateNew("Local\\acpmf_graphics", 4096);
    private readonly MemoryMappedFile statics = MemoryMappedFile.CreateNew("Local\\acpmf_static", 4096);
    private int packet;

    internal static List<AcInputFrame> Load(string path)
    {
        var frames = new List<AcInputFrame>();
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.Split('#')[0].Trim();
            if (line.Length == 0) continue;
            var v = line.Split(',');
            if (v.Length != 21) throw new FormatException("21 values expected: " + line);
            int I(int i) => int.Parse(v[i], CultureInfo.InvariantCulture);
            float F(int i) => float.Parse(v[i], CultureInfo.InvariantCulture);
            frames.Add(new AcInputFrame(I(0), I(1), F(2), I(3), I(4), F(5), F(6), F(7), F(8), I(9), I(10), I(11), I(12), I(13), I(14),
                [F(15), F(16), F(17), F(18)], v[19].Trim(), v[20].Trim()));
        }
        return frames;
    }

    internal void Write(AcInputFrame frame)
    {
        using (var s = statics.CreateViewAccessor())
        {
            WriteText(s, 68, frame.Car);
            WriteText(s, 134, frame.Track);
        }
        using (var g = graphics.CreateViewAccessor())
        {
            g.Write(4, frame.Status);
            g.Write(8, frame.Session);
            g.Write(132, frame.CompletedLaps);
            g.Write(136, frame.Position);
            g.Write(144, frame.LastLapMs);
            g.Write(148, frame.BestLapMs);
        }
        using var p = physics.CreateViewAccessor();
        p.Write(4, frame.Throttle);
        p.Write(8, frame.Brake);
        p.Write(12, frame.Fuel);
        p.Write(16, frame.RawGear);
        p.Write(20, frame.Rpm);
        p.Write(24, frame.Steering);
        p.Write(28, frame.Speed);
        for (var i = 0; i < 4; i++) p.Write(224 + i * 4, frame.Damage[i]);
        p.Write(244, frame.TyresOut);
        // The packet id goes last, as the game bumps it once a frame is written.
        p.Write(0, ++packet);
    }

    private static void WriteText(MemoryMappedViewAccessor view, int offset, string text)
    {
        var bytes = new byte[66];
        var encoded = Encoding.Unicode.GetBytes(text.Length > 32 ? text.Substring(0, 32) : text);
        Array.Copy(encoded, bytes, encoded.Length);
        view.WriteArray(offset, bytes, 0, bytes.Length);
    }

    /// <summary>Writes each frame at its time from the start; the last one stays in the maps.</summary>
    internal async Task PlayAsync(IReadOnlyList<AcInputFrame> frames, CancellationToken cancel)
    {
        var start = DateTime.UtcNow;
        foreach (var frame in frames)
        {
            var wait = start.AddMilliseconds(frame.Ms) - DateTime.UtcNow;
            if (wait > TimeSpan.Zero) await Task.Delay(wait, cancel);
            Write(frame);
        }
    }

    public void Dispose()
    {
        physics.Dispose();
        graphics.Dispose();
        statics.Dispose();
    }

    [STAThread]
    private static void Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: AssettoCorsaStandIn.exe frames.csv [companion arguments]");
            return;
        }
        var frames = Load(args[0]);
        using var memory = new AcSharedMemory();
        using var stop = new CancellationTokenSource();
        _ = Task.Run(() => memory.PlayAsync(frames, stop.Token));
        var companion = System.Reflection.Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Raldabex.Companion.exe"));
        companion.EntryPoint!.Invoke(null, [args.Skip(1).ToArray()]);
        stop.Cancel();
    }
}
