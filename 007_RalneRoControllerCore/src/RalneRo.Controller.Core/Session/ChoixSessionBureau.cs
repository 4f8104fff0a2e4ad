using System;
using System.Collections.Generic;
using System.Linq;
using RalneRo.Protocol;

namespace RalneRo.Controller.Core.Session;

/// <summary>
/// Règles du choix de session au démarrage — pures, sans affichage.
///
/// Le défaut : la console Windows. L'utilisateur tranche lui-même parmi la liste
/// envoyée par l'hôte.
/// </summary>
public static class ChoixSessionBureau
{
    /// <summary>
    /// Message indiquant que les sessions Bureau à distance sont réservées aux offres Pro et Entreprise.
    /// </summary>
    public const string ReserveeAuxOffres = "Les sessions Bureau à distance de ce poste sont disponibles avec les offres Pro et Entreprise.";

    /// <summary>
    /// Le choix n'est proposé que quand il y a au moins deux sessions :
    /// liste null, vide ou à un seul élément → rien.
    /// </summary>
    public static bool DoitProposer(IReadOnlyList<SessionBureau>? sessions) => sessions is { Count: > 1 };

    /// <summary>
    /// Discriminant de la session choisie : null pour la console Windows, quels que soient
    /// son Id et son état ; sinon l'Id de la session.
    /// </summary>
    public static int? Discriminant(SessionBureau choisie)
    {
        ArgumentNullException.ThrowIfNull(choisie);
        // For the console, Id is ignored; other kinds always send their Id, even when
        // disconnected.
        return choisie.Genre == GenreSession.Console ? null : (int)choisie.Id;
    }

    /// <summary>
    /// Vrai si l'hôte a marqué cette entrée de la liste comme la session courante.
    /// </summary>
    public static bool EstDejaConnectee(SessionBureau choisie) => choisie.Courante;

    /// <summary>
    /// Libellé d'un élément de la liste.
    /// </summary>
    public static string Libelle(SessionBureau session)
    {
        ArgumentNullException.ThrowIfNull(session);
        var libelle = session.Genre == GenreSession.Console
            ? string.IsNullOrEmpty(session.Utilisateur)
                ? "Console (écran de connexion)"
                : "Console — " + session.Utilisateur
            : $"Bureau à distance — {session.Utilisateur} (session {session.Id})";
        // The disconnected suffix applies to every kind, the console included.
        return session.Deconnectee ? libelle + " — déconnectée" : libelle;
    }

    /// <summary>
    /// Délai d'attente de la liste des sessions.
    /// </summary>
    public static readonly TimeSpan DelaiListe = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Index par défaut : la console Windows si elle n'est pas déconnectée ; sinon la
    /// première session non déconnectée ; à défaut, l'index 0.
    /// </summary>
    public static int IndexParDefaut(IReadOnlyList<SessionBureau> sessions)
    {
        ArgumentNullException.ThrowIfNull(sessions);

        // Only the first console in the list is considered; if it is disconnected, later consoles
        // are not tried.
        for (var i = 0; i < sessions.Count; i++)
        {
            if (sessions[i].Genre == GenreSession.Console)
                return sessions[i].Deconnectee
                    // Console déconnectée : la première session non déconnectée en repli.
                    ? PremierGouvernable(sessions)
                    : i;
        }

        // Pas de console dans la liste : la première session non déconnectée.
        return PremierGouvernable(sessions);
    }

    /// <summary>
    /// Vrai si la liste contient au moins une session Bureau à distance.
    /// </summary>
    public static bool ContientBureauADistance(IReadOnlyList<SessionBureau>? sessions)
        => sessions?.Any(s => s.Genre == GenreSession.BureauADistance) ?? false;

    /// <summary>
    /// Returns 0 even for an empty list or when every session is disconnected, so callers must
    /// check Count before indexing.
    /// </summary>
    static int PremierGouvernable(IReadOnlyList<SessionBureau> sessions)
    {
        for (var i = 0; i < sessions.Count; i++)
            if (!sessions[i].Deconnectee) return i;
        return 0;
    }
}
