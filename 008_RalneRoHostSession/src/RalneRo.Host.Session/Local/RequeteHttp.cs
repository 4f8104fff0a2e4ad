using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RalneRo.Host.Session.Local;

/// <summary>
/// L'analyseur minimal d'une requête HTTP — juste ce qu'il faut pour reconnaître
/// un raccordement WebSocket. On ne fait pas ici un serveur web&nbsp;: on trie le
/// petit nombre de demandes qu'un contrôleur du réseau local adresse à un agent
/// devenu serveur.
/// </summary>
internal sealed class RequeteHttp
{
    private readonly Dictionary<string, string> _entetes;
    private readonly Dictionary<string, string> _parametres;

    private RequeteHttp(string methode, string chemin,
        Dictionary<string, string> parametres, Dictionary<string, string> entetes)
    {
        Methode = methode;
        Chemin = chemin;
        _parametres = parametres;
        _entetes = entetes;
    }

    public string Methode { get; }

    /// <summary>Le chemin sans les paramètres de l'URL.</summary>
    public string Chemin { get; }

    public string? Entete(string nom) => _entetes.TryGetValue(nom, out var v) ? v : null;
    public string? Parametre(string nom) => _parametres.TryGetValue(nom, out var v) ? v : null;

    /// <summary>
    /// La demande est-elle un raccordement WebSocket&nbsp;? Il faut l'en-tête Upgrade,
    /// une connexion « upgrade », une clé et la version 13.
    /// </summary>
    public bool EstWebSocket
    {
        get
        {
            if (!string.Equals(Entete("Upgrade"), "websocket", StringComparison.OrdinalIgnoreCase))
                return false;
            // A missing Connection header becomes "", so the Contains test fails instead of
            // throwing.
            var connexion = Entete("Connection") ?? "";
            // &laquo;&nbsp;Connection: keep-alive, Upgrade&nbsp;&raquo; est valide, et
            // courant derrière un proxy.
            return connexion.Contains("upgrade", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(CleWebSocket)
                && Entete("Sec-WebSocket-Version") == WebSocketVersion;
        }
    }

    public string? CleWebSocket => Entete("Sec-WebSocket-Key");

    /// <summary>La seule version du protocole WebSocket acceptée.</summary>
    private const string WebSocketVersion = "13";

    // ------------------------------------------------------------------
    // L'acceptation&nbsp;: définie par la RFC 6455 §4.2.2 — SHA-1 de la clé + le GUID,
    // en base64. Une erreur ici et le client ferme avant d'avoir écrit son premier
    // octet.
    // ------------------------------------------------------------------
    public static string CleAcceptation(string cle)
    {
        const string Guid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        var hash = System.Security.Cryptography.SHA1.HashData(Encoding.ASCII.GetBytes(cle.Trim() + Guid));
        return Convert.ToBase64String(hash);
    }

    // ------------------------------------------------------------------
    // L'analyse&nbsp;: l'en-tête d'une demande, de la ligne-requête à la ligne vide.
    // Le contenu (`Transfer-Encoding`, `Content-Length`) n'est pas pris au sérieux —
    // aucune demande attendue par ce port n'a de corps&nbsp;: c'est voulu.
    // ------------------------------------------------------------------

    /// <summary>
    /// Lit l'en-tête d'une demande jusqu'à la ligne vide&nbsp;; null si le flux se ferme
    /// avant ou si l'en-tête dépasse <paramref name="tailleMax"/>.
    /// </summary>
    public static async Task<RequeteHttp?> LireAsync(Stream flux, int tailleMax, CancellationToken ct)
    {
        var tampon = new List<byte>(512);
        var un = new byte[1];
        while (true)
        {
            var lus = await flux.ReadAsync(un, ct).ConfigureAwait(false);
            if (lus == 0) return null;
            tampon.Add(un[0]);
            var n = tampon.Count;
            // Reading one byte at a time stops exactly after the blank line, so WebSocket frames
            // sent right behind the header stay unread in the stream. The check matches CR LF CR
            // LF, bytes 13 10 13 10.
            if (n >= 4 && tampon[n - 4] == 13 && tampon[n - 3] == 10 && tampon[n - 2] == 13 && tampon[n - 1] == 10)
                break;
            // The size check runs after the end check, so a header of exactly tailleMax bytes,
            // terminator included, is still accepted.
            if (n > tailleMax) return null;
        }
        // ASCII decoding turns any byte above 127 into '?'.
        return Analyser(Encoding.ASCII.GetString(tampon.ToArray()));
    }

    public static RequeteHttp? Analyser(string texte)
    {
        // The final CR LF CR LF leaves empty trailing entries, which the loop skips. Lines ending
        // in a bare LF are not split.
        var lignes = texte.Split("\r\n", StringSplitOptions.None);
        // A single space must separate the three parts, so "GET  /x HTTP/1.1" with two spaces is
        // rejected.
        var demande = lignes[0].Split(' ');
        if (demande.Length != 3 || !demande[2].StartsWith("HTTP/1.", StringComparison.Ordinal)
            || !demande[1].StartsWith('/'))
            return null;

        var entetes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 1; i < lignes.Length; i++)
        {
            var ligne = lignes[i];
            if (ligne.Length == 0) continue;
            var deux = ligne.IndexOf(':');
            // One line with no colon, or starting with one, rejects the whole request.
            if (deux <= 0) return null;
            // Header names ignore case, and a repeated header keeps its last value.
            entetes[ligne[..deux].Trim()] = ligne[(deux + 1)..].Trim();
        }

        // chemin&nbsp;+ paramètres (`key=value`, séparés par `&`, décodés des
        // séquences en pourcentage).
        var chemin = demande[1];
        var mark = chemin.IndexOf('?');
        var pureChemin = mark < 0 ? chemin : chemin[..mark];

        var parametres = new Dictionary<string, string>(StringComparer.Ordinal);
        if (mark >= 0)
            foreach (var paire in chemin[(mark + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var egal = paire.IndexOf('=');
                // UnescapeDataString leaves '+' as is. A pair without '=' maps to "", and a
                // repeated key keeps its last value. Parameter keys are case-sensitive, unlike
                // header names.
                var cle = Uri.UnescapeDataString(egal < 0 ? paire : paire[..egal]);
                parametres[cle] = egal < 0 ? "" : Uri.UnescapeDataString(paire[(egal + 1)..]);
            }

        return new RequeteHttp(demande[0], pureChemin, parametres, entetes);
    }
}
