// Stand-in of the Cairo drawing library the game ships: the few members the add-on's custom draws call. A context keeps the fills made on it; nothing is drawn.
using System.Collections.Generic;

namespace Cairo
{
    public enum FontWeight { Normal, Bold }

    public enum Format { Argb32 }

    public class Surface { }

    public class ImageSurface : Surface
    {
        public readonly int Width, Height;

        public ImageSurface(Format format, int width, int height) { Width = width; Height = height; }
    }

    public class Context
    {
        public record FillRecord(double X, double Y, double W, double H, double[] Rgba);

        public readonly Surface Target;
        public readonly List<FillRecord> Fills = new List<FillRecord>();
        readonly List<(double x, double y, double w, double h)> path = new List<(double, double, double, double)>();
        double[] source = { 0, 0, 0, 1 };

        public Context(Surface target) { Target = target; }

        public void SetSourceRGBA(double r, double g, double b, double a) => source = new[] { r, g, b, a };

        public void Rectangle(double x, double y, double w, double h) => path.Add((x, y, w, h));

        public void Fill()
        {
            foreach (var (x, y, w, h) in path) Fills.Add(new FillRecord(x, y, w, h, source));
            path.Clear();
        }
    }
}
