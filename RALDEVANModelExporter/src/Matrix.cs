using System;

/// <summary>
/// A 4x4 transform kept as 16 doubles in column-major order, the order in which
/// RALDEVANModelExporter hands transforms to the native exporter.
/// </summary>
public class Matrix
{
    private readonly double[] values;

    public Matrix(double[] columnMajor)
    {
        values = (double[])columnMajor.Clone();
    }

    public double[] AsDoubleArray()
    {
        return (double[])values.Clone();
    }

    /// <summary>
    /// A counterclockwise rotation about the Z axis, seen from above.
    /// </summary>
    public static Matrix CreateRotationZ(double radians)
    {
        double c = Math.Cos(radians);
        double s = Math.Sin(radians);
        return new Matrix(new double[] { c, s, 0, 0, -s, c, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });
    }
}
