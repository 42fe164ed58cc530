/*
 * Implements undoable edits to an EditorDocument as command objects, each with an Execute that
 * applies a change and an Undo that reverses it. Commands that target a layer or object by Guid id
 * look it up again on each call and do nothing when it is missing; ReplaceLayerObjectsCommand and
 * ReorderLayerCommand address layers by index instead. Commands holding old and new values set
 * absolute states, not deltas, so a redo after an undo lands on exactly the new values. Commands
 * that capture state during Execute, such as removal indexes or old object lists, need Execute to
 * run before Undo.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rennedex.PowerTools.Components.Tools
{
    /// <summary>
    /// Adds an EditorObject to a specific layer. Undo removes it; redo adds it back.
    /// </summary>
    public class AddObjectCommand : IEditorCommand
    {
        private readonly EditorObject _object;
        private readonly Guid _layerId;

        public string Description => $"Add {_object.ObjectType}";

        public AddObjectCommand(EditorObject obj, Guid layerId)
        {
            _object = obj;
            _layerId = layerId;
        }

        /// <summary>
        /// The layer is found by id on every call rather than held, so if no layer has _layerId
        /// both Execute and Undo do nothing. Executing twice without an Undo adds the same object
        /// reference twice.
        /// </summary>
        public void Execute(EditorDocument doc)
        {
            var layer = doc.Layers.FirstOrDefault(l => l.Id == _layerId);
            layer?.Objects.Add(_object);
        }

        /// <summary>
        /// List.Remove drops only the first matching entry and returns false without error if the
        /// object is no longer there.
        /// </summary>
        public void Undo(EditorDocument doc)
        {
            var layer = doc.Layers.FirstOrDefault(l => l.Id == _layerId);
            layer?.Objects.Remove(_object);
        }
    }

    /// <summary>
    /// Removes an EditorObject from its layer. Undo inserts it back at its original index.
    /// </summary>
    public class RemoveObjectCommand : IEditorCommand
    {
        private readonly EditorObject _object;
        private readonly Guid _layerId;
        /// <summary>
        /// Written by Execute and read by Undo; it stays 0 until Execute has found the layer.
        /// </summary>
        private int _index;

        public string Description => $"Remove {_object.ObjectType}";

        public RemoveObjectCommand(EditorObject obj, Guid layerId)
        {
            _object = obj;
            _layerId = layerId;
        }

        public void Execute(EditorDocument doc)
        {
            var layer = doc.Layers.FirstOrDefault(l => l.Id == _layerId);
            if (layer == null) return;
            // The position is taken before removal so Undo can put the object back where it was;
            // IndexOf gives -1 if the object is not in the layer.
            _index = layer.Objects.IndexOf(_object);
            layer.Objects.Remove(_object);
        }

        public void Undo(EditorDocument doc)
        {
            var layer = doc.Layers.FirstOrDefault(l => l.Id == _layerId);
            if (layer == null) return;
            // An index equal to Count is allowed because Insert there appends. If the layer has
            // since shrunk, for example removed from index 3 with only 2 objects now left, the
            // object is appended instead of throwing.
            if (_index >= 0 && _index <= layer.Objects.Count)
                layer.Objects.Insert(_index, _object);
            else
                layer.Objects.Add(_object);
        }
    }

    /// <summary>
    /// Moves an EditorObject to a new position. Stores old and new X/Y.
    /// </summary>
    public class MoveObjectCommand : IEditorCommand
    {
        private readonly Guid _objectId;
        private readonly double _oldX, _oldY;
        private readonly double _newX, _newY;

        public string Description => "Move object";

        public MoveObjectCommand(Guid objectId, double oldX, double oldY, double newX, double newY)
        {
            _objectId = objectId;
            _oldX = oldX; _oldY = oldY;
            _newX = newX; _newY = newY;
        }

        /// <summary>
        /// Assigns the stored absolute coordinates rather than adding a delta, so repeated Execute
        /// calls leave the object at the same place.
        /// </summary>
        public void Execute(EditorDocument doc)
        {
            var obj = FindObject(doc);
            if (obj != null) { obj.X = _newX; obj.Y = _newY; }
        }

        public void Undo(EditorDocument doc)
        {
            var obj = FindObject(doc);
            if (obj != null) { obj.X = _oldX; obj.Y = _oldY; }
        }

        /// <summary>
        /// Flattens every layer's objects and takes the first with a matching id, so the object is
        /// still found if it now sits on another layer; null when none matches.
        /// </summary>
        private EditorObject? FindObject(EditorDocument doc)
            => doc.Layers.SelectMany(l => l.Objects).FirstOrDefault(o => o.Id == _objectId);
    }

    /// <summary>
    /// Resizes an EditorObject. Stores old and new X/Y/Width/Height.
    /// </summary>
    public class ResizeObjectCommand : IEditorCommand
    {
        private readonly Guid _objectId;
        private readonly double _oldX, _oldY, _oldW, _oldH;
        private readonly double _newX, _newY, _newW, _newH;

        public string Description => "Resize object";

        public ResizeObjectCommand(Guid objectId,
            double oldX, double oldY, double oldW, double oldH,
            double newX, double newY, double newW, double newH)
        {
            _objectId = objectId;
            _oldX = oldX; _oldY = oldY; _oldW = oldW; _oldH = oldH;
            _newX = newX; _newY = newY; _newW = newW; _newH = newH;
        }

        /// <summary>
        /// Position and size are set together, so a resize that also moved the origin is reversed
        /// in one step.
        /// </summary>
        public void Execute(EditorDocument doc)
        {
            var obj = FindObject(doc);
            if (obj != null) { obj.X = _newX; obj.Y = _newY; obj.Width = _newW; obj.Height = _newH; }
        }

        public void Undo(EditorDocument doc)
        {
            var obj = FindObject(doc);
            if (obj != null) { obj.X = _oldX; obj.Y = _oldY; obj.Width = _oldW; obj.Height = _oldH; }
        }

        private EditorObject? FindObject(EditorDocument doc)
            => doc.Layers.SelectMany(l => l.Objects).FirstOrDefault(o => o.Id == _objectId);
    }

    /// <summary>
    /// Changes an EditorObject's rotation angle.
    /// </summary>
    public class RotateObjectCommand : IEditorCommand
    {
        private readonly Guid _objectId;
        private readonly double _oldRotation;
        private readonly double _newRotation;

        public string Description => "Rotate object";

        public RotateObjectCommand(Guid objectId, double oldRotation, double newRotation)
        {
            _objectId = objectId;
            _oldRotation = oldRotation;
            _newRotation = newRotation;
        }

        public void Execute(EditorDocument doc)
        {
            // The angle is written as given; nothing here wraps it into a range, so 370 stays 370.
            var obj = doc.Layers.SelectMany(l => l.Objects).FirstOrDefault(o => o.Id == _objectId);
            if (obj != null) obj.Rotation = _newRotation;
        }

        public void Undo(EditorDocument doc)
        {
            var obj = doc.Layers.SelectMany(l => l.Objects).FirstOrDefault(o => o.Id == _objectId);
            if (obj != null) obj.Rotation = _oldRotation;
        }
    }

    /// <summary>
    /// Changes a specific property on an EditorObject (e.g. text content, fill color, band width).
    /// </summary>
    public class ModifyPropertyCommand<T> : IEditorCommand
    {
        private readonly Guid _objectId;
        private readonly string _propertyName;
        private readonly T _oldValue;
        private readonly T _newValue;
        /// <summary>
        /// _setter performs the change; _propertyName only builds Description, so the name shown in
        /// history need not match the member the setter writes.
        /// </summary>
        private readonly Action<EditorObject, T> _setter;

        public string Description => $"Change {_propertyName}";

        public ModifyPropertyCommand(Guid objectId, string propertyName, T oldValue, T newValue,
            Action<EditorObject, T> setter)
        {
            _objectId = objectId;
            _propertyName = propertyName;
            _oldValue = oldValue;
            _newValue = newValue;
            _setter = setter;
        }

        public void Execute(EditorDocument doc)
        {
            var obj = doc.Layers.SelectMany(l => l.Objects).FirstOrDefault(o => o.Id == _objectId);
            if (obj != null) _setter(obj, _newValue);
        }

        public void Undo(EditorDocument doc)
        {
            var obj = doc.Layers.SelectMany(l => l.Objects).FirstOrDefault(o => o.Id == _objectId);
            if (obj != null) _setter(obj, _oldValue);
        }
    }

    /// <summary>
    /// Adds a new layer to the document. Undo removes it.
    /// </summary>
    public class AddLayerCommand : IEditorCommand
    {
        private readonly EditorLayer _layer;
        /// <summary>
        /// Remembers which layer was active before the add so Undo can restore it.
        /// </summary>
        private int _prevActiveIndex;

        public string Description => "Add layer";

        public AddLayerCommand(EditorLayer layer)
        {
            _layer = layer;
        }

        public void Execute(EditorDocument doc)
        {
            _prevActiveIndex = doc.ActiveLayerIndex;
            doc.Layers.Add(_layer);
            // The new layer is appended last and becomes the active one.
            doc.ActiveLayerIndex = doc.Layers.Count - 1;
        }

        public void Undo(EditorDocument doc)
        {
            doc.Layers.Remove(_layer);
            // Clamps the restored index to the last layer: with a remembered index of 2 and only 2
            // layers left, Math.Min(2, 1) selects index 1.
            doc.ActiveLayerIndex = Math.Min(_prevActiveIndex, doc.Layers.Count - 1);
        }
    }

    /// <summary>
    /// Removes a layer from the document. Undo restores it at its original index.
    /// </summary>
    public class RemoveLayerCommand : IEditorCommand
    {
        private readonly Guid _layerId;
        private EditorLayer? _removedLayer;
        private int _removedIndex;
        private int _prevActiveIndex;

        public string Description => "Remove layer";

        public RemoveLayerCommand(Guid layerId)
        {
            _layerId = layerId;
        }

        public void Execute(EditorDocument doc)
        {
            // Refuses to remove the last remaining layer; nothing is recorded then, so an Undo of
            // this fresh command does nothing because _removedLayer stays null.
            if (doc.Layers.Count <= 1) return;
            _prevActiveIndex = doc.ActiveLayerIndex;
            _removedLayer = doc.Layers.FirstOrDefault(l => l.Id == _layerId);
            if (_removedLayer == null) return;
            _removedIndex = doc.Layers.IndexOf(_removedLayer);
            doc.Layers.Remove(_removedLayer);
            // With layers A, B, C and C active at index 2, removing A at index 0 shifts C to index
            // 1, so the active index drops to 1 and C stays active. Removing C itself leaves 2 not
            // less than 2, and the clamp below sets it to 1.
            if (_removedIndex < doc.ActiveLayerIndex)
                doc.ActiveLayerIndex--;
            if (doc.ActiveLayerIndex >= doc.Layers.Count)
                doc.ActiveLayerIndex = doc.Layers.Count - 1;
        }

        public void Undo(EditorDocument doc)
        {
            if (_removedLayer == null) return;
            // Reinserts at the recorded position, then restores the active index from before the
            // removal.
            doc.Layers.Insert(_removedIndex, _removedLayer);
            doc.ActiveLayerIndex = _prevActiveIndex;
        }
    }

    /// <summary>
    /// Reorders layers by index.
    /// </summary>
    public class ReorderLayerCommand : IEditorCommand
    {
        private readonly int _fromIndex;
        private readonly int _toIndex;

        public string Description => "Reorder layers";

        public ReorderLayerCommand(int fromIndex, int toIndex)
        {
            _fromIndex = fromIndex;
            _toIndex = toIndex;
        }

        /// <summary>
        /// Works on positions, not layer ids; Undo calls MoveLayer with the two indexes swapped.
        /// </summary>
        public void Execute(EditorDocument doc) => doc.MoveLayer(_fromIndex, _toIndex);

        public void Undo(EditorDocument doc) => doc.MoveLayer(_toIndex, _fromIndex);
    }

    /// <summary>
    /// Changes preset options on a layer (e.g. gradient colors, bevel settings).
    /// </summary>
    public class PresetOptionCommand : IEditorCommand
    {
        private readonly Guid _layerId;
        private readonly Dictionary<string, object> _oldOptions;
        private readonly Dictionary<string, object> _newOptions;

        public string Description { get; }

        public PresetOptionCommand(Guid layerId, string description, Dictionary<string, object> oldOptions, Dictionary<string, object> newOptions)
        {
            _layerId = layerId;
            Description = description;
            // Both dictionaries are copied at construction, so later changes to the caller's
            // dictionaries do not alter what Execute and Undo apply. The copies are shallow: the
            // option values themselves are shared.
            _oldOptions = new Dictionary<string, object>(oldOptions);
            _newOptions = new Dictionary<string, object>(newOptions);
        }

        public void Execute(EditorDocument doc)
        {
            var layer = doc.Layers.FirstOrDefault(l => l.Id == _layerId);
            // Each apply gives the layer a new copy, so edits to the layer's PresetOptions never
            // reach the stored snapshots and repeated undo and redo restore the same contents.
            if (layer != null) layer.PresetOptions = new Dictionary<string, object>(_newOptions);
        }

        public void Undo(EditorDocument doc)
        {
            var layer = doc.Layers.FirstOrDefault(l => l.Id == _layerId);
            if (layer != null) layer.PresetOptions = new Dictionary<string, object>(_oldOptions);
        }
    }

    /// <summary>Universal command for any preset property on a layer.</summary>
    public class PresetPropertyCommand : IEditorCommand
    {
        private readonly Guid _layerId;
        private readonly string _propertyName;
        private readonly object _oldValue;
        private readonly object _newValue;
        /// <summary>
        /// Values travel as object, so the setter has to cast them to the type the layer property
        /// expects.
        /// </summary>
        private readonly Action<EditorLayer, object> _setter;

        public string Description { get; }

        public PresetPropertyCommand(Guid layerId, string description, string propertyName, object oldValue, object newValue, Action<EditorLayer, object> setter)
        {
            _layerId = layerId;
            Description = description;
            _propertyName = propertyName;
            _oldValue = oldValue;
            _newValue = newValue;
            _setter = setter;
        }

        public void Execute(EditorDocument doc)
        {
            var layer = doc.Layers.FirstOrDefault(l => l.Id == _layerId);
            if (layer != null) _setter(layer, _newValue);
        }

        public void Undo(EditorDocument doc)
        {
            var layer = doc.Layers.FirstOrDefault(l => l.Id == _layerId);
            if (layer != null) _setter(layer, _oldValue);
        }
    }

    /// <summary>Moves a layer's mask image (background image positioning).</summary>
    public class MaskOffsetCommand : IEditorCommand
    {
        private readonly Guid _layerId;
        private readonly double _oldOffsetX, _oldOffsetY;
        private readonly double _newOffsetX, _newOffsetY;

        public string Description => "Move mask";

        public MaskOffsetCommand(Guid layerId, double oldX, double oldY, double newX, double newY)
        {
            _layerId = layerId;
            _oldOffsetX = oldX; _oldOffsetY = oldY;
            _newOffsetX = newX; _newOffsetY = newY;
        }

        public void Execute(EditorDocument doc)
        {
            var layer = doc.Layers.FirstOrDefault(l => l.Id == _layerId);
            // Absolute offsets again, so undo and redo each land on a fixed pair of values.
            if (layer != null) { layer.MaskOffsetX = _newOffsetX; layer.MaskOffsetY = _newOffsetY; }
        }

        public void Undo(EditorDocument doc)
        {
            var layer = doc.Layers.FirstOrDefault(l => l.Id == _layerId);
            if (layer != null) { layer.MaskOffsetX = _oldOffsetX; layer.MaskOffsetY = _oldOffsetY; }
        }
    }

    /// <summary>Replaces all objects on a layer (e.g. declarative template sync).</summary>
    public class ReplaceLayerObjectsCommand : IEditorCommand
    {
        /// <summary>
        /// Targets the layer at this position, not by id, so if layers are reordered between
        /// Execute and Undo the old objects go back into whichever layer then sits at that index.
        /// </summary>
        private readonly int _layerIndex;
        private readonly List<EditorObject> _newObjects;
        private List<EditorObject>? _oldObjects;

        public string Description { get; }

        public ReplaceLayerObjectsCommand(int layerIndex, List<EditorObject> newObjects, string description)
        {
            _layerIndex = layerIndex;
            _newObjects = newObjects;
            Description = description;
        }

        public void Execute(EditorDocument doc)
        {
            if (_layerIndex < 0 || _layerIndex >= doc.Layers.Count) return;
            var layer = doc.Layers[_layerIndex];
            // Snapshots the current list before clearing; the copy holds the same object
            // references, so changes later made to those objects are not reversed by Undo.
            _oldObjects = new List<EditorObject>(layer.Objects);
            layer.Objects.Clear();
            // AddRange copies the entries of _newObjects into the layer, so the layer and this
            // command do not share one list.
            layer.Objects.AddRange(_newObjects);
        }

        public void Undo(EditorDocument doc)
        {
            // Without a prior successful Execute, _oldObjects is null and Undo does nothing.
            if (_oldObjects == null || _layerIndex < 0 || _layerIndex >= doc.Layers.Count) return;
            var layer = doc.Layers[_layerIndex];
            layer.Objects.Clear();
            layer.Objects.AddRange(_oldObjects);
        }
    }
}
