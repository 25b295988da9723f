// A stand-in for the library OxyPlot.Wpf, which no registry here serves: PNG export that hands
// the drawing to OxyPlot.Core's SvgExporter and the Svg package's rasteriser.
using System.Drawing;
using System.IO;
using Svg;

namespace OxyPlot.Wpf
{
    public static class PngExporter
    {
        public static void Export(IPlotModel model, Stream stream, int width, int height, OxyColor background, double resolution = 96)
        {
            // The Svg renderer ignores dominant-baseline, so SvgExporter shifts the text itself.
            string svg = SvgExporter.ExportToString(model, width, height, false, null, true);
            SvgDocument document = SvgDocument.FromSvg<SvgDocument>(svg);
            float scale = (float)(resolution / 96);
            using (var bitmap = new Bitmap((int)(width * scale), (int)(height * scale)))
            {
                bitmap.SetResolution((float)resolution, (float)resolution);
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.FromArgb(background.A, background.R, background.G, background.B));
                    graphics.ScaleTransform(scale, scale);
                    document.Draw(graphics);
                }
                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
            }
        }

        public static void Export(IPlotModel model, string fileName, int width, int height, OxyColor background, double resolution = 96)
        {
            using (FileStream stream = File.Create(fileName))
                Export(model, stream, width, height, background, resolution);
        }
    }
}
