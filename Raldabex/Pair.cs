/*
 * Positional records carrying pairing details, per-sample telemetry values, a track-and-car
 * capture of those samples, and a server result.
 */
using System.Collections.Generic;

namespace Raldabex;

internal record Pairing(string apiUrl, string deviceToken, string expiresAt);

internal record Point(
    string timestamp,
    float speedKmh,
    int rpm,
    int gear,
    float throttle,
    float brake,
    float steerAngle,
    float fuel
);

/// <summary>
/// Samples keeps the caller's list reference, so later changes to that list show here.
/// </summary>
internal record Capture(string Track, string Car, List<Point> Samples);

internal record ServerResult(string id, string track, string car, long started, long ended);
