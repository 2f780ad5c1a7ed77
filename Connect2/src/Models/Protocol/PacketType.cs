/*
 * Byte-backed packet kinds with fixed values: HeartBeat 0, General 1, Data 2.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Connect2.Models.Protocol
{
    internal enum PacketType : byte
    {
        HeartBeat = 0,
        General = 1,
        Data = 2,
    }
}
