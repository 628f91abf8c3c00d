/*
 * Tests undo and redo in CommandManager. Its execute, undo, redo and clear are called on the type
 * itself, so its history is shared between tests, and each test calls clear first. A private
 * command adds an entry to a Cue on execute and removes it on undo, so each assertion can read the
 * history from the cue's contents.
 */
using Xunit;

namespace Supertitle.Tests
{
    public class CommandManagerTests
    {
        /// <summary>
        /// Undo relies on Cue.Remove finding the same entry instance that execute added.
        /// </summary>
        private class AddEntryCommand : CommandManager.UndoableCommand
        {
            private readonly Cue cue;
            private readonly CueEntry cueEntry;

            public AddEntryCommand(Cue cue, CueEntry cueEntry)
            {
                this.cue = cue;
                this.cueEntry = cueEntry;
            }

            public override void execute()
            {
                cue.Add(cueEntry);
            }

            public override void undo()
            {
                cue.Remove(cueEntry);
            }
        }

        [Fact]
        public void undoTakesAnAddedEntryOutAndRedoPutsItBack()
        {
            CommandManager.clear();
            Cue cue = new Cue();
            CueEntryText first = new CueEntryText(), second = new CueEntryText();

            CommandManager.execute(new AddEntryCommand(cue, first));
            CommandManager.execute(new AddEntryCommand(cue, second));
            Assert.Equal(new CueEntry[] { first, second }, cue);

            CommandManager.undo();
            Assert.Equal(new CueEntry[] { first }, cue);

            CommandManager.redo();
            Assert.Equal(new CueEntry[] { first, second }, cue);
            // Redo re-adds the entry through Cue.Add, which gives it its 1-based position again.
            Assert.Equal(2, second.index);

            // Only two commands ran, so the third undo must find nothing to undo and leave the cue
            // unchanged.
            CommandManager.undo();
            CommandManager.undo();
            CommandManager.undo();
            Assert.Empty(cue);

            CommandManager.redo();
            Assert.Equal(new CueEntry[] { first }, cue);
        }

        [Fact]
        public void aNewCommandAfterAnUndoLeavesNothingToRedo()
        {
            CommandManager.clear();
            Cue cue = new Cue();
            CueEntryText first = new CueEntryText(), second = new CueEntryText();

            CommandManager.execute(new AddEntryCommand(cue, first));
            CommandManager.undo();
            CommandManager.execute(new AddEntryCommand(cue, second));
            // The redo has to do nothing, because executing a new command dropped the undone add
            // of first.
            CommandManager.redo();
            Assert.Equal(new CueEntry[] { second }, cue);
        }
    }
}
