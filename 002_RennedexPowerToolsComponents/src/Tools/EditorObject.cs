using System;

namespace Rennedex.PowerTools.Components.Tools;

public abstract class EditorObject
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public abstract string ObjectType { get; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public double Rotation { get; set; }
    public double SkewX { get; set; }
    public double SkewY { get; set; }
    public double Opacity { get; set; } = 1;
    public bool IsSelected { get; set; }
    public bool IsLocked { get; set; }
    public int ZOrder { get; set; }

    /// <summary>
    /// Hit test: returns true if the point (in document coordinates) is within this object.
    /// Accounts for rotation — transforms point into the object's local space before testing.
    /// </summary>
    public virtual bool ContainsPoint(double px, double py)
    {
        // Below 0.001 degrees the rotation is treated as none, so the cheaper axis-aligned test is
        // used. Points exactly on an edge count as inside.
        if (Math.Abs(Rotation) < 0.001)
        {
            return px >= X && px <= X + Width && py >= Y && py <= Y + Height;
        }

        // Transform point into object's local coordinate space
        var cx = X + Width / 2;
        var cy = Y + Height / 2;
        // Rotation is in degrees. Negating it rotates the point back by the object's angle.
        var rad = -Rotation * Math.PI / 180; // inverse rotation
        var dx = px - cx;
        var dy = py - cy;
        // The offset from the centre is rotated back, then shifted so the local origin is the
        // top-left corner. The test then matches the unrotated box, edges included.
        var localX = Math.Cos(rad) * dx - Math.Sin(rad) * dy + Width / 2;
        var localY = Math.Sin(rad) * dx + Math.Cos(rad) * dy + Height / 2;
        return localX >= 0 && localX <= Width && localY >= 0 && localY <= Height;
    }

    public EditorObjectBounds GetBounds() => new(X, Y, Width, Height, Rotation);
}
