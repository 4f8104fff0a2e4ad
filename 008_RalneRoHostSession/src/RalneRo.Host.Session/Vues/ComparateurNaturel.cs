/*
 * Orders strings case-insensitively and compares runs of digits by numeric value, so "v2" comes
 * before "v10".
 */
using System.Collections.Generic;
using System.Globalization;

namespace RalneRo.Host.Session.Vues;

public sealed class ComparateurNaturel : IComparer<string>
{
    public static ComparateurNaturel Instance { get; } = new();

    /// <summary>
    /// The French culture is fixed here, so the sort order does not change with the machine's
    /// current culture.
    /// </summary>
    private static readonly CompareInfo Comparaison = CultureInfo.GetCultureInfo("fr-FR").CompareInfo;

    public int Compare(string x, string y)
    {
        return Comparaison.Compare(x, y, CompareOptions.IgnoreCase | CompareOptions.NumericOrdering);
    }
}
