namespace RalneRo.Controller.Core.Session;

/// <summary>Code VK Windows (décision 33) d'un caractère soumis au champ de saisie présentielle.</summary>
/// <remarks>`null` quand le caractère n'est pas couvert (ponctuation, caractères accentués notamment). Les chiffres et les opérateurs passent par le pavé numérique.</remarks>
public static class SaisieTexte
{
    public const int VkMaj = 0xA0;
    public const int VkRetourArriere = 0x08;
    public const int VkEntree = 0x0D;

    /// <summary>Majuscule vraie quand le caractère exige VkMaj en plus de la touche correspondante (lettres majuscules).</summary>
    public static (int Vk, bool Majuscule)? Touche(char c)
    {
        if (c is >= 'a' and <= 'z')
        {
            return (0x41 + c - 'a', false);
        }

        if (c is >= 'A' and <= 'Z')
        {
            return (0x41 + c - 'A', true);
        }

        if (c is >= '0' and <= '9')
        {
            return (0x60 + c - '0', false);
        }

        return c switch
        {
            ' ' => (0x20, false),
            '\n' or '\r' => (VkEntree, false),
            '\t' => (0x09, false),
            '*' => (0x6A, false),
            '+' => (0x6B, false),
            '-' => (0x6D, false),
            '/' => (0x6F, false),
            _ => null
        };
    }
}
