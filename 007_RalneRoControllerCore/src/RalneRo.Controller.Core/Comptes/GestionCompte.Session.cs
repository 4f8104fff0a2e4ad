using System.Net.Http;
using System.Text.Json;
using RalneRo.Protocol.Comptes;

namespace RalneRo.Controller.Core.Comptes;

/// <summary>Session de compte : relecture des droits, déconnexion et jetons de relais.</summary>
public sealed partial class GestionCompte
{
    /// <summary>
    /// Relit le compte et ses droits auprès du serveur ; sans session, les droits du poste sans
    /// compte. Les droits ne viennent que d'une licence signée : sans elle, l'offre gratuite.
    /// Serveur injoignable : les droits restent tels quels, sans erreur.
    /// </summary>
    public async Task RafraichirAsync(CancellationToken ct)
    {
        var serveurUrl = Serveur;
        var jeton = JetonCompte();
        try
        {
            if (jeton is null)
            {
                var reponse = await _client.DroitsSansCompteSignesAsync(serveurUrl, ct).ConfigureAwait(false);
                lock (_verrou)
                {
                    _droitsSansCompte = DroitsVerifies(reponse.Licence, 0);
                    if (_session is null)
                        _droits = _droitsSansCompte;
                    _droitsConfirmes = true;
                }
                EcrireDroitsSansCompte(reponse.Licence);
            }
            else
            {
                var moi = await _client.MoiAsync(serveurUrl, jeton, ct).ConfigureAwait(false);
                lock (_verrou)
                {
                    if (_jeton != jeton || _session is null)
                        return; // l'utilisateur est reparti pendant l'appel
                    _droits = DroitsVerifies(moi.Licence, moi.Compte.Id);
                    _droitsConfirmes = true;
                    _session = _session with
                    {
                        Email = moi.Compte.Email, Nom = moi.Compte.Nom, Droits = _droits, Licence = moi.Licence
                    };
                    Ecrire();
                }
            }
        }
        catch (ErreurCompteException e) when (e.SessionMorte)
        {
            OublierSession();
            return;
        }
        catch (Exception e) when (e is HttpRequestException or ErreurCompteException or UriFormatException or JsonException
            || e is OperationCanceledException && !ct.IsCancellationRequested)
        {
            // réseau HS ou serveur sans comptes : droits inchangés
            return;
        }
        Change?.Invoke();
    }

    /// <summary>Ferme la session sur le serveur (au mieux), puis l'oublie sur ce poste quoi qu'il advienne.</summary>
    public async Task DeconnecterAsync(CancellationToken ct)
    {
        if (JetonCompte() is { } jeton)
        {
            try { await _client.DeconnecterAsync(Serveur, jeton, ct).ConfigureAwait(false); }
            catch (Exception e) when (e is HttpRequestException or ErreurCompteException or UriFormatException
                or OperationCanceledException) { }
        }
        OublierSession();
    }

    /// <summary>
    /// Jeton de droits du compte pour <paramref name="relaisUrl"/>, mémorisé jusqu'à son échéance.
    /// <paramref name="poste"/> : l'hôte à joindre, dont le serveur signe alors un ticket de prise
    /// (jamais mémorisé). Sans compte : <see cref="ResultatJetonRelais.SansCompte"/>.
    /// </summary>
    public async Task<ResultatJetonRelais> JetonRelaisAsync(
        string relaisUrl, bool renouveler, CancellationToken ct, string? poste = null)
    {
        if (JetonCompte() is not { } jeton)
            return ResultatJetonRelais.SansCompte;
        if (renouveler)
            _jetonsRelais.Oublier(relaisUrl);
        else if (poste is null && _jetonsRelais.Valide(relaisUrl, _maintenantUtc()) is { } memorise)
            return new ResultatJetonRelais(memorise, null, false);

        try
        {
            var reponse = await _client.JetonRelaisAsync(Serveur, jeton, relaisUrl, ct, poste).ConfigureAwait(false);
            _jetonsRelais.Retenir(relaisUrl, reponse);
            return new ResultatJetonRelais(reponse.Jeton, null, false) { Prise = reponse.Prise };
        }
        catch (ErreurCompteException e) when (e.SessionMorte)
        {
            OublierSession();
            return new ResultatJetonRelais(null, "Session du compte expirée : " + e.Message, true);
        }
        catch (ErreurCompteException e) when (e.Code == "limite-sessions")
        {
            return new ResultatJetonRelais(null, null, false) { LimiteSessions = true, MessageLimite = e.Message };
        }
        catch (ErreurCompteException e) when (e.ComptesAbsents)
        {
            _jetonsRelais.Vider();
            return new ResultatJetonRelais(null, "Jeton de relais indisponible : " + e.Message, false);
        }
        catch (Exception e) when (e is HttpRequestException or ErreurCompteException or UriFormatException
            || e is OperationCanceledException && !ct.IsCancellationRequested)
        {
            // Sans jeton, la prise en main se fait sans compte.
            return new ResultatJetonRelais(null, "Jeton de relais indisponible : " + e.Message, false);
        }
    }
}
