using System.Collections.Generic;

namespace Supertitle {
    public class CommandManager {
        public abstract class Command {
            public abstract void execute();
        }
        public abstract class UndoableCommand : Command {
           public  abstract void undo();
        }

        /// <summary>
        /// Both stacks are static, so one history is shared across the whole program.
        /// </summary>
        private static Stack<Command> undoStack = new Stack<Command>();
        private static Stack<Command> redoStack = new Stack<Command>();
        public static void execute(Command cmd)
        {
            cmd.execute();
            // Only undoable commands are stored, so the casts in undo and redo always succeed. A
            // new one drops what was undone, which no longer fits the list.
            if (cmd is UndoableCommand)
            {
                undoStack.Push(cmd);
                redoStack.Clear();
            }
        }
        public static void undo()
        {
            if(undoStack.Count > 0)
            {
                UndoableCommand cmd = (UndoableCommand)undoStack.Pop();
                cmd.undo();
                // Redo calls execute again, so a command's execute must be safe to run a second
                // time after undo.
                redoStack.Push(cmd);
            }
        }
        public static void redo()
        {
            if (redoStack.Count > 0)
            {
                UndoableCommand cmd = (UndoableCommand)redoStack.Pop();
                cmd.execute();
                undoStack.Push(cmd);
            }
        }
        public static void clear()
        {
            undoStack.Clear();
            redoStack.Clear();
        }
    }
}
