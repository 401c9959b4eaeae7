/*
 * Holds one reading of driving telemetry, lap and session results, damage and server identity as a
 * single immutable value.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Win32;

namespace Raldabex;

/// <summary>
/// Each parameter becomes a read-only property with the same lowercase name, and two snapshots are
/// equal only when every field matches.
/// </summary>
internal record LiveSnapshot(
    string timestamp, string track, string car,
    float speedKmh, int rpm, int gear,
    float throttle, float brake, float steerAngle, float fuel,
    bool live, string kcServerId, string kcServerName,
    int sessionType,
    int completedLaps, int lastLapMs, int bestLapMs, int position,
    int tyresOut,
    float damageTotal);
