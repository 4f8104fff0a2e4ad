/*
 * Two content kinds derive from the abstract base: one text value, or a list of paths.
 */
namespace RalneRo.Controller.Client.PressePapiers;
public abstract record ContenuPressePapiers;
public sealed record TexteCopie(string Valeur) : ContenuPressePapiers;
public sealed record FichiersCopies(IReadOnlyList<string> Chemins) : ContenuPressePapiers;
