/*
 * Maps salon commands to sound kinds and makes each sound as 16-bit mono PCM at 22050 Hz.
 * Echantillons plays a short series of sine notes. Each note sweeps its frequency linearly, has
 * soft edges and decays. Wav puts these samples behind a 44-byte WAV header, so the bytes can be
 * played as a file.
 */
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System;
using RalneRo.Controller.Core.Salon;

namespace RalneRo.Controller.Salon;

public static class SonsSalon
{
    public const int Frequence = 22050;
    /// <summary>
    /// Peak level as a share of full scale: 0.16 × 32767 ≈ 5243.
    /// </summary>
    public const double Amplitude = 0.16;

    /// <summary>
    /// Commands without a sound give null, and Router then plays nothing.
    /// </summary>
    public static SonSalon? Pour(CommandeSalon commande) => commande switch
    {
        CommandeSalon.Haut or CommandeSalon.Bas or CommandeSalon.Gauche or CommandeSalon.Droite => SonSalon.Deplacement,
        CommandeSalon.PageSuivante or CommandeSalon.PagePrecedente => SonSalon.Deplacement,
        CommandeSalon.Valider => SonSalon.Validation,
        CommandeSalon.Retour => SonSalon.Retour,
        CommandeSalon.Guide => SonSalon.Menu,
        _ => null
    };

    public static short[] Echantillons(SonSalon son)
    {
        // Each tuple is (start Hz, end Hz, duration ms). The default arm covers Menu and any other
        // value.
        var notes = son switch
        {
            SonSalon.Deplacement => new[] { (1500.0, 1500.0, 22) },
            SonSalon.Validation => new[] { (880.0, 880.0, 45), (1320.0, 1320.0, 70) },
            SonSalon.Retour => new[] { (700.0, 440.0, 80) },
            _ => new[] { (520.0, 520.0, 45), (780.0, 780.0, 70) }
        };
        var sortie = new List<short>();
        foreach (var (freqDebut, freqFin, ms) in notes)
        {
            // Integer maths: 22 ms gives 22050 × 22 / 1000 = 485 samples.
            var n = Frequence * ms / 1000;
            var phase = 0.0;
            for (var i = 0; i < n; i++)
            {
                var position = (double)i / n;
                var frequence = freqDebut + ((freqFin - freqDebut) * position);
                // Phase adds up from the instantaneous frequency, so a sweep such as 700 to 440 Hz
                // stays continuous.
                phase += 2 * Math.PI * frequence / Frequence;
                // 88.2 samples is 4 ms at 22050 Hz. Linear ramps at both ends of each note soften
                // its edges.
                var fondu = Math.Min(Math.Min(1.0, i / 88.2), Math.Min(1.0, (n - i) / 88.2));
                // The level falls linearly to half by the end of the note.
                var enveloppe = fondu * (1.0 - (0.5 * position));
                sortie.Add((short)Math.Round(Math.Sin(phase) * enveloppe * Amplitude * 32767));
            }
        }
        return [.. sortie];
    }

    public static byte[] Wav(SonSalon son)
    {
        var echantillons = Echantillons(son);
        // Two bytes per 16-bit sample.
        var donnees = echantillons.Length * 2;
        var wav = new byte[44 + donnees];
        var portee = wav.AsSpan();
        "RIFF"u8.CopyTo(portee);
        // The RIFF size excludes its first 8 bytes: (44 + data) − 8 = 36 + data.
        BinaryPrimitives.WriteInt32LittleEndian(portee[4..], 36 + donnees);
        "WAVE"u8.CopyTo(portee[8..]);
        "fmt "u8.CopyTo(portee[12..]);
        // 16-byte fmt chunk: format 1 (PCM), one channel, byte rate = rate × 2, block align 2, 16
        // bits per sample.
        BinaryPrimitives.WriteInt32LittleEndian(portee[16..], 16);
        BinaryPrimitives.WriteInt16LittleEndian(portee[20..], 1);
        BinaryPrimitives.WriteInt16LittleEndian(portee[22..], 1);
        BinaryPrimitives.WriteInt32LittleEndian(portee[24..], Frequence);
        BinaryPrimitives.WriteInt32LittleEndian(portee[28..], Frequence * 2);
        BinaryPrimitives.WriteInt16LittleEndian(portee[32..], 2);
        BinaryPrimitives.WriteInt16LittleEndian(portee[34..], 16);
        "data"u8.CopyTo(portee[36..]);
        BinaryPrimitives.WriteInt32LittleEndian(portee[40..], donnees);
        // Samples follow the header at offset 44, little-endian.
        for (var i = 0; i < echantillons.Length; i++)
            BinaryPrimitives.WriteInt16LittleEndian(portee[(44 + (2 * i))..], echantillons[i]);
        return wav;
    }
}
