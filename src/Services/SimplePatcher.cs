/*
 * Writes translations into a game file, chosen by the config's format: XML language files, whole
 * bundles decoded from base64, or, by default, Unity serialized files. For serialized files,
 * TryReadLayout parses the header and object table, and ReplaceStrings rewrites each object's
 * length-prefixed strings. PatchSerializedFile then lays the objects out again and updates their
 * offsets, sizes and the file size. The XML and serialized paths return false without writing when
 * no text matched, and every path reports through OnLog and OnProgress.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using SimpleFriend.Models;

namespace SimpleFriend.Services;

/// <summary>
/// Installs translations into a game's files: Unity serialized files (.assets) patched in place,
/// XML language files, and bundles embedded in the config.
/// </summary>
public class SimplePatcher
{
    /// <summary>A log line for the user. Raised on the thread that runs the install.</summary>
    public event Action<string>? OnLog;

    /// <summary>Progress from 0 to 100. Raised on the thread that runs the install.</summary>
    public event Action<double>? OnProgress;

    /// <summary>
    /// One entry of the object table: Start and Size come from the file, while NewStart and NewSize
    /// are filled in as the data area is rebuilt.
    /// </summary>
    private sealed class ObjectEntry
    {
        public long Start;
        public uint Size;
        /// <summary>Where byteStart and byteSize stand in the object table.</summary>
        public int StartField, SizeField;
        /// <summary>
        /// Offset from the start of the data area, which is how byteStart is stored.
        /// </summary>
        public long NewStart;
        public int NewSize;
    }

    public bool PatchAssets(string path, List<CsvReader.TranslationEntry> translations, InstallConfig config)
    {
        // The format is compared in lower case, so "XML" works; any other value, including an
        // empty one, goes to the serialized-file patcher.
        switch (config.Format.ToLowerInvariant())
        {
            case "xml":
                return PatchXml(path, translations);
            case "bundle":
            case "bundle_v6":
                return ReplaceBundle(path, config.Bundle);
            default:
                return PatchSerializedFile(path, translations);
        }
    }

    private bool PatchSerializedFile(string path, List<CsvReader.TranslationEntry> translations)
    {
        var file = File.ReadAllBytes(path);
        if (!TryReadLayout(file, out bool version22, out long dataOffset, out var objects))
        {
            OnLog?.Invoke("ERROR: " + Path.GetFileName(path) + " není podporovaný Unity soubor (.assets)");
            return false;
        }

        var replacements = ToReplacements(translations);
        // Byte lengths of all originals, so ReplaceStrings can pass over a position without
        // decoding when its int32 cannot be one of them.
        var lengths = replacements.Keys.Select(Encoding.UTF8.GetByteCount).ToHashSet();
        OnLog?.Invoke($"Patchuji {Path.GetFileName(path)} ({objects.Count} objektů)...");

        // The data area is rewritten with the objects in their old order, each start aligned to 8.
        var data = new MemoryStream();
        int replaced = 0;
        // Sorting by old start keeps the original order in the rebuilt area even when the table
        // lists the objects differently.
        var ordered = objects.OrderBy(o => o.Start).ToList();
        for (int i = 0; i < ordered.Count; i++)
        {
            var obj = ordered[i];
            // checked makes an offset beyond the int range throw OverflowException instead of
            // wrapping; TryReadLayout has already ensured that the slice lies inside the file.
            var bytes = file.AsSpan(checked((int)(dataOffset + obj.Start)), (int)obj.Size).ToArray();
            bytes = ReplaceStrings(bytes, replacements, lengths, ref replaced);
            // The first object starts at 0, and each later one is padded to the next multiple of
            // 8: an object ending at 28 is followed by one at 32.
            while (data.Length % 8 != 0)
                data.WriteByte(0);
            obj.NewStart = data.Length;
            obj.NewSize = bytes.Length;
            data.Write(bytes);
            // Progress counts objects, so it reaches 100 here even when nothing is replaced.
            OnProgress?.Invoke((i + 1) * 100.0 / ordered.Count);
        }

        // Returning before the write leaves the file untouched when no string matched.
        if (replaced == 0)
        {
            OnLog?.Invoke("Žádný text z překladu nebyl v souboru nalezen");
            return false;
        }

        // Everything before dataOffset is copied unchanged, so StartField and SizeField, recorded
        // in the old file, still point at the table entries in the result. Only object bytes and
        // zero padding make up the new data area; any other bytes of the old one are not carried
        // over.
        var result = new byte[dataOffset + data.Length];
        Array.Copy(file, result, dataOffset);
        data.ToArray().CopyTo(result, dataOffset);
        foreach (var obj in objects)
        {
            // From version 22, byteStart is an int64; before that it is a uint32, and NewStart is
            // narrowed to fit.
            if (version22)
                BinaryPrimitives.WriteInt64LittleEndian(result.AsSpan(obj.StartField), obj.NewStart);
            else
                BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(obj.StartField), (uint)obj.NewStart);
            BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(obj.SizeField), (uint)obj.NewSize);
        }
        // The header's file size must match the real length, as TryReadLayout requires on the next
        // read.
        if (version22)
            BinaryPrimitives.WriteInt64BigEndian(result.AsSpan(24), result.Length);
        else
            BinaryPrimitives.WriteUInt32BigEndian(result.AsSpan(4), (uint)result.Length);

        File.WriteAllBytes(path, result);
        OnLog?.Invoke($"Nahrazeno {replaced} textů");
        OnProgress?.Invoke(100);
        return true;
    }

    /// <summary>
    /// Reads the header and the object table of a serialized file (format 17 and later, with
    /// little-endian metadata). False for any other file.
    /// </summary>
    private static bool TryReadLayout(byte[] file, out bool version22, out long dataOffset, out List<ObjectEntry> objects)
    {
        // The outs are set first so that every false return leaves them defined.
        version22 = false;
        dataOffset = 0;
        objects = new List<ObjectEntry>();
        // 48 bytes is the largest header read here, the version 22 layout.
        if (file.Length < 48)
            return false;

        uint version = BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(8));
        version22 = version >= 22;
        // The header is big-endian. From version 22, the file size and data offset are int64
        // values at 24 and 32; before that, they are uint32 values at 4 and 12.
        long fileSize = version22 ? BinaryPrimitives.ReadInt64BigEndian(file.AsSpan(24)) : BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(4));
        dataOffset = version22 ? BinaryPrimitives.ReadInt64BigEndian(file.AsSpan(32)) : BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(12));
        // Rejects versions below 17, a size field that disagrees with the real length, a nonzero
        // byte 16, and a data offset past the end.
        if (version < 17 || fileSize != file.Length || file[16] != 0 || dataOffset > file.Length)
            return false;

        // Reads that run past the end throw EndOfStreamException, which the catch below turns into
        // false.
        try
        {
            using var reader = new BinaryReader(new MemoryStream(file));
            // Metadata starts right after the header: at 48 for version 22, at 20 before that.
            reader.BaseStream.Position = version22 ? 48 : 20;
            while (reader.ReadByte() != 0) { } // Unity version string
            reader.ReadInt32(); // target platform
            bool typeTree = reader.ReadByte() != 0;

            int typeCount = reader.ReadInt32();
            for (int i = 0; i < typeCount; i++)
            {
                int classId = reader.ReadInt32();
                reader.ReadByte(); // isStrippedType
                reader.ReadInt16(); // scriptTypeIndex
                Skip(reader, classId == 114 ? 32 : 16); // script id, type hash
                if (typeTree)
                {
                    // Type trees are skipped, not parsed: each node is 32 bytes from version 19
                    // and 24 bytes before, followed by the string buffer; version 21 adds an int32
                    // count of 4-byte entries.
                    int nodeCount = reader.ReadInt32();
                    int stringBufferSize = reader.ReadInt32();
                    Skip(reader, (long)nodeCount * (version >= 19 ? 32 : 24) + stringBufferSize);
                    if (version >= 21)
                        Skip(reader, 4L * reader.ReadInt32());
                }
            }

            int objectCount = reader.ReadInt32();
            for (int i = 0; i < objectCount; i++)
            {
                // Each table entry starts on a 4-byte boundary counted from the file start:
                // position 41 rounds up to 44.
                reader.BaseStream.Position = (reader.BaseStream.Position + 3) & ~3L;
                reader.ReadInt64(); // pathID
                // Positions are recorded before reading so that PatchSerializedFile can overwrite
                // these exact fields.
                var obj = new ObjectEntry { StartField = (int)reader.BaseStream.Position };
                obj.Start = version22 ? reader.ReadInt64() : reader.ReadUInt32();
                obj.SizeField = (int)reader.BaseStream.Position;
                obj.Size = reader.ReadUInt32();
                reader.ReadInt32(); // typeID
                // The object must lie inside the file, so the slice in PatchSerializedFile cannot
                // run past it.
                if (obj.Start < 0 || dataOffset + obj.Start + obj.Size > file.Length)
                    return false;
                objects.Add(obj);
            }
            // Whatever follows the object table is not read.
            return true;
        }
        catch (EndOfStreamException)
        {
            return false;
        }
    }

    /// <summary>
    /// Throws EndOfStreamException, as the reader does, for a negative or out-of-range count, so a
    /// corrupt size ends in the same false result.
    /// </summary>
    private static void Skip(BinaryReader reader, long count)
    {
        if (count < 0 || reader.BaseStream.Position + count > reader.BaseStream.Length)
            throw new EndOfStreamException();
        reader.BaseStream.Position += count;
    }

    /// <summary>
    /// Replaces every string of the object whose whole text is an original. A string is an int32
    /// length on a multiple of 4 from the object's start, the UTF-8 bytes and zero padding to the
    /// next multiple of 4.
    /// </summary>
    private static byte[] ReplaceStrings(byte[] obj, Dictionary<string, string> replacements, HashSet<int> lengths, ref int replaced)
    {
        var output = new MemoryStream();
        int copied = 0;
        int pos = 0;
        // A length is tried at every 4-byte step. A match needs the length to be an original's
        // byte count, to fit inside the object, and to decode to exactly an original.
        while (pos + 4 <= obj.Length)
        {
            int length = BinaryPrimitives.ReadInt32LittleEndian(obj.AsSpan(pos));
            if (lengths.Contains(length) && length <= obj.Length - pos - 4
                && replacements.TryGetValue(Encoding.UTF8.GetString(obj, pos + 4, length), out var translated))
            {
                // Copies the untouched bytes since the last replacement before writing the new
                // string.
                output.Write(obj, copied, pos - copied);
                var bytes = Encoding.UTF8.GetBytes(translated);
                output.Write(BitConverter.GetBytes(bytes.Length));
                output.Write(bytes);
                // Pads the new string to a multiple of 4 counted from the object's start, just as
                // its length prefix stood on such a multiple.
                while (output.Length % 4 != 0)
                    output.WriteByte(0);
                // Scanning resumes after the old string's padding: "Start" at 4 ends at
                // (4+4+5+3)&~3 = 16. Math.Min keeps the position inside an object whose last
                // padding is cut off.
                pos = copied = Math.Min((pos + 4 + length + 3) & ~3, obj.Length);
                replaced++;
            }
            else
            {
                // Non-matching positions move on by 4, so a string inside data that did not match
                // is still found.
                pos += 4;
            }
        }
        // Copies the rest; when nothing matched, the output equals the input.
        output.Write(obj, copied, obj.Length - copied);
        return output.ToArray();
    }

    /// <summary>
    /// Writes a copy of the first Lang_English*.xml beside the path, with every element whose whole
    /// text is an original translated, to the path.
    /// </summary>
    private bool PatchXml(string path, List<CsvReader.TranslationEntry> translations)
    {
        var directory = Path.GetDirectoryName(path)!;
        // GetFiles order decides which English file is used when several match.
        var source = Directory.Exists(directory) ? Directory.GetFiles(directory, "Lang_English*.xml").FirstOrDefault() : null;
        if (source == null)
        {
            OnLog?.Invoke("ERROR: Zdrojový XML soubor nenalezen v " + directory);
            return false;
        }

        var replacements = ToReplacements(translations);
        // PreserveWhitespace keeps the source's layout in the written copy.
        var document = XDocument.Load(source, LoadOptions.PreserveWhitespace);
        int replaced = 0;
        // Only leaf elements are compared, by their whole text; an element with child elements is
        // never matched.
        foreach (var element in document.Descendants().Where(e => !e.HasElements))
        {
            if (replacements.TryGetValue(element.Value, out var translated))
            {
                element.Value = translated;
                replaced++;
            }
        }

        // Nothing is written when no element matched, so a missing target stays missing.
        if (replaced == 0)
        {
            OnLog?.Invoke("Žádný text z překladu nebyl v " + Path.GetFileName(source) + " nalezen");
            return false;
        }

        // Writes UTF-8 without a byte order mark and overwrites the target if it exists.
        using (var writer = XmlWriter.Create(path, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
        {
            document.Save(writer);
        }
        OnLog?.Invoke($"Nahrazeno {replaced} textů, vytvořen {Path.GetFileName(path)}");
        OnProgress?.Invoke(100);
        return true;
    }

    /// <summary>
    /// Overwrites the target with the base64 content embedded in the config.
    /// </summary>
    private bool ReplaceBundle(string path, string? bundle)
    {
        if (string.IsNullOrEmpty(bundle))
        {
            OnLog?.Invoke("ERROR: Config neobsahuje bundle");
            return false;
        }

        // Invalid base64 throws FormatException before the target is touched.
        var bytes = Convert.FromBase64String(bundle);
        File.WriteAllBytes(path, bytes);
        OnLog?.Invoke($"Bundle nahrazen: {Path.GetFileName(path)} ({bytes.Length} bajtů)");
        OnProgress?.Invoke(100);
        return true;
    }

    private static Dictionary<string, string> ToReplacements(List<CsvReader.TranslationEntry> translations)
    {
        var replacements = new Dictionary<string, string>();
        // Empty originals are skipped, and when an original appears twice, its first translation
        // wins.
        foreach (var entry in translations.Where(t => t.Original.Length > 0))
            replacements.TryAdd(entry.Original, entry.Translated);
        return replacements;
    }
}
