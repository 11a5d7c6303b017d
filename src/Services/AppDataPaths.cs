using System.IO;

namespace FreeVideoConverter.Services;

/// <summary>The per-user folders where the application keeps its settings, caches and logs.</summary>
public static class AppDataPaths
{
    public static string LocalRoot => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);

    /// <summary>
    /// Appends the parts under LocalRoot and the product folder, e.g. ("Logs", "BluRay") ends in
    /// ...\&lt;product&gt;\Logs\BluRay.
    /// </summary>
    public static string UnderProduct(params string[] parts) =>
        Path.Combine([LocalRoot, BrandingService.DefaultAppName, .. parts]);
}
