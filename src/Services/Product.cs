using System.Reflection;

namespace Harbor.Services;

/// <summary>The shipped product, in one place rather than scattered through the UI.</summary>
public static class Product
{
    public const string Name = "Harbor Dock";
    public const string Tagline = "A beautiful, macOS-style dock for Windows.";
    public const string Publisher = "Example Publisher";
    public const string Website = "https://publisher.example";
    public const string SupportEmail = "support@publisher.example";
    public const string PrivacyUrl = "https://publisher.example/harbor/privacy";

    /// <summary>The Store listing, for leaving a review. Opens the Store on this device.</summary>
    public const string StoreUrl = "ms-windows-store://pdp/?productid=YOUR_STORE_PRODUCT_ID";

    public static string Version { get; } = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
    /// <summary>
    /// A property rather than a field, so the year is read at every use and moves forward while the
    /// app stays open.
    /// </summary>
    public static string Copyright => $"© {DateTime.Now.Year} {Publisher}. All rights reserved.";

    /// <summary>
    /// A support request that carries the version and the OS, which is most of what
    /// turns "it doesn't work" into a report we can act on.
    /// </summary>
    public static string SupportMailto(string subject)
    {
        // The leading blank lines leave room for the user to write above the version footer.
        string body = $"\n\n---\n{Name} {Version} on Windows {Environment.OSVersion.Version}";
        // Subject and body are escaped separately, so a subject holding & or ? cannot break the
        // query string.
        return $"mailto:{SupportEmail}?subject={Uri.EscapeDataString($"{Name} {Version}: {subject}")}&body={Uri.EscapeDataString(body)}";
    }
}
