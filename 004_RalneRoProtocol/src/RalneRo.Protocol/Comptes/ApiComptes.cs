/*
 * Defines the account API's route paths, the name strings used alongside them, an auth header
 * name, the Bearer scheme word and the string error codes, plus the token kinds. These are
 * compile-time constants, so their values are copied into any assembly that uses them; changing a
 * string means rebuilding those assemblies, or they keep sending the old value.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalneRo.Protocol.Comptes;

public static class RoutesComptes
{
    public const string Inscription = "/api/comptes/inscription";
    public const string Connexion = "/api/comptes/connexion";
    public const string Deconnexion = "/api/comptes/deconnexion";
    public const string Moi = "/api/comptes/moi";
    public const string Droits = "/api/comptes/droits";
    public const string MotDePasse = "/api/comptes/mot-de-passe";
    public const string MotDePasseOublie = "/api/comptes/mot-de-passe-oublie";
    public const string Reinitialisation = "/api/comptes/reinitialisation";
    /// <summary>
    /// Offres is the only route here outside the /api/comptes prefix.
    /// </summary>
    public const string Offres = "/api/offres";
    public const string Abonnement = "/api/comptes/abonnement";
    public const string PortailFacturation = "/api/comptes/abonnement/portail";
    public const string Postes = "/api/comptes/postes";
    public const string Coffre = "/api/comptes/coffre";
    public const string JetonRelais = "/api/comptes/jeton-relais";
    /// <summary>
    /// Unlike the entries above, ParametreRelais and ParametrePoste hold bare names rather than
    /// paths.
    /// </summary>
    public const string ParametreRelais = "relais";
    public const string ParametrePoste = "poste";
    public const string EnTetePrise = "X-RalneRo-Prise";
    public const string CodePriseInvalide = "prise-invalide";
    public const string SchemaJeton = "Bearer";
    public const string CodeJetonInvalide = "jeton-invalide";
    public const string CodeIdentifiants = "identifiants";
    public const string CodeEmailPris = "email-pris";
    public const string CodeSaisie = "saisie";
    public const string CodeDesactive = "compte-desactive";
    public const string CodeLimiteSessions = "limite-sessions";
    public const string CodeJetonRelaisInvalide = "jeton-relais-invalide";
    public const string CodeLienInvalide = "lien-invalide";
    public const string CodePaiement = "paiement";
    public const string CodeTropDeTentatives = "trop-de-tentatives";
}

/// <summary>
/// TypeJeton has no explicit values, so Droits is 0 and default(TypeJeton); reordering the members
/// changes every stored number.
/// </summary>
public enum TypeJeton { Droits, Reconduction, Relais, Prise }
