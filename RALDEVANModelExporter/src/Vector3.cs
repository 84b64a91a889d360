using System;

public class Vector3
{
    public double X { get; }
    public double Y { get; }
    public double Z { get; }

    public Vector3(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    /// <summary>
    /// Multiplies component by component, as when a point is scaled per axis.
    /// </summary>
    public static Vector3 operator *(Vector3 a, Vector3 b)
    {
        return new Vector3(a.X * b.X, a.Y * b.Y, a.Z * b.Z);
    }

    /// <summary>
    /// The angle of the 2D direction (x, y) from the X axis, in radians.
    /// </summary>
    public static double vector2DtoRadians(double x, double y)
    {
        return Math.Atan2(y, x);
    }
}
