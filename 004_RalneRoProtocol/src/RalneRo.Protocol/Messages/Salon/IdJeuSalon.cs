namespace RalneRo.Protocol;

/// <summary>Identifiant de jeu de salon : 1 à 64 caractères ASCII imprimables, espace exclu.</summary>
public static class IdJeuSalon
{
    public static bool EstValide(string id)
    {
        // Here the character count equals the byte count, because only ASCII '!'..'~' passes the
        // loop below.
        if (string.IsNullOrEmpty(id) || id.Length > ProtocolLimits.MaxIdJeuSalonBytes) return false;
        foreach (var caractere in id)
            if (caractere is < '!' or > '~') return false;
        return true;
    }
}
