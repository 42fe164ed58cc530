using Rennedex.PowerTools.Components.Tools;

namespace Rennedex.PowerTools.Components.Tools;

/// <summary>
/// Landing page undo/redo command stack. Reused by editor and preview modes.
/// Consolidates duplicated UndoRedoStack classes from LandingPageEditor and LandingPagePreview.
/// </summary>
public class LandingPageUndoRedoStack
{
    private readonly List<ILandingPageCommand> _undoStack = new();
    private readonly List<ILandingPageCommand> _redoStack = new();
    /// <summary>
    /// Caps only the undo list; redo can never grow past it because it is filled solely from undo
    /// entries.
    /// </summary>
    private const int MaxDepth = 100;

    public bool CanUndo => _undoStack.Count > 0;
    public bool CanRedo => _redoStack.Count > 0;
    public int UndoCount => _undoStack.Count;
    public int RedoCount => _redoStack.Count;

    public IReadOnlyList<ILandingPageCommand> UndoHistory => _undoStack;
    public IReadOnlyList<ILandingPageCommand> RedoHistory => _redoStack;

    /// <summary>
    /// Execute a command and push onto undo stack. Clears the redo stack.
    /// </summary>
    public void Execute(ILandingPageCommand command, LandingPageDocument doc)
    {
        // The command runs before it is recorded, so if Execute throws, nothing is pushed and the
        // redo list is left as it was.
        command.Execute(doc);
        _undoStack.Add(command);
        _redoStack.Clear();
        // Trimming happens after the add: with 100 entries, a new one makes 101 and the oldest, at
        // index 0, is dropped.
        if (_undoStack.Count > MaxDepth)
            _undoStack.RemoveAt(0);
    }

    /// <summary>
    /// Push an already-executed command onto the undo stack. Clears the redo stack.
    /// </summary>
    public void Push(ILandingPageCommand command)
    {
        // For commands the caller has already applied; Execute is not called here.
        _undoStack.Add(command);
        _redoStack.Clear();
        if (_undoStack.Count > MaxDepth)
            _undoStack.RemoveAt(0);
    }

    /// <summary>
    /// Undo the last command. Returns the undone command, or null if nothing to undo.
    /// </summary>
    public ILandingPageCommand? Undo(LandingPageDocument doc)
    {
        if (_undoStack.Count == 0) return null;
        var command = _undoStack[^1];
        _undoStack.RemoveAt(_undoStack.Count - 1);
        command.Undo(doc);
        _redoStack.Add(command);
        return command;
    }

    /// <summary>
    /// Redo the last undone command. Returns the redone command, or null if nothing to redo.
    /// </summary>
    public ILandingPageCommand? Redo(LandingPageDocument doc)
    {
        if (_redoStack.Count == 0) return null;
        var command = _redoStack[^1];
        _redoStack.RemoveAt(_redoStack.Count - 1);
        command.Execute(doc);
        _undoStack.Add(command);
        return command;
    }

    /// <summary>
    /// Jump to a specific state in the history.
    /// </summary>
    public void GoToState(int targetIndex, LandingPageDocument doc)
    {
        // States are counted by undo entries: 0 means everything undone, and UndoCount is the
        // current state.
        var currentIndex = _undoStack.Count;
        if (targetIndex == currentIndex) return;

        if (targetIndex < currentIndex)
        {
            while (_undoStack.Count > targetIndex)
                Undo(doc);
        }
        else
        {
            // Also stops when redo runs out, so a target above UndoCount + RedoCount ends at the
            // newest state.
            while (_undoStack.Count < targetIndex && _redoStack.Count > 0)
                Redo(doc);
        }
    }

    public void Clear()
    {
        _undoStack.Clear();
        _redoStack.Clear();
    }
}
