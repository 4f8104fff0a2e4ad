using Avalonia;
using Avalonia.Headless;

namespace RalneRo.Tests.Client;

/// <summary>Plateforme Avalonia sans affichage, rendu Skia : de quoi créer les bitmaps des images reçues.
/// Montée sur un fil à part, pour que son contexte de synchronisation ne capture pas les suites des tests.</summary>
internal static class AvaloniaDeTest
{
    private static readonly Lazy<bool> Pret = new(() =>
    {
        var fil = new Thread(() => AppBuilder.Configure<Application>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .SetupWithoutStarting());
        fil.Start();
        fil.Join();
        return true;
    });

    public static void Initialiser() => _ = Pret.Value;
}
