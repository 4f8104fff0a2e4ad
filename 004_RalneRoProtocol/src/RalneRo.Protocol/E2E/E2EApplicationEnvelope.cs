/*
 * Assigns each end-to-end stream kind one byte, 0 through 8.
 */
namespace RalneRo.Protocol.E2E;

public enum FluxE2E : byte { Principal = 0, Audio = 1, PressePapiers = 2, Tunnels = 3, TunnelsDatagrammes = 4, Manette = 5, Micro = 6, Mesure = 7, Salon = 8 }
