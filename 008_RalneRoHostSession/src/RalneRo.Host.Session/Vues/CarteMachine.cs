using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia.Media;
using RalneRo.Controller.Core.Carnet;
using RalneRo.Controller.Core.Machines;

namespace RalneRo.Host.Session.Vues;

/// <summary>Carte du portail : présentation, état en ligne, pastille de couleur
/// dérivée — toujours la même pour une machine. Notifie <see cref="PropertyChanged"/> lorsque
/// l'état repris d'une carte neuve change.</summary>
public sealed class CarteMachine : INotifyPropertyChanged
{
    /// <summary>
    /// These brushes are shared instances so ReprendreEtat can compare Point by reference. A fresh
    /// brush per refresh would notify on every call.
    /// </summary>
    private static readonly IBrush LedEnLigne = new SolidColorBrush(Color.FromRgb(0x4A, 0xDE, 0x80));
    private static readonly IBrush LedHorsLigne = new SolidColorBrush(Color.FromArgb(0x80, 0xFF, 0xFF, 0xFF));

    private string _detail = "";
    private IBrush _point = LedHorsLigne;

    public event PropertyChangedEventHandler? PropertyChanged;

    public required string MachineId { get; init; }
    public required string Nom { get; init; }
    public required string Detail { get => _detail; init => _detail = value; }
    public required IBrush Fond { get; init; }            // pastille de couleur de la machine
    public required IBrush Point { get => _point; init => _point = value; }

    /// <summary>Reprend l'état rafraîchi d'une carte reconstruite à l'identique : les propriétés qui
    /// changent sont notifiées.</summary>
    public void ReprendreEtat(CarteMachine neuve)
    {
        // Both factories only ever assign one of the two static brushes, so a reference comparison
        // is enough to detect a change. Fond is never carried over.
        if (!ReferenceEquals(_point, neuve._point)) { _point = neuve._point; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Point))); }
        if (_detail != neuve._detail) { _detail = neuve._detail; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Detail))); }
    }

    /// <summary>Machine du carnet personnel : état connu côté client (hors ligne si inconnu).</summary>
    public static CarteMachine DepuisCarnet(EntreeCarnet e, IReadOnlyDictionary<string, bool> enLigne)
    {
        // A missing id becomes null, and only an explicit true lights the LED. Unknown and false
        // both show as offline.
        var connue = enLigne.TryGetValue(e.MachineId, out var l) ? l : (bool?)null;
        return new CarteMachine
        {
            MachineId = e.MachineId,
            Nom = e.Favori ? "★ " + e.Nom : e.Nom,
            Detail = e.DerniereUtilisation is { } d
                ? $"Utilisé le {d.ToLocalTime():dd/MM/yy HH:mm}"
                : "Jamais connecté",
            Fond = Teinte(e.MachineId),
            Point = connue == true ? LedEnLigne : LedHorsLigne
        };
    }

    /// <summary>Machine connue du réseau (via le relais, ou via le cache LAN).</summary>
    public static CarteMachine DepuisMachine(ProfilMachine m, bool enCarnet) => new()
    {
        MachineId = m.MachineId,
        Nom = string.IsNullOrWhiteSpace(m.Name) ? m.MachineId : m.Name,
        Detail = m.AdresseLocale is { } ip
            ? $"{m.Os} · réseau local ({ip}){(m.Online ? "" : " · hors ligne")}"
            : $"{m.Os} · {m.MonitorsCount} écran(s){(m.Online ? "" : " · hors ligne")}",
        Fond = Teinte(m.MachineId),
        Point = m.Online ? LedEnLigne : LedHorsLigne
    };

    private static SolidColorBrush Teinte(string machineId)
    {
        var c = CouleurCarte.PourId(machineId);
        // The low 24 bits are read as red, green, blue; each byte cast drops the higher bits. For
        // example, 0x3A7BD5 gives R 0x3A, G 0x7B, B 0xD5.
        return new SolidColorBrush(Color.FromRgb((byte)(c >> 16), (byte)(c >> 8), (byte)c));
    }
}
