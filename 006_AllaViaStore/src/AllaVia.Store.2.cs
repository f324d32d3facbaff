using System;
using System.Buffers.Binary;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Frozen;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

public sealed record CertificateNumberingView(
    string RevisionId,
    string Prefix,
    int PadWidth,
    string NextValue,
    bool CanConfigure,
    string Problem,
    CertificateNumberPreview Preview,
    int VersionCount,
    IReadOnlyList<CertificateNumberingVersion> RecentVersions,
    IReadOnlyList<CertificateNumberingVersion>? Conflicts = null,
    string? Pattern = null);
public static class CompanyLogos
{
    public const int MaximumBytes = 2 * 1_048_576;
    public const int MaximumSide = 1_600;

    public static (int Width, int Height) ValidatePng(byte[] bytes)
    {
        // At least 33 bytes are needed to hold the 8-byte signature plus a whole IHDR chunk (4
        // length, 4 type, 13 data, 4 CRC). Byte 24 is the bit depth and byte 25 the colour type,
        // so only 8-bit RGB (2) or RGBA (6) is accepted.
        if (bytes.Length is < 33 or > MaximumBytes
            || !bytes.AsSpan().StartsWith(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })
            || !bytes.AsSpan(12, 4).SequenceEqual("IHDR"u8)
            || bytes[24] != 8 || bytes[25] is not (2 or 6))
        {
            throw new InvalidStoreCommandException("Choose a valid prepared PNG company logo up to 2 MiB.");
        }

        // IHDR stores width and height big-endian at offsets 16 and 20.
        uint width = BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(16, 4));
        uint height = BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(20, 4));
        if (width is 0 or > MaximumSide || height is 0 or > MaximumSide)
            throw new InvalidStoreCommandException("The prepared company logo must fit within 1600 × 1600 pixels.");

        // Both sides are at most 1600, so these int casts cannot overflow.
        return ((int)width, (int)height);
    }
}
public sealed record StoreCommitStamp(string CommandId, string RecordedAtUtc);
public sealed record CustodyInput(
    Guid RequestId,
    Guid GageUuid,
    string ExpectedTransactionId,
    string Kind,
    string? Holder = null,
    string? Destination = null,
    string? JobReference = null,
    string? Note = null,
    DateOnly? ExpectedReturnOn = null);
