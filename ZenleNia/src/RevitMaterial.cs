using Autodesk.Revit.DB;

namespace ZenleNia
{
  public class RevitMaterial
  {
    public string Name { get; set; }
    public System.Drawing.Color Color { get; private set; }

    public RevitMaterial(string name, Color color, int transparency)
    {
      // Revit uses '0' for 100% opaque and higher values more transparent.
      // Conversely, C# uses '0' for 100% transparent and higher values are
      // less so. We therefore invert Revit's value first
      int alpha = ((transparency) < 255) ? (255 - transparency) : 0;

      // An invalid Revit colour becomes Color.Empty, so its name-based fallback in InitialName is
      // the empty colour's name.
      this.Color = toSystemColor(alpha, color);
      InitialName(name);

    }
    
    public RevitMaterial(string name, byte r, byte g, byte b, int transparency)
    {
      // Revit uses '0' for 100% opaque and higher values more transparent.
      // Conversely, C# uses '0' for 100% transparent and higher values are
      // less so. We therefore invert Revit's value first
      int alpha = ((transparency) < 255) ? (255 - transparency) : 0;
      this.Color = System.Drawing.Color.FromArgb(alpha, r, g, b);
      InitialName(name);
    }

    public void InitialName(string name)
    {
      this.Name = name;

      // An empty material name -- sometimes seen with Revit version 2013 and
      // later -- is invalid. If we receive an empty name, we'll use its color
      // as the name.
      if (string.IsNullOrEmpty(this.Name))
        this.Name = this.Color.Name;
    }

    private static System.Drawing.Color toSystemColor(int alpha, Autodesk.Revit.DB.Color color)
    {
      if (color.IsValid)
        return
          System.Drawing.Color.FromArgb(
            alpha, color.Red, color.Green, color.Blue);
      else
        return System.Drawing.Color.Empty;
    }
  }
}
