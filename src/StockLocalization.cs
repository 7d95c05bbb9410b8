/*
 * Extracts the English global.ini from the game's Data.p4k ZIP-style archive and returns its
 * decompressed bytes. Read finds the end-of-central-directory record, switching to its Zip64 form
 * when fields are saturated, bounds-checks the central directory and walks its headers until a
 * name matches. ReadEntry then cross-checks the local header, reads the compressed payload and
 * inflates it through the native Zstandard library. Structural inconsistencies throw
 * InvalidDataException, so callers get either the whole file or an exception.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

internal static class StockLocalization
{
    private const string EntryName = "Data/Localization/english/global.ini";
    /// <summary>
    /// Caps both the compressed and the uncompressed size, which bounds the buffers in ReadEntry
    /// and keeps the int casts there in range.
    /// </summary>
    private const int MaxPayload = 32 * 1024 * 1024;
    private const uint EndSignature = 0x06054B50u;
    private const uint Zip64LocatorSignature = 0x07064B50u;
    private const uint Zip64EndSignature = 0x06064B50u;
    private const uint DirectorySignature = 0x02014B50u;
    private const uint LocalSignature = 0x04034B50u;
    private const uint ZstandardMagic = 0xFD2FB528u;

    /// <summary>
    /// ZSTD_decompress returns either the number of bytes written or an error code, which
    /// ZSTD_isError detects; the DLL is looked up only in the application directory.
    /// </summary>
    [DllImport("libzstd.dll", CallingConvention = CallingConvention.Cdecl)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.ApplicationDirectory)]
    private static extern UIntPtr ZSTD_decompress([Out] byte[] destination, UIntPtr capacity, byte[] source, UIntPtr size);

    [DllImport("libzstd.dll", CallingConvention = CallingConvention.Cdecl)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.ApplicationDirectory)]
    private static extern uint ZSTD_isError(UIntPtr code);

    internal static byte[] Read(string gameFolder)
    {
        string archivePath = Path.Combine(gameFolder, "Data.p4k");
        using (FileStream stream = new FileStream(archivePath, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024))
        {
            long length = stream.Length;
            // The end record is 22 bytes plus a comment of at most 65535 bytes, so it lies within
            // the last 65557 bytes; smaller files are read whole. For example, a 1000-byte archive
            // gives tailLength 1000, and the scan starts at index 978.
            int tailLength = (int)Math.Min(length, 22 + 65535);
            byte[] tail = new byte[tailLength];
            stream.Position = length - tailLength;
            ReadBytes(stream, tail, 0, tailLength);
            int endIndex = tailLength - 22;
            while (endIndex >= 0 && !HasEndRecord(tail, endIndex)) endIndex--;
            if (endIndex < 0) throw InvalidArchive();

            ulong directorySize = U32(tail, endIndex + 12);
            ulong directoryOffset = U32(tail, endIndex + 16);
            ulong recordCount = U16(tail, endIndex + 10);
            long endPosition = length - tailLength + endIndex;
            // A count or size stored at its 16- or 32-bit maximum means the real values are in the
            // Zip64 end record, reached through the 20-byte locator just before this record.
            if (directoryOffset == 0xFFFFFFFFu || directorySize == 0xFFFFFFFFu || recordCount == 0xFFFFu)
            {
                if (endPosition < 20) throw InvalidArchive();
                byte[] locator = new byte[20];
                stream.Position = endPosition - locator.Length;
                ReadBytes(stream, locator, 0, locator.Length);
                ulong end64 = U64(locator, 8);
                // The locator must describe disk 0 of exactly one disk and point far enough back
                // that the 56-byte record and the 20-byte locator both fit before the classic end
                // record.
                if (U32(locator, 0) != Zip64LocatorSignature || U32(locator, 4) != 0 || U32(locator, 16) != 1 || endPosition < 76 || end64 > (ulong)(endPosition - 76)) throw InvalidArchive();
                byte[] end64Record = new byte[56];
                stream.Position = (long)end64;
                ReadBytes(stream, end64Record, 0, end64Record.Length);
                // Requires a record-size field of at least 44, both disk numbers 0 and equal
                // per-disk and total entry counts, so multi-disk archives are rejected.
                if (U32(end64Record, 0) != Zip64EndSignature || U64(end64Record, 4) < 44 || U32(end64Record, 16) != 0 || U32(end64Record, 20) != 0
                    || U64(end64Record, 24) != U64(end64Record, 32)) throw InvalidArchive();
                recordCount = U64(end64Record, 32);
                directorySize = U64(end64Record, 40);
                directoryOffset = U64(end64Record, 48);
                endPosition = (long)end64;
            }
            else if (U16(tail, endIndex + 4) != 0 || U16(tail, endIndex + 6) != 0)
            {
                throw InvalidArchive();
            }
            // The directory must end before the end record, and the caps together with the 46-byte
            // minimum header size limit what a corrupt count can make the loop read. For example,
            // a 4600-byte directory allows at most 100 records.
            if (directoryOffset > (ulong)endPosition || directorySize > (ulong)(endPosition - (long)directoryOffset)
                || directorySize > 1500000000 || recordCount > directorySize / 46 || recordCount > 4000000)
            {
                throw InvalidArchive();
            }

            long directoryEnd = (long)(directoryOffset + directorySize);
            stream.Position = (long)directoryOffset;
            byte[] header = new byte[46];
            // Large enough for a name, an extra field and a comment of 65535 bytes each, so one
            // buffer serves every header.
            byte[] fields = new byte[65535 + 65535 + 65535];
            for (ulong record = 0; record < recordCount; record++)
            {
                if (stream.Position > directoryEnd - header.Length) throw InvalidArchive();
                ReadBytes(stream, header, 0, header.Length);
                if (U32(header, 0) != DirectorySignature) throw InvalidArchive();
                int nameLength = U16(header, 28), extraLength = U16(header, 30);
                int fieldLength = nameLength + extraLength + U16(header, 32);
                /// <summary>
                /// The comment length is counted only so the stream skips past it to the next
                /// header.
                /// </summary>
                if (fieldLength > directoryEnd - stream.Position) throw InvalidArchive();
                ReadBytes(stream, fields, 0, fieldLength);
                /// <summary>
                /// The length test comes first, so only names of the right size are decoded; the
                /// first match in directory order is returned.
                /// </summary>
                if (nameLength == EntryName.Length && EntryMatches(fields, nameLength)) return ReadEntry(stream, header, fields, nameLength, extraLength, (long)directoryOffset);
            }
        }
        throw new InvalidDataException("This installation has no stock English localization file.");
    }

    /// <summary>
    /// Works from the central header, with its name and extra field still held in fields;
    /// directoryBegin bounds everything, because the local header and payload must lie before the
    /// central directory.
    /// </summary>
    private static byte[] ReadEntry(Stream stream, byte[] header, byte[] fields, int nameLength, int extraLength, long directoryBegin)
    {
        int method = U16(header, 10);
        // Accepts only methods 100 and 93 and no entry with any of the 0x2041 flag bits set,
        // giving a format-specific message instead of the generic one.
        if ((U16(header, 8) & 0x2041) != 0 || (method != 100 && method != 93)) throw new InvalidDataException("This installation uses a different localization archive format.");
        ulong uncompressed = U32(header, 24), compressed = U32(header, 20), headerOffset = U32(header, 42);
        if (uncompressed == 0xFFFFFFFFu || compressed == 0xFFFFFFFFu || headerOffset == 0xFFFFFFFFu)
        {
            int cursor = nameLength, extra = nameLength + extraLength;
            // Walks the tag/size blocks; a block whose size overruns the extra field stops the
            // walk and leaves any saturated values in place.
            while (cursor + 4 <= extra)
            {
                int tag = U16(fields, cursor), size = U16(fields, cursor + 2);
                cursor += 4;
                if (size > extra - cursor) break;
                if (tag == 1)
                {
                    int end = cursor + size;
                    // Zip64 stores only the saturated fields, in this fixed order, so each call
                    // consumes 8 bytes only when its value was saturated.
                    ReadZip64Value(fields, ref cursor, end, ref uncompressed);
                    ReadZip64Value(fields, ref cursor, end, ref compressed);
                    ReadZip64Value(fields, ref cursor, end, ref headerOffset);
                    break;
                }
                cursor += size;
            }
        }
        // The 30-byte local header must start before the central directory, and both sizes must
        // lie between 1 and MaxPayload, with at least 4 compressed bytes for the magic check.
        if (uncompressed == 0 || uncompressed > MaxPayload || compressed < 4 || compressed > MaxPayload
            || directoryBegin < 30 || headerOffset > (ulong)(directoryBegin - 30)) throw InvalidArchive();

        byte[] local = new byte[30];
        stream.Position = (long)headerOffset;
        ReadBytes(stream, local, 0, local.Length);
        // The local header must repeat the central header's flags, method and name length, and its
        // name must match again.
        if (U32(local, 0) != LocalSignature || U16(local, 6) != U16(header, 8) || U16(local, 8) != method
            || U16(local, 26) != nameLength) throw InvalidArchive();
        ReadBytes(stream, fields, 0, nameLength);
        if (!EntryMatches(fields, nameLength)) throw InvalidArchive();
        // The stream now sits just past the local name, so adding the local extra-field length
        // gives the payload start.
        long payloadOffset = stream.Position + U16(local, 28);
        if (payloadOffset > directoryBegin || compressed > (ulong)(directoryBegin - payloadOffset)) throw InvalidArchive();
        stream.Position = payloadOffset;
        byte[] payload = new byte[(int)compressed];
        ReadBytes(stream, payload, 0, payload.Length);
        if (U32(payload, 0) != ZstandardMagic) throw InvalidArchive();
        byte[] output = new byte[(int)uncompressed];
        // The output buffer has exactly the declared size, so a frame that decodes to any other
        // length fails either the error check or the count comparison.
        UIntPtr produced = ZSTD_decompress(output, new UIntPtr(uncompressed), payload, new UIntPtr(compressed));
        if (ZSTD_isError(produced) != 0 || produced.ToUInt64() != uncompressed) throw InvalidArchive();
        return output;
    }

    private static bool EntryMatches(byte[] bytes, int length)
    {
        // ASCII decoding turns non-ASCII bytes into '?', which cannot match the constant.
        string name = System.Text.Encoding.ASCII.GetString(bytes, 0, length).Replace('\\', '/');
        return string.Equals(EntryName, name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Accepts an end record only if its comment runs exactly to the end of the tail, or if the
    /// comment starts with 'CIG' and at most 4096 bytes after it are all zero. For example, comment
    /// length 10 at index 100 of a 200-byte tail gives gapEnd 132, leaving 68 bytes that must be
    /// zero.
    /// </summary>
    private static bool HasEndRecord(byte[] tail, int index)
    {
        if (U32(tail, index) != EndSignature) return false;
        int commentLength = U16(tail, index + 20), gapBegin = index + 22, gapEnd = gapBegin + commentLength;
        if (gapEnd == tail.Length) return true;
        if (commentLength < 3 || gapEnd > tail.Length || tail.Length - gapEnd > 4096
            || tail[gapBegin] != 'C' || tail[gapBegin + 1] != 'I' || tail[gapBegin + 2] != 'G') return false;
        while (gapEnd < tail.Length && tail[gapEnd] == 0) gapEnd++;
        return gapEnd == tail.Length;
    }
    /// <summary>
    /// Takes the next 8 bytes only when value is saturated, throwing if they would pass limit, the
    /// end of the tag-1 block.
    /// </summary>
    private static void ReadZip64Value(byte[] fields, ref int index, int limit, ref ulong value)
    {
        if (value != 0xFFFFFFFFu) return;
        if (index > limit - 8) throw InvalidArchive();
        value = U64(fields, index);
        index += 8;
    }

    /// <summary>
    /// Loops because Stream.Read may return fewer bytes than requested; a zero read means the file
    /// ended early.
    /// </summary>
    private static void ReadBytes(Stream source, byte[] buffer, int start, int count)
    {
        while (count > 0)
        {
            int read = source.Read(buffer, start, count);
            if (read == 0) throw InvalidArchive();
            start += read;
            count -= read;
        }
    }

    /// <summary>
    /// BitConverter reads in host byte order, while ZIP stores fields little-endian.
    /// </summary>
    private static ushort U16(byte[] bytes, int offset) { return BitConverter.ToUInt16(bytes, offset); }
    private static uint U32(byte[] bytes, int offset) { return BitConverter.ToUInt32(bytes, offset); }
    private static ulong U64(byte[] bytes, int offset) { return BitConverter.ToUInt64(bytes, offset); }
    private static InvalidDataException InvalidArchive()
    {
        return new InvalidDataException("The stock localization could not be read from this game archive.");
    }
}
