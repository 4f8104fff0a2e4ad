using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace RalneRo.Protocol;

/// <summary>
/// Description d'un moniteur hôte (v1.0.75) — un member du message
/// <see cref="MonitorsMessage"/> (type 0x02 v3 / 0x05), aussi réutilisé tel quel
/// dans la charge utile JSON (WebSocket / <c>/monitors</c> v3).
/// <para>
/// <see cref="Index"/> = index DXGI (celui du frame-id d'image, v1.0.74, 0..31).
/// Disposition <c>X, Y, Width, Height</c> en pixels ; <see cref="IsPrimary"/> dérivé côté hôte.
/// L'ordre sur le fil est canonique : tri par <c>X,Y,Index</c>, primaire en premier.
/// </para>
/// <para>
/// <see cref="Numero"/> (v1.0.81) = numéro d'affichage hôte dérivé de la disposition Windows
/// (1..n, 1 = primaire) — rempli à l'envoi par <see cref="NumerosAffiches"/>, jamais sur le
/// fil binaire (il reste 21 o/moniteur). <c>0</c> = inconnu (v ≤ 1.0.80). <b>Ne pas le
/// confondre avec <see cref="Index"/></b> : c'est la numérotation que Windows montre partout.
/// </para>
/// </summary>
public readonly record struct MonitorInfo(
    int Index,
    int X,
    int Y,
    int Width,
    int Height,
    bool IsPrimary,
    // Optionnel (0 = inconnu). Omet en JSON quand non renseigné : le relais 1.0.80 ignore les
    // champs inconnus, le client retombe sur l'index+1 — la compat pré-v1.0.81 reste formée.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    int Numero = 0)
{
    /// <summary>Taille d'un moniteur sur le fil binaire (v1.0.75) :
    /// 1 <see cref="Index"/> + 4 X + 4 Y + 4 Width + 4 Height + 4 flags = 21 octets
    /// (le bit2 « compositeur noir » v1.0.15 et le bit3 « enregistrement Desktop Duplication
    /// échoué » v1.0.16 vivent désormais dans le bloc flags global du message v3).
    /// </summary>
    public const int WireSize = 1 + 4 * 4 + 4;

    /// <summary>Bornes du champ <see cref="Index"/> (index ≤ 31 = frame-id v1.0.74).</summary>
    public bool IsValid =>
        Index is >= 0 and < 32 &&
        Width >= 1 &&
        Height >= 1 &&
        Numero >= 0;

    /// <summary>
    /// v1.0.81 — Numéros d'affichage hôte de chaque moniteur (parallèle à
    /// <paramref name="moniteurs"/>, 1..n, 1 = primaire), dérivés de la disposition
    /// Windows : tri par <c>X,Y,Index</c>, primaire en premier puis reste par X, Y, Index
    /// — exactement le tri ordinal appliqué à l'envoi (<c>Program.MonitorInfoOrder</c>).
    /// Si tous les <see cref="Numero"/> sont strictement positifs et uniques, leur rang gagne (relais v3).
    /// </summary>
    public static int[] NumerosAffiches(IReadOnlyList<MonitorInfo> moniteurs)
    {
        ArgumentNullException.ThrowIfNull(moniteurs);

        var resultat = new int[moniteurs.Count];
        var vus = new HashSet<int>();
        var tousRenseignes = true;
        for (var i = 0; i < moniteurs.Count; i++)
        {
            tousRenseignes &= moniteurs[i].Numero > 0 && vus.Add(moniteurs[i].Numero);
        }

        if (!tousRenseignes)
        {
            for (var i = 0; i < moniteurs.Count; i++)
            {
                resultat[i] = i + 1;
            }

            return resultat;
        }

        var ordre = Enumerable.Range(0, moniteurs.Count).OrderBy(i => moniteurs[i].Numero).ToArray();
        for (var rang = 0; rang < ordre.Length; rang++)
        {
            resultat[ordre[rang]] = rang + 1;
        }

        return resultat;
    }
}

/// <summary>
/// Liste des moniteurs de l'hôte (v1.0.75, type 0x02 v3 / 0x05) : un octet <c>count</c>
/// suivi de <c>count</c> × 21 octets (<see cref="MonitorInfo"/>). Remplace les messages
/// x2/x3/x4 dédiés — un seul type pour « liste des moniteurs », tous sens confondus.
/// </summary>
public sealed record MonitorsMessage : DataMessage
{
    /// <summary>Moniteurs décrits (validés : voir <see cref="Create"/> — index ≤ 31 et unique).</summary>
    public required MonitorInfo[] Monitors { get; init; }

    /// <inheritdoc />
    public override MessageType Type => MessageType.Monitors;

    /// <inheritdoc />
    public override int ByteLength => 2 + Monitors.Length * MonitorInfo.WireSize;

    /// <summary>
    /// Construit un message validé : moniteurs ≤ 32, indices uniques dans 0..31,
    /// dimensions positives.
    /// </summary>
    public static MonitorsMessage Create(MonitorInfo[] monitors)
    {
        ArgumentNullException.ThrowIfNull(monitors);
        if (!AreValid(monitors))
        {
            throw new ArgumentException("Description de moniteurs invalide.", nameof(monitors));
        }

        return new MonitorsMessage { Monitors = monitors };
    }

    /// <inheritdoc />
    protected internal override void Write(Span<byte> destination)
    {
        if (destination.Length < ByteLength)
        {
            throw new ArgumentException("Tampon trop petit pour le message moniteurs.", nameof(destination));
        }

        destination[0] = (byte)Type;
        destination[1] = (byte)Monitors.Length;
        var rest = destination[2..];
        foreach (var moniteur in Monitors)
        {
            rest[0] = (byte)moniteur.Index;
            BinaryPrimitives.WriteInt32LittleEndian(rest[1..5], moniteur.X);
            BinaryPrimitives.WriteInt32LittleEndian(rest[5..9], moniteur.Y);
            BinaryPrimitives.WriteInt32LittleEndian(rest[9..13], moniteur.Width);
            BinaryPrimitives.WriteInt32LittleEndian(rest[13..17], moniteur.Height);
            rest[17] = moniteur.IsPrimary ? (byte)1 : (byte)0;
            rest = rest[MonitorInfo.WireSize..];
        }
    }

    internal static bool AreValid(MonitorInfo[] monitors)
    {
        if (monitors.Length > ProtocolLimits.MaxMonitors)
        {
            return false;
        }

        var vus = 0u;
        foreach (var moniteur in monitors)
        {
            if (!moniteur.IsValid)
            {
                return false;
            }

            var bit = 1u << moniteur.Index;
            if ((vus & bit) != 0)
            {
                return false;
            }

            vus |= bit;
        }

        return true;
    }

    internal static bool TryReadCore(ReadOnlySpan<byte> source, [NotNullWhen(true)] out DataMessage? message)
    {
        message = null;
        if (source.Length < 2)
        {
            return false;
        }

        int count = source[1];
        if (source.Length != 2 + count * MonitorInfo.WireSize)
        {
            return false;
        }

        var monitors = new MonitorInfo[count];
        var vus = 0u;
        var data = source[2..];
        for (var i = 0; i < count; i++)
        {
            int index = data[0];
            if (index >= 32)
            {
                return false;
            }

            // Flags : seul bit0 (primaire) admis par moniteur — bit2/bit3 (v1.0.15/v1.0.16)
            // vivent désormais dans le bloc flags GLOBAL du message v3, pas par moniteur :
            // les autres bits par-moniteur sont réservés (extension future additive).
            var drapeaux = data[17];
            if (drapeaux > 1)
            {
                return false;
            }

            var bit = 1u << index;
            if ((vus & bit) != 0)
            {
                return false; // index en double inadmissible
            }

            vus |= bit;
            var width = BinaryPrimitives.ReadInt32LittleEndian(data[9..13]);
            var height = BinaryPrimitives.ReadInt32LittleEndian(data[13..17]);
            if (width < 1 || height < 1)
            {
                return false;
            }

            monitors[i] = new MonitorInfo(
                index,
                BinaryPrimitives.ReadInt32LittleEndian(data[1..5]),
                BinaryPrimitives.ReadInt32LittleEndian(data[5..9]),
                width,
                height,
                (drapeaux & 0x01) != 0,
                Numero: 0);
            data = data[MonitorInfo.WireSize..];
        }

        message = new MonitorsMessage { Monitors = monitors };
        return true;
    }
}
