/*
 * Byte file status codes: 0 is Ok, then Erreur and Refuse.
 */
using System.Buffers.Binary;

namespace RalneRo.Protocol;

public enum StatutFichiers : byte
{
    Ok = 0,
    Erreur = 1,
    Refuse = 2
}
