/*
 * Reads Xbox-style gamepads through the Windows XInput API in xinput1_4.dll and exposes them as an
 * ISourceManettes. Each public method passes a slot index straight to a native call and maps the
 * native struct to a managed value or string. A missing DLL or entry point becomes a null or false
 * result instead of an exception. Lire and Vibrer carry input and force feedback, while Decrire
 * and Inventaire build diagnostic text on top of them, with no state kept between calls.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using RalneRo.Controller.Core.Session;

namespace RalneRo.Host.Session.Controle;

/// <summary>Source XInput (gamepad Xbox) : lit les états et applique le retour de force.</summary>
[SupportedOSPlatform("windows")]
public sealed class SourceXInput : ISourceManettes
{
    /// <summary>
    /// Native calls report success as zero, and any other code, such as an empty slot, is treated
    /// as failure.
    /// </summary>
    private const int ErrorSuccess = 0;
    /// <summary>
    /// Bit in the capabilities flags that marks a wireless pad, tested with a bitwise AND in
    /// Decrire.
    /// </summary>
    private const ushort CapsSansFil = 0x0002;

    /// <summary>
    /// Sequential layout must match the native state struct field for field: a packet counter, then
    /// buttons, triggers and sticks. Reordering the fields would shift every value that is read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct EtatNatif
    {
        public uint Paquet;
        public ushort Boutons;
        public byte GachetteGauche, GachetteDroite;
        public short StickGaucheX, StickGaucheY, StickDroitX, StickDroitY;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct VibrationNative
    {
        public ushort Gauche;
        public ushort Droit;
    }

    /// <summary>
    /// Mirrors the native capabilities record with type bytes, flags, a gamepad block and the two
    /// motor values, of which only the subtype, flags and motor fields are read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CapacitesNatives
    {
        public byte Type, SousType;
        public ushort Drapeaux, Boutons;
        public byte GachetteGauche, GachetteDroite;
        public short StickGaucheX, StickGaucheY, StickDroitX, StickDroitY;
        public ushort VibrationGauche, VibrationDroite;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BatterieNative
    {
        public byte Type, Niveau;
    }

    [DllImport("xinput1_4.dll", EntryPoint = "XInputGetCapabilities", ExactSpelling = true)]
    private static extern int XInputGetCapabilities(uint index, uint drapeaux, out CapacitesNatives capacites);

    [DllImport("xinput1_4.dll", EntryPoint = "XInputGetBatteryInformation", ExactSpelling = true)]
    private static extern int XInputGetBatteryInformation(uint index, byte type, out BatterieNative batterie);

    [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState", ExactSpelling = true)]
    private static extern int XInputGetState(uint index, out EtatNatif etat);

    [DllImport("xinput1_4.dll", EntryPoint = "XInputSetState", ExactSpelling = true)]
    private static extern int XInputSetState(uint index, ref VibrationNative vibration);

    public EtatXInput? Lire(int index)
    {
        // Only a missing DLL or entry point is caught here, so any other exception still reaches
        // the caller.
        try
        {
            if (XInputGetState((uint)index, out var etat) != ErrorSuccess) return null;
            return new EtatXInput(etat.Boutons, etat.GachetteGauche, etat.GachetteDroite,
                etat.StickGaucheX, etat.StickGaucheY, etat.StickDroitX, etat.StickDroitY);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    public bool Vibrer(int index, ushort gauche, ushort droit)
    {
        try
        {
            var vibration = new VibrationNative { Gauche = gauche, Droit = droit };
            // Each motor speed runs from 0 (off) to 65535 (full), and the result is true only when
            // the native call returns zero.
            return XInputSetState((uint)index, ref vibration) == ErrorSuccess;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }

    /// <summary>Diagnostic d'une source : sans fil ou filaire,
    /// vibreurs annoncés et niveau de batterie.</summary>
    public string? Decrire(int index)
    {
        try
        {
            if (XInputGetCapabilities((uint)index, 0, out var capacites) != ErrorSuccess) return null;
            var sansFil = (capacites.Drapeaux & CapsSansFil) != 0;
            // Device type 0 asks for the gamepad's own battery. If that call fails, the battery
            // part becomes an empty string and the rest of the description is still returned.
            var batterie = XInputGetBatteryInformation((uint)index, 0, out var charge) == ErrorSuccess
                ? $", batterie type {charge.Type} niveau {charge.Niveau}" : "";
            return $"sous-type {capacites.SousType}, {(sansFil ? "sans fil" : "filaire")}, " +
                $"vibreurs annoncés {capacites.VibrationGauche}/{capacites.VibrationDroite}{batterie}, " +
                $"processus {RuntimeInformation.ProcessArchitecture}";
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    /// <summary>Vue d'ensemble des emplacements à l'instant T.</summary>
    public string Inventaire() =>
        string.Join(" ; ", Enumerable.Range(0, 4).Select(i =>
            $"#{i} {(Lire(i) is not null ? Decrire(i) ?? "présente" : "vide")}"));
}
