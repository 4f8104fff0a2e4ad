using Avalonia;
using Avalonia.Headless;

namespace RalneRo.Tests.Client;

/// <summary>Plateforme Avalonia sans affichage, rendu Skia : de quoi créer les bitmaps des images reçues.</summary>
internal static class AvaloniaDeTest
{
    private static readonly Lazy<bool> Pret = new(() =>
    {
        AppBuilder.Configure<Application>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .SetupWithoutStarting();
        return true;
    });

    public static void Initialiser() => _ = Pret.Value;
}
