/*
 * Lists the three end-to-end handshake message kinds, numbered 0 to 2.
 */
using System.Buffers.Binary;

namespace RalneRo.Protocol.E2E;

public enum E2EHandshakeMessageType { Offer, Ack, Confirm }
