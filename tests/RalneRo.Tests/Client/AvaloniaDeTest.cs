using Avalonia.Headless;

namespace RalneRo.Tests.Client;

/// <summary>Plateforme Avalonia sans affichage, rendu Skia : de quoi créer les bitmaps des images reçues.
/// C'est la session des essais d'interface (AvaloniaTestApplication), une seule par processus : elle tourne
/// sur son propre fil, si bien que son contexte de synchronisation ne capture pas les suites des tests.</summary>
internal static class AvaloniaDeTest
{
    private static readonly Lazy<HeadlessUnitTestSession> Session = new(() =>
    {
        var session = HeadlessUnitTestSession.GetOrStartForAssembly(typeof(AvaloniaDeTest).Assembly);
        // L'application de la session naît au premier passage sur son fil, puis reste pour tout le processus.
        session.Dispatch(() => { }, CancellationToken.None).GetAwaiter().GetResult();
        return session;
    });

    public static void Initialiser() => _ = Session.Value;
}
