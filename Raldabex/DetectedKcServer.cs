namespace Raldabex;

/// <summary>Serveur Kunos detecte depuis le preset AC (race.ini).</summary>
internal sealed record DetectedKcServer(string Id, string Name, string Ip);
