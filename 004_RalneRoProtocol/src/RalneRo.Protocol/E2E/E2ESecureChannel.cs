/*
 * Names the two secure channel roles: Controller is 0, Agent is 1.
 */
using System.Buffers;
using System.Security.Cryptography;

namespace RalneRo.Protocol.E2E;

public enum SecureChannelRole { Controller, Agent }
