// Stand-in for SixLabors.ImageSharp.Drawing, which is not to be used here: only the members that
// QRCodeService and QRCodeUtility call. SixLabors.Fonts lays the text out, SkiaSharp fills the glyphs.
using System.Numerics;
using SixLabors.Fonts;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using SkiaSharp;

namespace SixLabors.ImageSharp.Drawing.Processing
{
    public class RichTextOptions : TextOptions
    {
        public RichTextOptions(Font font) : base(font)
        {
        }
    }

    public static class DrawingExtensions
    {
        // Paints the whole image in the colour.
        public static IImageProcessingContext Fill(this IImageProcessingContext ctx, Color color)
        {
            Size size = ctx.GetCurrentSize();
            using var paint = new Image<Rgba32>(size.Width, size.Height, color.ToPixel<Rgba32>());
            // Src composition replaces each pixel with the colour, alpha included, where
            // ImageSharp.Drawing's Fill blends it over by default, so only a translucent colour
            // gives a different result.
            return ctx.DrawImage(paint, PixelColorBlendingMode.Normal, PixelAlphaCompositionMode.Src, 1f);
        }

        // Fills the glyph outlines anti-aliased and blends that coverage into the image in the colour.
        public static IImageProcessingContext DrawText(this IImageProcessingContext ctx, RichTextOptions options, string text, Color color)
        {
            Size size = ctx.GetCurrentSize();
            using var path = new SKPath();
            TextRenderer.RenderTextTo(new PathRenderer(path), text, options);

            using var coverage = new SKBitmap(new SKImageInfo(size.Width, size.Height, SKColorType.Alpha8));
            using (var canvas = new SKCanvas(coverage))
            using (var fill = new SKPaint { IsAntialias = true })
            {
                canvas.Clear(SKColors.Transparent);
                canvas.DrawPath(path, fill);
            }

            Rgba32 ink = color.ToPixel<Rgba32>();
            var alpha = coverage.GetPixelSpan();
            using var layer = new Image<Rgba32>(size.Width, size.Height);
            for (int y = 0; y < size.Height; y++)
            {
                for (int x = 0; x < size.Width; x++)
                {
                    layer[x, y] = new Rgba32(ink.R, ink.G, ink.B, (byte)(ink.A * alpha[y * coverage.RowBytes + x] / 255));
                }
            }
            return ctx.DrawImage(layer, 1f);
        }

        // Takes the outlines that Fonts lays out into a SkiaSharp path.
        private class PathRenderer : IGlyphRenderer
        {
            private readonly SKPath Path;

            public PathRenderer(SKPath path)
            {
                Path = path;
            }

            public void MoveTo(Vector2 point) => Path.MoveTo(point.X, point.Y);
            public void LineTo(Vector2 point) => Path.LineTo(point.X, point.Y);
            public void QuadraticBezierTo(Vector2 control, Vector2 point) => Path.QuadTo(control.X, control.Y, point.X, point.Y);
            public void CubicBezierTo(Vector2 control1, Vector2 control2, Vector2 point) => Path.CubicTo(control1.X, control1.Y, control2.X, control2.Y, point.X, point.Y);
            public void EndFigure() => Path.Close();
            public bool BeginGlyph(in FontRectangle bounds, in GlyphRendererParameters parameters) => true;
            /// <summary>
            /// Underline and other decorations are never drawn here, while ImageSharp.Drawing draws
            /// those the options ask for.
            /// </summary>
            public TextDecorations EnabledDecorations() => TextDecorations.None;
            public void BeginFigure() { }
            public void EndGlyph() { }
            public void BeginText(in FontRectangle bounds) { }
            public void EndText() { }
            public void SetDecoration(TextDecorations textDecorations, Vector2 start, Vector2 end, float thickness) { }
        }
    }
}
