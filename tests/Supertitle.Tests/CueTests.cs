/*
 * Tests that Cue keeps each entry's index equal to its 1-based position after Add, Insert,
 * RemoveAt and Remove. Add and Insert overwrite an entry's label with its number at that moment,
 * and later shifts do not update the label.
 */
using Supertitle;
using System.Linq;
using Xunit;

namespace Supertitle.Tests
{
    public class CueTests
    {
        private static CueEntryText entry(string label)
        {
            return new CueEntryText() { label = label };
        }

        [Fact]
        public void addInsertAndRemoveKeepEachIndexAtItsPosition()
        {
            Cue cue = new Cue();
            CueEntryText a = entry("a"), b = entry("b"), c = entry("c"), d = entry("d");
            cue.Add(a);
            cue.Add(b);
            cue.Insert(0, c);
            cue.Insert(2, d);
            Assert.Equal(new CueEntry[] { c, a, d, b }, cue);
            // c, a, d, b sit at positions 1 to 4, so indices start at 1, not 0.
            Assert.Equal(new[] { 1, 2, 3, 4 }, cue.Select(e => e.index));

            cue.RemoveAt(0);
            cue.Remove(d);
            Assert.Equal(new CueEntry[] { a, b }, cue);
            Assert.Equal(new[] { 1, 2 }, cue.Select(e => e.index));
        }

        [Fact]
        public void addedAndInsertedEntriesTakeTheirNumberAsLabelWhileOthersKeepTheirs()
        {
            Cue cue = new Cue();
            CueEntryText first = entry("Prologue");
            cue.Add(first);
            cue.Add(entry("Act 1"));
            Assert.Equal(new[] { "1", "2" }, cue.Select(e => e.label));

            cue.Insert(1, entry("Interlude"));
            cue.RemoveAt(0);
            // Interlude was labelled "2" when it was inserted, and Act 1 kept the "2" it got when
            // added. Removing Prologue renumbers both indices but leaves both labels as they were.
            Assert.Equal(new[] { "2", "2" }, cue.Select(e => e.label));
            Assert.Equal(new[] { 1, 2 }, cue.Select(e => e.index));
        }
    }
}
