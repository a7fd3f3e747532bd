/*
 * Parses a delimited text file into translation entries. ReadTranslations decodes the file with
 * the configured encoding and hands the text to ParseRows, which splits it into rows of fields and
 * handles quotes. It then drops the header and any row that is too short or has an empty
 * translation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SimpleFriend.Models;

namespace SimpleFriend.Services;

/// <summary>
/// Reads the translation CSV of a legacy config.
/// </summary>
public class CsvReader
{
    /// <summary>
    /// SimplePatcher matches by Original only; UnifiedConfig fills Key with the same text as
    /// Original.
    /// </summary>
    public class TranslationEntry
    {
        public string Key { get; set; } = "";
        public string Original { get; set; } = "";
        public string Translated { get; set; } = "";
    }

    /// <summary>
    /// Reads the rows that have every configured column and a translation. A missing file throws.
    /// </summary>
    public List<TranslationEntry> ReadTranslations(string path, TranslationConfig config)
    {
        // Encoding.GetEncoding throws for a name it does not know, before the file is read.
        var text = File.ReadAllText(path, Encoding.GetEncoding(config.Encoding));
        // The highest configured index plus one: with key 0, original 1 and translated 2, a row
        // needs 3 fields, so the indexing below never runs past a row.
        int columnsNeeded = Math.Max(config.KeyColumn, Math.Max(config.OriginalColumn, config.TranslatedColumn)) + 1;

        // Skip runs before the filter, so with HasHeader the first parsed row is dropped whatever
        // it holds; a blank line parses as one empty field and fails the count.
        return ParseRows(text, config.Delimiter)
            .Skip(config.HasHeader ? 1 : 0)
            .Where(row => row.Count >= columnsNeeded && row[config.TranslatedColumn].Length > 0)
            .Select(row => new TranslationEntry
            {
                Key = row[config.KeyColumn],
                Original = row[config.OriginalColumn],
                Translated = row[config.TranslatedColumn]
            })
            .ToList();
    }

    /// <summary>
    /// Splits the text into rows of fields. A double-quoted field may hold the delimiter, a line
    /// break and a doubled quote, which stands for one quote.
    /// </summary>
    private static List<List<string>> ParseRows(string text, string delimiter)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var field = new StringBuilder();
        bool inQuotes = false;

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (inQuotes)
            {
                // Inside quotes, only a doubled quote stays as text: "Say ""hi""" gives Say "hi".
                // A single quote closes the quotes, and the field goes on until a delimiter or
                // line break.
                if (c != '"')
                    field.Append(c);
                else if (i + 1 < text.Length && text[i + 1] == '"')
                    field.Append(text[++i]);
                else
                    inQuotes = false;
            }
            else if (c == '"')
            {
                // The quote itself is not stored, and a quote opens quoting even in the middle of
                // a field.
                inQuotes = true;
            }
            else if (string.CompareOrdinal(text, i, delimiter, 0, delimiter.Length) == 0)
            {
                row.Add(field.ToString());
                field.Clear();
                // The delimiter may be several characters long, so the index moves past all of
                // them.
                i += delimiter.Length - 1;
            }
            else if (c == '\r' || c == '\n')
            {
                // CRLF counts as one line break, so Windows files give no empty rows between
                // lines.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                    i++;
                row.Add(field.ToString());
                field.Clear();
                rows.Add(row);
                row = new List<string>();
            }
            else
            {
                field.Append(c);
            }
        }

        // Text without a final line break still yields its last row; text that ends in a break
        // adds nothing more.
        if (field.Length > 0 || row.Count > 0)
        {
            row.Add(field.ToString());
            rows.Add(row);
        }
        return rows;
    }
}
