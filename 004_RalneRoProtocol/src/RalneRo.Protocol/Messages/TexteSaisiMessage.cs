using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace RalneRo.Protocol;

/// <summary>Texte saisi 0x1B : 1 octet type + 1..63 octets UTF-8, sans caractère de contrôle. Un texte plus long se découpe avec <see cref="Decouper" />.</summary>
public sealed record TexteSaisiMessage(string Texte) : DataMessage
{
    /// <summary>Plafond UTF-8 d'un segment 0x1B.</summary>
    public const int MaxOctetsTexte = 63;

    /// <inheritdoc />
    public override MessageType Type => MessageType.TexteSaisi;

    /// <inheritdoc />
    public override int ByteLength => 1 + Utf8Strict.GetByteCount(Texte);

    /// <summary>True: non vide, sans caractères de contrôle, UTF-8 valide ≤ <see cref="MaxOctetsTexte" />.</summary>
    public static bool EstValide(string? texte)
    {
        if (string.IsNullOrEmpty(texte) || texte.Any(char.IsControl))
        {
            return false;
        }
        try
        {
            return Utf8Strict.GetByteCount(texte) <= MaxOctetsTexte;
        }
        catch (EncoderFallbackException)
        {
            return false;
        }
    }

    /// <summary>Découpe <paramref name="texte"/> en messages 0x1B de ≤63 octets UTF-8, jamais au milieu d'une paire de substitution. Les caractères de contrôle et les substituts isolés sont ignorés.</summary>
    public static IReadOnlyList<TexteSaisiMessage> Decouper(string texte)
    {
        var messages = new List<TexteSaisiMessage>();
        var courant = new StringBuilder();
        var octets = 0;
        for (var i = 0; i < texte.Length; i++)
        {
            var taille = char.IsHighSurrogate(texte[i]) && i + 1 < texte.Length && char.IsLowSurrogate(texte[i + 1])
                ? 2
                : 1;
            var unite = texte.Substring(i, taille);
            i += taille - 1;
            if (char.IsControl(unite[0]))
            {
                continue;
            }
            if (char.IsSurrogate(unite[0]) && taille == 1)
            {
                continue;
            }
            var n = Encoding.UTF8.GetByteCount(unite);
            if (octets + n > MaxOctetsTexte)
            {
                messages.Add(new TexteSaisiMessage(courant.ToString()));
                courant.Clear();
                octets = 0;
            }
            courant.Append(unite);
            octets += n;
        }
        if (courant.Length > 0)
        {
            messages.Add(new TexteSaisiMessage(courant.ToString()));
        }
        return messages;
    }

    /// <inheritdoc />
    protected internal override void Write(Span<byte> destination)
    {
        if (!EstValide(Texte))
        {
            throw new InvalidOperationException("Texte 0x1B invalide (vide, caractère de contrôle ou plus de 63 octets UTF-8).");
        }
        if (destination.Length < ByteLength)
        {
            throw new ArgumentException("Tampon trop petit.", nameof(destination));
        }
        destination[0] = (byte)Type;
        Utf8Strict.GetBytes(Texte.AsSpan(), destination.Slice(1));
    }

    /// <summary>Construit le message depuis 2..64 octets.</summary>
    internal static bool TryReadCore(ReadOnlySpan<byte> source, [NotNullWhen(true)] out DataMessage? message)
    {
        message = null;
        if (source.Length < 2 || source.Length > 1 + MaxOctetsTexte)
        {
            return false;
        }
        string texte;
        try
        {
            texte = Utf8Strict.GetString(source.Slice(1));
        }
        catch (DecoderFallbackException)
        {
            return false;
        }
        if (!EstValide(texte))
        {
            return false;
        }
        message = new TexteSaisiMessage(texte);
        return true;
    }

    private static readonly UTF8Encoding Utf8Strict = new UTF8Encoding(false, true);
}
