/*
 * Gives each attachment reason a fixed int value from 0 to 8. Because each value is set
 * explicitly, reordering the members leaves the numbers unchanged.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;

namespace RalneRo.Protocol.Relais;

public enum MotifAttache : int
{
    Conservee = 0,
    PremierChoix = 1,
    AttacheAbsente = 2,
    AttacheInjoignable = 3,
    AttacheRefuseDepuisLongtemps = 4,
    MeilleurScore = 5,
    EnSession = 6,
    AttacheDynamiqueCoupee = 7,
    RepliOfficiel = 8
}
