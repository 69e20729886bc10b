/*
 * Tests the language tables in Core: a file with a byte order mark, and a bad plural arg.
 */
using System.Text;
using CalneTo.Core.Languages;

namespace CalneTo.Tests.Core;

/// <summary>LangTable.Load, the call the app's language store makes.</summary>
public sealed class LangTableTests
{
    private static LangTable Load(byte[] de) =>
        LangTable.Load("de", name => name == "de.json" ? new MemoryStream(de) : null);

    /// <summary>A file an editor saved with a BOM is read; a fractional arg empties the table, no crash.</summary>
    [Fact]
    public void Bom_file_loads_and_bad_arg_gives_empty_table()
    {
        var bom = Load([.. Encoding.UTF8.Preamble, .. """{"Hello":"Hallo"}"""u8]);
        var bad = Load("""{"Hello":"Hallo","{0} days":{"arg":1.5,"other":"{0} Tage"}}"""u8.ToArray());

        Assert.Equal("Hallo", bom.T("Hello"));
        Assert.Equal(0, bad.Count);
    }
}
