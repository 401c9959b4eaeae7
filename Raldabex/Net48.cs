using System.Net;

namespace Raldabex;

/// <summary>
/// What the Windows SDK generates on .NET 6+ and net48 lacks; shared by both programs.
/// </summary>
internal static class ApplicationConfiguration
{
    internal static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

internal static class Net48Extensions
{
    extension(float)
    {
        public static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }

    extension(HttpStatusCode)
    {
        public static HttpStatusCode TooManyRequests => (HttpStatusCode)429;
    }
}

internal static class MathF
{
    public const float PI = (float)Math.PI;
    public static float Cos(float x) => (float)Math.Cos(x);
    public static float Sin(float x) => (float)Math.Sin(x);
}
