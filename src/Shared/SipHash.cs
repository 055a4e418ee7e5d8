using System.Text;
using HashDepot;

namespace Telvalor.Techno.Shared;

/// <summary>
/// SipHash-2-4 of the parts joined with '.', e.g. ("pump1", "x") hashes "pump1.x". The hashes are
/// stored in the history database, so the key must never change.
/// </summary>
public static class SipHash
{
    private static readonly byte[] Key = "Telvalor.Techno!"u8.ToArray();

    public static ulong Hash(params string[] parts)
        => SipHash24.Hash64(Encoding.UTF8.GetBytes(string.Join('.', parts)), Key);
}
