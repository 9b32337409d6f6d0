/*
 * Checks, without starting the program, how NoteView turns release notes into a title and items,
 * how Engine.Size writes byte counts and how Look.Day writes dates.
 */
using System.Linq;
using Xunit;

// The rules the window and the messages rest on.
public class Rules
{
    static NoteView View(string text, int version = 3)
    {
        return new NoteView(new Note { Version = version, Text = text });
    }

    [Fact]
    public void TheFirstLineIsAHeadingOnlyWhenItNamesARelease()
    {
        // This first line names version 3, so its text after the dash becomes the capitalized
        // title and leaves the items. A first line with Patch 7 inside other words stays an item.
        var v = View("Patch 3 - winter roads\r\nMore snow.");
        Assert.Equal("Winter roads", v.Title);
        Assert.Equal(new[] { "More snow." }, v.Items.Select(i => i.Value));
        Assert.Equal("What's new", View("Release 3\nMore snow.").Title);
        Assert.Single(View("Big Patch 7 today\nMore snow.", 7).Items);
        v = View("Winter roads - more snow\nMore ice.");
        Assert.Equal("What's new", v.Title);
        Assert.Equal(2, v.Items.Count);
    }

    [Fact]
    public void OnlyBulletsTakeALabelOfAtMost56CharactersWithoutAFullStop()
    {
        string label56 = new string('a', 56), label57 = new string('a', 57);
        var items = View("- Travel: the pass is open\n* Plain bullet\nNote: a plain line\n- v1.2: fixed\n"
                         + "- " + label56 + ": fits\n- " + label57 + ": too long").Items;
        // Only Travel and the 56-character label get a key. The * bullet has no colon, Note: isn't
        // a bullet, v1.2 holds a full stop and 57 characters is one too many.
        Assert.Equal(new string[] { "Travel", null, null, null, label56, null }, items.Select(i => i.Key));
        Assert.Equal("The pass is open", items[0].Value);
        Assert.Equal("Plain bullet", items[1].Value);
        Assert.Equal("Note: a plain line", items[2].Value);
        Assert.Equal("v1.2: fixed", items[3].Value);
    }

    [Fact]
    public void ThePreviewIsTheFirstItemsLabelOrText()
    {
        Assert.Equal("Travel", View("Patch 3 - Roads\n- Travel: open").Preview);
        Assert.Equal("More snow.", View("More snow.\n- Travel: open").Preview);
        var empty = View(null);
        Assert.Equal("", empty.Preview);
        Assert.Empty(empty.Items);
    }

    [Fact]
    public void SizesRoundToWholeMegabytesThenOneDecimalGigabyte()
    {
        // 1572864 bytes is 1.5 × 1048576 and rounds to 2 MB, 1610612736 bytes is 1.5 × 1073741824,
        // and even 1000 bytes shows as 1 MB.
        Assert.Equal("1 MB", Engine.Size(1000));
        Assert.Equal("2 MB", Engine.Size(1572864));
        Assert.Equal("1.5 GB", Engine.Size(1610612736));
    }

    [Fact]
    public void OnlyAnIsoDateIsWrittenOut()
    {
        Assert.Equal("1 Dec 2026", Look.Day("2026-12-01"));
        Assert.Equal("01.12.2026", Look.Day("01.12.2026"));
    }
}
