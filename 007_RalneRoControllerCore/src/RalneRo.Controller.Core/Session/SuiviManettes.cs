using RalneRo.Protocol;

namespace RalneRo.Controller.Core.Session;

/// <summary>Ce que l'hôte a annoncé de ses manettes.
///
/// Un pad parti est annoncé débranché une fois, plutôt que laissé dans un état au repos.</summary>
public sealed class SuiviManettes
{
    /// <summary>Au repos, on rappelle l'état des manettes de temps en temps.</summary>
    public const long RappelMs = 500;

    private readonly EtatXInput?[] _annonces = new EtatXInput?[ProtocolLimits.MaxManettes];
    private readonly long[] _dernierEnvoi = new long[ProtocolLimits.MaxManettes];

    /// <summary>Le message à envoyer pour <paramref name="index"/>, ou rien si tout va bien.
    ///
    /// Rien tant que l'état de la manette n'a pas changé et que le dernier envoi date de
    /// moins de <see cref="RappelMs"/>. Un pad débranché efface l'annonce.</summary>
    public ManetteMessage? Suivre(int index, EtatXInput? etat, long maintenantMs)
    {
        // The index is later cast to byte for the pad number, so it is checked against the pad
        // limit first.
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, ProtocolLimits.MaxManettes);
        var annonce = _annonces[index];
        if (etat is not { } courant)
        {
            // Parti : on n'annonce le débranchement qu'une fois.
            if (annonce is null) return null;
            _annonces[index] = null;
            return ManetteMessage.Debranchee((byte)index);
        }
        // Records compare field by field, so an unchanged pad is still resent every RappelMs. Sent
        // at 1000 ms: at 1499 nothing is sent, at 1500 it is resent.
        if (annonce == courant && maintenantMs - _dernierEnvoi[index] < RappelMs)
            return null;
        _annonces[index] = courant;
        _dernierEnvoi[index] = maintenantMs;
        return courant.VersMessage((byte)index);
    }

    /// <summary>Les départs à annoncer pour les manettes encore annoncées.</summary>
    public IReadOnlyList<ManetteMessage> Arreter()
    {
        // Clearing each announcement here means a later Suivre with a null state returns nothing,
        // so no pad is announced unplugged twice.
        var departs = new List<ManetteMessage>();
        for (var i = 0; i < _annonces.Length; i++)
        {
            if (_annonces[i] is null) continue;
            _annonces[i] = null;
            departs.Add(ManetteMessage.Debranchee((byte)i));
        }
        return departs;
    }

    public int Annoncees => _annonces.Count(a => a is not null);

    /// <summary>Les vitesses des deux moteurs d'une vibration, à l'échelle XInput.</summary>
    public static (ushort Grand, ushort Petit) VersXInput(VibrationManetteMessage vibration)
        => ((ushort)(vibration.GrosMoteur * 257), (ushort)(vibration.PetitMoteur * 257));
}
