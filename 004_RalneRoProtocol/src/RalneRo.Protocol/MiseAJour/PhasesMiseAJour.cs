/*
 * Holds the string codes for update phases, from up to date through download and install to
 * failure or inactive. Any reader must use exactly these spellings.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace RalneRo.Protocol.MiseAJour;

public static class PhasesMiseAJour
{
    public const string AJour = "a-jour";
    public const string Disponible = "disponible";
    public const string AttenteInactivite = "attente-inactivite";
    public const string Telechargement = "telechargement";
    public const string Installation = "installation";
    public const string Echec = "echec";
    public const string Inactive = "inactive";
}
