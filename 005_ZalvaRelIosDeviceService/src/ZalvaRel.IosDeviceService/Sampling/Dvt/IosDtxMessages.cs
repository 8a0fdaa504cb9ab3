using System.Buffers.Binary;

namespace Adapters;

/// <summary>
/// One decoded DTX message after fragment reassembly.
/// </summary>
/// <param name="Header">The parsed envelope header of the received fragment sequence.</param>
/// <param name="PayloadHeader">The parsed DTX payload header for the assembled message body.</param>
/// <param name="AuxiliaryBytes">The raw auxiliary payload bytes.</param>
/// <param name="PayloadBodyBytes">The raw selector/body payload bytes.</param>
internal readonly record struct Packet(DtxHeader Header, DtxPayloadHeader PayloadHeader, byte[] AuxiliaryBytes, byte[] PayloadBodyBytes);
