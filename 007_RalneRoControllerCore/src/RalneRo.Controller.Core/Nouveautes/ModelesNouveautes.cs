/*
 * Declares one five-member enumeration, GenreNouveaute, and nothing else.
 */
namespace RalneRo.Controller.Core.Nouveautes
{
    public enum GenreNouveaute { Nouveaute, Amelioration, Correctif, Securite, Technique }
}
