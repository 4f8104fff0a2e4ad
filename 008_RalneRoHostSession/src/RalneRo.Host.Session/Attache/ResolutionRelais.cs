using RalneRo.Controller.Core;

using RalneRo.Protocol.Relais;

namespace RalneRo.Host.Session.Attache;

/// <summary>
/// Résolution du relais par l'hôte : un service sur le contrat commun du bac
/// <c>ControleurRelaisEtape</c> que l'étape du contrôleur, implémentée l'une comme
/// l'autre (§5.6), partage — la priorité du serveur personnalisé, la liste signée et
/// la boucle de surveillance sont ses règles. L'attache est une source de candidats
/// comme la mesure des deux côtés : le service ne sait rien du disque et maintient son
/// propre défi via <see cref="SignalerResultat"/>.
/// </summary>
public interface IResolutionRelais
{
    /// <summary>
    /// Choisit l'URL de relais pour une session ; relais direct (chaîne vide) si la
    /// liste est injoignable sans FORCEPROXY. <paramref name="motif"/> porte la
    /// signature (carnet : arbitrage in-session) ; la résolution est un
    /// contrat complet, boîte à outils comprise.
    /// </summary>
    Task<string> ResoudreAsync(
        string serveurPersonnalise,
        MotifConnexion motif,
        int controleursLocaux,
        CancellationToken annulation);

    /// <summary>Signale le verdict de la session : relais défaillant → incrément du
    /// défi, le contrôleur n'est jamais confronté aux listes qui divergent
    /// (prestataire de service, rôle 4). L'engagement persisté avant la 13/14 n'est
    /// pas remis en cause : le choix se tranche au prochain <see cref="ResoudreAsync"/>. Durée inconnue à
    /// la connexion : l'hôte signale d'abord la RTT bruitée du Hello (sa signature de
    /// repli), puis la RTT corrigée du run.</summary>
    void SignalerResultat(string relais, bool connecte);

    /// <summary>Période de l'essai proactif entre sessions (§5.5) ; hors de la période, rien ne touche le réseau tant que le serveur personnalisé ne change pas, rien ne change non plus.</summary>
    System.TimeSpan PeriodeSurveillance { get; }

    /// <summary>Boucle de surveillance du service : essai proactif périodique, liste principale à jour, et je dépose mon attache — la pulsation suivante le porte (§5.6). Ne change de relais que hors session.</summary>
    Task<string> SurveillerAsync(
        string serveurPersonnalise,
        string relaisCourant,
        System.Func<int> controleursLocaux,
        CancellationToken annulation);

    /// <summary>Suspend pour un relais connu aveugle (cheville absente de la couronne) : le défi ne se retourne pas face à un relais qu'il n'atteint pas (§5.6, rôle 4 — suspension, pas increment du défi).</summary>
    void SignalerVidage(string relais) { }
}
