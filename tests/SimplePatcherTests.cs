/*
 * Builds small Unity serialized files in memory, then checks that SimplePatcher replaces a string
 * and moves the objects after it, and that it refuses files it cannot patch. It also checks that
 * an English XML yields a translated copy and that an embedded bundle is written or refused. Each
 * test works in its own temporary folder.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SimpleFriend.Models;
using SimpleFriend.Services;
using Xunit;

namespace SimpleFriend.Tests;

public class SimplePatcherTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets a fresh folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// Key is set to the original, as UnifiedConfig does.
    /// </summary>
    private static List<CsvReader.TranslationEntry> Translations(params (string Original, string Translated)[] pairs) =>
        pairs.Select(p => new CsvReader.TranslationEntry { Key = p.Original, Original = p.Original, Translated = p.Translated }).ToList();

    /// <summary>
    /// An int32 byte length, the UTF-8 bytes, then zeros up to a multiple of 4: "Start" gives 4 + 5
    /// + 3 = 12 bytes.
    /// </summary>
    private static byte[] UnityString(string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        return BitConverter.GetBytes(bytes.Length).Concat(bytes).Concat(new byte[(4 - bytes.Length % 4) % 4]).ToArray();
    }

    /// <summary>
    /// A serialized file by the layout in shared/unity-serialized-file.md, with one MonoBehaviour
    /// type (type tree on) and the given objects. Returns where each object's byteStart stands.
    /// </summary>
    private static (byte[] File, int[] StartFields) BuildAssets(int version, params byte[][] objects)
    {
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        // The header is left as zeros and filled in at the end, once the sizes are known.
        writer.Write(new byte[version >= 22 ? 48 : 20]);
        // The version text is null-terminated, because TryReadLayout reads up to the zero byte.
        writer.Write(Encoding.ASCII.GetBytes("2021.3.16f1\0"));
        // An int32 that TryReadLayout skips, followed by type tree on and a type count of one.
        writer.Write(19);
        writer.Write((byte)1);
        writer.Write(1);
        // Class 114 makes the reader skip 32 bytes of ids, which the next zeros provide.
        writer.Write(114);
        writer.Write((byte)0);
        writer.Write((short)0);
        writer.Write(new byte[32]);
        // One node and a 4-byte string buffer, so the node's bytes plus 4 are written as zeros.
        writer.Write(1);
        writer.Write(4);
        writer.Write(new byte[(version >= 19 ? 32 : 24) + 4]);
        // Version 21 and later expect one more count, here zero.
        if (version >= 21)
            writer.Write(0);
        writer.Write(objects.Length);
        var startFields = new int[objects.Length];
        long start = 0;
        for (int i = 0; i < objects.Length; i++)
        {
            // Entries are aligned to 4 from the file start, as the reader aligns them.
            writer.Write(new byte[(4 - stream.Length % 4) % 4]);
            writer.Write(i + 1L);
            // Recorded so the test can read byteStart back; byteSize follows it.
            startFields[i] = (int)stream.Length;
            if (version >= 22) writer.Write(start); else writer.Write((uint)start);
            writer.Write((uint)objects[i].Length);
            writer.Write(0);
            // Starts use the same 8-byte spacing that the patcher writes.
            start = (start + objects[i].Length + 7) & ~7L;
        }
        // An int32 after the object table, which the reader never reads.
        writer.Write(0);
        int metadataSize = (int)stream.Length - (version >= 22 ? 48 : 20);
        // Pads the metadata to a multiple of 16; dataOffset is where the objects begin.
        writer.Write(new byte[(16 - stream.Length % 16) % 16]);
        long dataOffset = stream.Length;
        foreach (var obj in objects)
        {
            // Each object is placed at its byteStart, counted from dataOffset.
            writer.Write(new byte[(8 - (stream.Length - dataOffset) % 8) % 8]);
            writer.Write(obj);
        }

        var file = stream.ToArray();
        // Header fields are written big-endian; byte 16 stays 0.
        BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(8), (uint)version);
        if (version >= 22)
        {
            BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(20), (uint)metadataSize);
            BinaryPrimitives.WriteInt64BigEndian(file.AsSpan(24), file.Length);
            BinaryPrimitives.WriteInt64BigEndian(file.AsSpan(32), dataOffset);
        }
        else
        {
            BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(0), (uint)metadataSize);
            BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(4), (uint)file.Length);
            BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(12), (uint)dataOffset);
        }
        return (file, startFields);
    }

    [Theory]
    [InlineData(21)]
    [InlineData(22)]
    public void PatchesAStringOfAnAssetsFileAndMovesTheObjectsAfterIt(int version)
    {
        // The first object is an int 7, the string "Start" and an int 9, 20 bytes in all; only the
        // 5 at offset 4 equals an original's byte count.
        var first = new byte[] { 7, 0, 0, 0 }.Concat(UnityString("Start")).Concat(new byte[] { 9, 0, 0, 0 }).ToArray();
        // The second object ends with an int 5, which equals the length of "Start", but 4 + 5
        // bytes do not fit there, so nothing is replaced.
        var second = UnityString("Quit").Concat(new byte[] { 5, 0, 0, 0 }).ToArray();
        var (original, startFields) = BuildAssets(version, first, second);
        var path = Path.Combine(_folder, "resources.assets");
        File.WriteAllBytes(path, original);
        var patcher = new SimplePatcher();
        var log = new List<string>();
        double progress = 0;
        patcher.OnLog += log.Add;
        patcher.OnProgress += p => progress = p;

        // "Začít hru teď" is 16 UTF-8 bytes, so the first object grows from 20 to 4 + 4 + 16 + 4 =
        // 28 bytes.
        bool success = patcher.PatchAssets(path, Translations(("Start", "Začít hru teď")), new InstallConfig { Format = "assets" });

        var patched = File.ReadAllBytes(path);
        // byteSize follows byteStart, which is 8 bytes from version 22 and 4 bytes before.
        int sizeField = startFields[0] + (version >= 22 ? 8 : 4);
        long dataOffset = version >= 22 ? BinaryPrimitives.ReadInt64BigEndian(patched.AsSpan(32)) : BinaryPrimitives.ReadUInt32BigEndian(patched.AsSpan(12));
        long fileSize = version >= 22 ? BinaryPrimitives.ReadInt64BigEndian(patched.AsSpan(24)) : BinaryPrimitives.ReadUInt32BigEndian(patched.AsSpan(4));
        long Start(int i) => version >= 22 ? BitConverter.ToInt64(patched, startFields[i]) : BitConverter.ToUInt32(patched, startFields[i]);
        var expectedFirst = new byte[] { 7, 0, 0, 0 }.Concat(UnityString("Začít hru teď")).Concat(new byte[] { 9, 0, 0, 0 }).ToArray();

        Assert.True(success);
        Assert.Equal(100, progress);
        Assert.Contains("Nahrazeno 1 textů", log);
        Assert.Equal(patched.Length, fileSize);
        Assert.Equal(expectedFirst.Length, BitConverter.ToInt32(patched, sizeField));
        Assert.Equal(expectedFirst, patched.Skip((int)(dataOffset + Start(0))).Take(expectedFirst.Length));
        // The second object moves from (20+7)&~7 = 24 to (28+7)&~7 = 32.
        Assert.Equal((expectedFirst.Length + 7) & ~7, Start(1));
        // Its bytes are unchanged and end the file, since no padding follows the last object.
        Assert.Equal(second, patched.Skip((int)(dataOffset + Start(1))));
    }

    [Fact]
    public void RefusesFilesItCannotPatch()
    {
        var notAssets = Path.Combine(_folder, "readme.assets");
        // Plain text is not a serialized file, so the patch must be refused.
        File.WriteAllText(notAssets, "Toto není serializovaný soubor Unity, jen obyčejný text.");
        var nothingMatches = Path.Combine(_folder, "level0.assets");
        var (original, _) = BuildAssets(22, UnityString("Quit"));
        File.WriteAllBytes(nothingMatches, original);
        var patcher = new SimplePatcher();
        var config = new InstallConfig { Format = "assets" };

        Assert.False(patcher.PatchAssets(notAssets, Translations(("Start", "Začít")), config));
        // "Start" is absent from this file, so the call returns false and the bytes stay as built.
        Assert.False(patcher.PatchAssets(nothingMatches, Translations(("Start", "Začít")), config));
        Assert.Equal(original, File.ReadAllBytes(nothingMatches));
    }

    [Fact]
    public void CreatesTheCzechXmlFromTheEnglishOne()
    {
        File.WriteAllText(Path.Combine(_folder, "Lang_English.xml"),
            "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<lang>\n  <t id=\"1\">New game</t>\n  <t id=\"2\">Options</t>\n  <t id=\"3\">Credits</t>\n</lang>");
        var target = Path.Combine(_folder, "Lang_Czech.xml");

        // The upper-case format checks that format matching ignores case; the target is a new file
        // beside Lang_English.xml.
        bool success = new SimplePatcher().PatchAssets(target,
            Translations(("New game", "Nová hra"), ("Options", "Nastavení")), new InstallConfig { Format = "XML" });

        Assert.True(success);
        var xml = File.ReadAllText(target, Encoding.UTF8);
        Assert.Contains("<t id=\"1\">Nová hra</t>", xml);
        Assert.Contains("<t id=\"2\">Nastavení</t>", xml);
        // A leaf without a translation keeps its English text.
        Assert.Contains("<t id=\"3\">Credits</t>", xml);
    }

    [Fact]
    public void WritesTheEmbeddedBundleAndFailsWithoutOne()
    {
        var target = Path.Combine(_folder, "data.unity3d");
        File.WriteAllBytes(target, new byte[] { 1, 2, 3 });
        var content = new byte[] { 0x55, 0x6E, 0x69, 0x74, 0x79, 0x46, 0x53, 0 };
        var patcher = new SimplePatcher();

        // Format bundle_v6 overwrites the 3-byte file with the decoded content.
        Assert.True(patcher.PatchAssets(target, new(), new InstallConfig { Format = "bundle_v6", Bundle = Convert.ToBase64String(content) }));
        Assert.Equal(content, File.ReadAllBytes(target));
        // Without a Bundle the call fails, and the previous content stays.
        Assert.False(patcher.PatchAssets(target, new(), new InstallConfig { Format = "bundle" }));
        Assert.Equal(content, File.ReadAllBytes(target));
    }
}
