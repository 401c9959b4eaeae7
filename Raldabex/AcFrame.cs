namespace Raldabex;

/// <summary>Echantillon telemetrie local.</summary>
internal sealed record AcFrame(DateTimeOffset Timestamp, string Track, string Car, int Status, float SpeedKmh,
    int Rpm, int Gear, float Throttle, float Brake, float Steering, float Fuel,
    int SessionType, int CompletedLaps, int LastLapMs, int BestLapMs, int Position,
    string KcServerId, string KcServerName, int TyresOut, float DamageTotal);
