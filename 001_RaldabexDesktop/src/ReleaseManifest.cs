#nullable disable
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace Raldabex.Desktop;

/// <summary>
/// SizeBytes is a long so installers over 2 GB still fit.
/// </summary>
internal sealed record ReleaseManifest(string Version, string InstallerUrl, string Sha256, string Channel, long SizeBytes);
