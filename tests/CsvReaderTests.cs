/*
 * Reads one CSV that covers the parser's edge cases and checks which rows survive.
 */
using System.IO;
using System.Linq;
using SimpleFriend.Models;
using SimpleFriend.Services;
using Xunit;

namespace SimpleFriend.Tests;

public class CsvReaderTests
{
    [Fact]
    public void ReadsQuotedFieldsAndSkipsRowsWithoutTranslation()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "preklad.csv");
        // Rows kept: a quoted comma, doubled quotes with a quoted line break, a CRLF ending, and a
        // last line with no break. Rows dropped: the header, the blank line, the two-field row and
        // the empty translation.
        File.WriteAllText(path,
            "key,original,czech\n" +
            "menu.start,\"Start, now\",\"Začni, hned\"\r\n" +
            "menu.say,\"Say \"\"hi\"\"\",\"Řekni \"\"ahoj\"\"\nhned\"\n" +
            "\n" +
            "short,Only\n" +
            "menu.empty,Empty,\n" +
            "menu.quit,Quit,Konec");
        // The settings that the window uses for legacy CSVs.
        var settings = new TranslationConfig
        {
            HasHeader = true, KeyColumn = 0, OriginalColumn = 1, TranslatedColumn = 2, Delimiter = ",", Encoding = "utf-8"
        };

        var entries = new CsvReader().ReadTranslations(path, settings);

        Assert.Equal(new[]
        {
            ("menu.start", "Start, now", "Začni, hned"),
            ("menu.say", "Say \"hi\"", "Řekni \"ahoj\"\nhned"),
            ("menu.quit", "Quit", "Konec")
        }, entries.Select(e => (e.Key, e.Original, e.Translated)));
        // A missing file throws instead of giving an empty list.
        Assert.Throws<FileNotFoundException>(() => new CsvReader().ReadTranslations(path + ".chybi", settings));
    }
}
