/*
 * Tags where a game entry comes from, as bytes 0 through 8.
 */
namespace RalneRo.Protocol;

public enum SourceJeu : byte
{
    Speciale = 0,
    Steam = 1,
    Epic = 2,
    Gog = 3,
    Xbox = 4,
    Ea = 5,
    Ubisoft = 6,
    BattleNet = 7,
    Manuelle = 8,
}
