namespace RalneRo.Protocol.Control;

/// <summary>
/// Relevé d'un relais. Instance/Version/DemarreUtc rendent explicites les redémarrages
/// ; MachinesEnLigne et PrisesEnMain désignent la charge du relais.
/// </summary>
public sealed record EtatRelais(
    string? Instance,
    string? Version,
    DateTime DemarreUtc,
    int MachinesEnLigne,
    int MachinesConnues,
    int PrisesEnMain,
    IReadOnlyDictionary<int, int> PlacesParCompte,
    // Débits relevés par le relais ; optionnels pour tolérer un relais plus ancien.
    MesuresRelais? Mesures = null,
    // Relevé de charge locale calculé par le relais ; optionnel pour tolérer un
    // relais plus ancien dans une flotte partiellement redéployée.
    ChargeRelais? Charge = null,
    // Vidage planifié pour sortir le relais du pool sans coupure brutale.
    EtatVidageRelais? Vidage = null,
    // Révision exacte du binaire local, distincte du numéro de version stable.
    string? Revision = null);
