// RalneRo.Stubs.RelaisLocal : remplaçant local des deux serveurs de l'éditeur qu'on ne peut pas
// avoir ici.
//  - Le relais RalneRo : WebSocket agent (/ws/machines/{id}/agent[/{N}]), jetons viewer à usage
//    unique, WebSocket viewer (/ws/machines/{id}/viewer?token=..[&session=N]) qui relaie le texte
//    et les trames binaires entre un viewer et son agent, profils des machines, /ready.
//    Pas de relais UDP : le hello-ok ne donne aucun port UDP.
//  - Le serveur de comptes : il refuse toute connexion et toute licence et ne publie rien (liste
//    de relais, annuaire, mise à jour), avec la forme d'erreur {"code","erreur"} des clients.
//    Il ne signe rien : les clés intégrées au code restent seules à faire foi.
// Lancement : dotnet run --project stubs/RelaisLocal -- --urls http://127.0.0.1:5000
// (pas http://localhost:5000 : ServeurRelais.Resoudre ramène cette adresse au relais officiel).
using RalneRo.Protocol.Control;
using RalneRo.Stubs.RelaisLocal;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(15) });
var relais = new Relais(app.Logger);

// --- Relais ---

app.MapGet("/ready", () => Results.Ok(new { etat = "pret" }));

app.MapGet("/api/machines/{id}/token-viewer", (string id, HttpRequest requete) =>
    // Un jeton de droits se vérifie contre la clé du serveur de comptes : ce relais n'en a aucune.
    requete.Headers.Authorization.Count > 0
        ? Erreur(401, "jeton-relais-invalide", "Jeton de droits non reconnu par ce relais.")
        : Results.Ok(new { token = relais.NouveauJeton(id) }));

app.MapGet("/api/machines/{id}", (string id) =>
    relais.Profil(id) is { } profil ? Results.Ok(profil) : Erreur(404, "machine-inconnue", "Machine inconnue"));

app.MapGet("/api/machines", (string? ids) =>
    Results.Ok((ids ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Distinct(StringComparer.Ordinal).Take(100)
        .Select(relais.Profil).Where(p => p is not null).ToList()));

app.MapPost("/api/udp/allocation", () =>
    Erreur(503, "udp-indisponible", "Pas de relais UDP sur ce serveur."));

app.Map("/ws/machines/{id}/agent/{session?}", async (HttpContext contexte, string id, string? session) =>
{
    if (!contexte.WebSockets.IsWebSocketRequest)
        return Erreur(400, "bad-request", "WebSocket attendu.");
    int? numero = null;
    if (session is not null)
    {
        if (!RoutesRelais.TryLireSession(session, out var n))
            return Erreur(400, "bad-request", "Numéro de session invalide.");
        numero = n;
    }
    using var socket = await contexte.WebSockets.AcceptWebSocketAsync();
    await relais.ServirAgentAsync(socket, id, numero, contexte.RequestAborted);
    return Results.Empty;
});

app.Map("/ws/machines/{id}/viewer", async (HttpContext contexte, string id, string? token, string? session) =>
{
    if (!contexte.WebSockets.IsWebSocketRequest)
        return Erreur(400, "bad-request", "WebSocket attendu.");
    int? numero = null;
    if (session is not null)
    {
        if (!RoutesRelais.TryLireSession(session, out var n))
            return Erreur(400, "bad-request", "Numéro de session invalide.");
        numero = n;
    }
    using var socket = await contexte.WebSockets.AcceptWebSocketAsync();
    await relais.ServirViewerAsync(socket, id, numero, token, contexte.RequestAborted);
    return Results.Empty;
});

// --- Serveur de comptes : aucune session ouverte, aucune licence délivrée, rien de publié ---

app.MapPost("/api/comptes/connexion", () =>
    Erreur(401, "identifiants", "Identifiants refusés : ce serveur local n'ouvre aucune session."));
app.MapPost("/api/comptes/inscription", () =>
    Erreur(403, "compte-desactive", "Ce serveur local ne crée aucun compte."));
// Comme le vrai serveur : 204 dans tous les cas, sans dire si le compte existe (ici, aucun n'existe).
app.MapPost("/api/comptes/mot-de-passe-oublie", () => Results.NoContent());
app.MapPost("/api/comptes/reinitialisation", () =>
    Erreur(400, "lien-invalide", "Lien de réinitialisation inconnu de ce serveur."));
app.MapGet("/api/comptes/droits", () =>
    Erreur(403, "licence-refusee", "Ce serveur local ne délivre aucune licence : droits gratuits."));
// Toute autre route de compte demande une session : aucun jeton n'est valide ici.
app.Map("/api/comptes/{**reste}", () =>
    Erreur(401, "jeton-invalide", "Session inconnue : ce serveur local n'ouvre aucune session."));
app.MapGet("/api/offres", () =>
    Erreur(400, "offres-absentes", "Ce serveur local ne propose aucune offre."));

app.MapGet("/api/relais/liste", () =>
    Erreur(404, "liste-absente", "Aucune liste de relais publiée par ce serveur."));
app.MapGet("/api/annuaire/{**reste}", () =>
    Erreur(404, RalneRo.Protocol.Relais.RoutesAnnuaire.CodeAnnuaireIncomplet, "Aucun annuaire publié par ce serveur."));

app.MapPost("/api/telemetrie/defi", () =>
    Erreur(403, "identite-inconnue", "Ce serveur local n'inscrit aucune machine à la télémétrie."));
app.MapPost("/api/telemetrie/inscrire", () =>
    Erreur(403, "identite-inconnue", "Ce serveur local n'inscrit aucune machine à la télémétrie."));
// 401 : jeton inconnu (l'envoi réinscrit, le détachement compte comme fait).
app.MapMethods("/api/telemetrie", ["POST", "DELETE"], () =>
    Erreur(401, "jeton-invalide", "Jeton de télémétrie inconnu de ce serveur."));

app.MapGet("/api/maj/{**reste}", () =>
    Erreur(404, "rien-publie", "Aucune mise à jour publiée par ce serveur."));

app.Run();

static IResult Erreur(int statut, string code, string erreur) =>
    Results.Json(new { code, erreur }, statusCode: statut);
