using System;
using System.Collections.Generic;

namespace Rennedex.PowerTools.Components.Tools
{
    /// <summary>
    /// Tracks the ordered list of commands for undo/redo.
    /// </summary>
    public class UndoRedoStack
    {
        private readonly List<IEditorCommand> _undoStack = new();
        private readonly List<IEditorCommand> _redoStack = new();
        /// <summary>
        /// Once a 101st command is added, the oldest one is dropped and can no longer be undone.
        /// </summary>
        private const int MaxDepth = 100;

        public bool CanUndo => _undoStack.Count > 0;
        public bool CanRedo => _redoStack.Count > 0;
        public int UndoCount => _undoStack.Count;
        public int RedoCount => _redoStack.Count;

        /// <summary>Snapshot of undo history for the history panel.</summary>
        public IReadOnlyList<IEditorCommand> UndoHistory => _undoStack;
        /// <summary>Snapshot of redo history for the history panel.</summary>
        public IReadOnlyList<IEditorCommand> RedoHistory => _redoStack;

        /// <summary>
        /// Executes a command immediately and pushes it onto the undo stack.
        /// Clears any redo history.
        /// </summary>
        public void Execute(IEditorCommand command, EditorDocument doc)
        {
            // The command runs before it is recorded. If Execute throws, the stacks are left
            // unchanged.
            command.Execute(doc);
            _undoStack.Add(command);
            // A new action branches history, so commands that were undone cannot be redone after
            // it.
            _redoStack.Clear();
            if (_undoStack.Count > MaxDepth) _undoStack.RemoveAt(0);
        }

        /// <summary>
        /// Push a command onto the undo stack without executing it
        /// (used when the mutation was already applied directly).
        /// </summary>
        public void Push(IEditorCommand command)
        {
            // The caller must already have applied this change to the document. Undo will later
            // call command.Undo on the state that is current then.
            _undoStack.Add(command);
            _redoStack.Clear();
            if (_undoStack.Count > MaxDepth) _undoStack.RemoveAt(0);
        }

        /// <summary>
        /// Moves the state to targetIndex by executing undo or redo as needed.
        /// </summary>
        public void GoToState(int targetIndex, EditorDocument doc)
        {
            // The position is the number of commands currently applied. Example: with 5 applied, a
            // target of 2 runs Undo three times, and a target of 0 undoes everything.
            int currentIndex = _undoStack.Count;
            if (targetIndex == currentIndex) return;

            if (targetIndex < currentIndex)
            {
                while (_undoStack.Count > targetIndex)
                    Undo(doc);
            }
            else
            {
                // Stops early when redo history runs out, so a target beyond the reachable end
                // settles at the last redoable state.
                while (_undoStack.Count < targetIndex && _redoStack.Count > 0)
                    Redo(doc);
            }
        }

        /// <summary>Undoes the last command and moves it to the redo stack.</summary>
        public IEditorCommand? Undo(EditorDocument doc)
        {
            // An empty undo stack returns null and changes nothing.
            if (_undoStack.Count == 0) return null;
            var command = _undoStack[^1];
            _undoStack.RemoveAt(_undoStack.Count - 1);
            // The command has already left the undo list when its Undo runs. If Undo throws, the
            // command is in neither list.
            command.Undo(doc);
            _redoStack.Add(command);
            return command;
        }

        /// <summary>Redoes the last undone command and moves it back to the undo stack.</summary>
        public IEditorCommand? Redo(EditorDocument doc)
        {
            if (_redoStack.Count == 0) return null;
            var command = _redoStack[^1];
            _redoStack.RemoveAt(_redoStack.Count - 1);
            // No depth trim is needed here. Redo entries only ever came off the undo list, so its
            // count cannot go past MaxDepth.
            command.Execute(doc);
            _undoStack.Add(command);
            return command;
        }

        /// <summary>Clears both stacks.</summary>
        public void Clear()
        {
            _undoStack.Clear();
            _redoStack.Clear();
        }
    }
}
