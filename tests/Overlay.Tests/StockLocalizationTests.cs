// Tests of StockLocalization's p4k reader on small archives built here, with zstd frames from libzstd.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

/// <summary>
/// Archives are built in memory, written as Data.p4k into a fresh temp folder per test, and read
/// back through StockLocalization.Read.
/// </summary>
public sealed class StockLocalizationTests : IDisposable
{
    private const string Entry = "Data/Localization/english/global.ini";
    /// <summary>
    /// Nine characters, which is the default uncompressed size that P4k declares.
    /// </summary>
    private const string Text = "a=Hello\r\n";
    private const string Invalid = "The stock localization could not be read from this game archive.";
    private readonly string folder = Path.Combine(Path.GetTempPath(), "p4k-" + Guid.NewGuid().ToString("N"));

    [DllImport("libzstd.so.1")]
    private static extern UIntPtr ZSTD_compress(byte[] destination, UIntPtr capacity, byte[] source, UIntPtr size, int level);

    public StockLocalizationTests()
    {
        Directory.CreateDirectory(folder);
    }

    public void Dispose()
    {
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// One entry (local extra field of 4 bytes), the directory, the Zip64 records when asked, then
    /// the end record with its comment and zero padding.
    /// </summary>
    private static byte[] P4k(string name = Entry, int method = 100, int flags = 0, int size = 9, bool zip64 = false, string comment = "", int padding = 0)
    {
        byte[] frame = new byte[256];
        // Compresses Text into one zstd frame at level 3; 256 bytes is ample for nine, and the
        // frame length fills both compressed-size fields.
        int frameLength = (int)ZSTD_compress(frame, (UIntPtr)frame.Length, Encoding.ASCII.GetBytes(Text), (UIntPtr)Text.Length, 3).ToUInt32();
        MemoryStream memory = new MemoryStream();
        BinaryWriter writer = new BinaryWriter(memory, Encoding.ASCII);
        // Writes the local header: signature, version 20, flags, method, eight zero bytes for
        // time, date and CRC, both sizes, name length, an extra length of 4, the name, and four
        // zero extra bytes.
        writer.Write(0x04034B50u);
        writer.Write((short)20);
        writer.Write((short)flags);
        writer.Write((short)method);
        writer.Write(0L);
        writer.Write(frameLength);
        writer.Write(size);
        writer.Write((short)name.Length);
        writer.Write((short)4);
        writer.Write(name.ToCharArray());
        writer.Write(0);
        writer.Write(frame, 0, frameLength);
        int directory = (int)memory.Position;
        writer.Write(0x02014B50u);
        // In the central entry both version fields are 20. With zip64 the sizes and the local
        // offset become all-ones, and a 28-byte extra field carries them instead.
        writer.Write(0x00140014);
        writer.Write((short)flags);
        writer.Write((short)method);
        writer.Write(0L);
        writer.Write(zip64 ? -1 : frameLength);
        writer.Write(zip64 ? -1 : size);
        writer.Write((short)name.Length);
        writer.Write((short)(zip64 ? 28 : 0));
        // Eight zero bytes and a zero short cover comment length, start disk and the two attribute
        // fields, before the local header offset.
        writer.Write(0L);
        writer.Write((short)0);
        writer.Write(zip64 ? -1 : 0);
        writer.Write(name.ToCharArray());
        if (zip64)
        {
            // The Zip64 extra field has id 1 and 24 bytes: uncompressed size, compressed size,
            // then local header offset.
            writer.Write((short)1);
            writer.Write((short)24);
            writer.Write((long)size);
            writer.Write((long)frameLength);
            writer.Write(0L);
        }
        int directorySize = (int)memory.Position - directory;
        if (zip64)
        {
            // The Zip64 end record has size 44, disk numbers 0, one entry on this disk and in
            // total, then directory size and offset. The locator follows with disk 0, the record's
            // offset and one disk.
            long end64 = memory.Position;
            writer.Write(0x06064B50u);
            writer.Write(44L);
            writer.Write(0x00140014);
            writer.Write(0L);
            writer.Write(1L);
            writer.Write(1L);
            writer.Write((long)directorySize);
            writer.Write((long)directory);
            writer.Write(0x07064B50u);
            writer.Write(0);
            writer.Write(end64);
            writer.Write(1);
        }
        writer.Write(0x06054B50u);
        writer.Write(0);
        // In the classic end record, with zip64 the entry counts, size and offset are all set to
        // their all-ones markers.
        writer.Write(zip64 ? -1 : 0x00010001);
        writer.Write(zip64 ? -1 : directorySize);
        writer.Write(zip64 ? -1 : directory);
        writer.Write((short)comment.Length);
        writer.Write(comment.ToCharArray());
        // Zero padding follows the comment.
        writer.Write(new byte[padding]);
        return memory.ToArray();
    }

    /// <summary>
    /// The entry's text, or the reader's message.
    /// </summary>
    private string Read(byte[] archive, int patch = 0, int value = 0)
    {
        // A patch of 0 means no change, so byte 0 is never patched; a negative position counts
        // back from the end.
        if (patch != 0) archive[patch < 0 ? archive.Length + patch : patch] = (byte)value;
        File.WriteAllBytes(Path.Combine(folder, "Data.p4k"), archive);
        try
        {
            return Encoding.ASCII.GetString(StockLocalization.Read(folder));
        }
        catch (InvalidDataException error)
        {
            return error.Message;
        }
    }

    [Fact]
    public void ReadsTheEntryFromClassicAndZip64Archives()
    {
        // The name matches despite its case and slash direction, and 4096 padding bytes after the
        // accepted comment are tolerated.
        Assert.Equal(Text, Read(P4k(name: @"DATA\LOCALIZATION\ENGLISH\GLOBAL.INI", comment: "CIG", padding: 4096)));
        // Methods 100 and 93 both decode the same zstd frame, and the Zip64 path reads the sizes
        // from the extra field.
        Assert.Equal(Text, Read(P4k(method: 93, zip64: true)));
        Assert.Equal("This installation has no stock English localization file.", Read(P4k(name: Entry.Replace(".ini", ".inf"))));
    }

    [Fact]
    public void TheEndRecordEndsTheFileOrIsFollowedByPaddingAfterACigComment()
    {
        // All zeros contain no end record.
        Assert.Equal(Invalid, Read(new byte[100]));
        // One more padding byte, or padding after a different comment, is refused.
        Assert.Equal(Invalid, Read(P4k(comment: "CIG", padding: 4097)));
        Assert.Equal(Invalid, Read(P4k(comment: "CIX", padding: 1)));
        // Disk numbers of a classic end record.
        Assert.Equal(Invalid, Read(P4k(), -18, 1));
    }

    [Fact]
    public void Zip64RecordsMustDescribeOneDisk()
    {
        // The locator's disk count, then the Zip64 record's per-disk entry count.
        Assert.Equal(Invalid, Read(P4k(zip64: true), -26, 2));
        Assert.Equal(Invalid, Read(P4k(zip64: true), -74, 2));
    }

    [Fact]
    public void MethodFlagsLocalHeaderAndSizeMustAgree()
    {
        const string Format = "This installation uses a different localization archive format.";
        // Another method or a set flag bit is reported as a different format rather than a damaged
        // archive.
        Assert.Equal(Format, Read(P4k(method: 8)));
        Assert.Equal(Format, Read(P4k(flags: 1)));
        // The local header's method, then its name.
        Assert.Equal(Invalid, Read(P4k(), 8, 93));
        Assert.Equal(Invalid, Read(P4k(), 30, 'X'));
        // A declared size one off from the nine decoded bytes is refused.
        Assert.Equal(Invalid, Read(P4k(size: 10)));
        Assert.Equal(Invalid, Read(P4k(size: 8)));
    }
}
