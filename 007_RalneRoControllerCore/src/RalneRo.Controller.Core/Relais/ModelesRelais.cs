/*
 * Immutable records: a joined flag with an optional relay string, and a relay URL with its origin.
 */
namespace RalneRo.Controller.Core.Relais;

public sealed record ReponseAnnuairePoste(bool Joint, string? Relais);

public sealed record RelaisResolu(string Url, OrigineRelais Origine);
