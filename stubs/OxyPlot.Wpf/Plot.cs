// A stand-in for the library OxyPlot.Wpf, which no registry here serves: a plot control that
// shows its model as the image PngExporter draws, without mouse interaction.
using System.IO;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]

namespace OxyPlot.Wpf
{
    public class Plot : FrameworkElement
    {
        public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(
            "Model", typeof(PlotModel), typeof(Plot),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public PlotModel Model
        {
            get { return (PlotModel)GetValue(ModelProperty); }
            set { SetValue(ModelProperty, value); }
        }

        public PlotModel ActualModel => Model;

        /// <summary>
        /// Draws the model again; the export updates its data each time.
        /// </summary>
        public void RefreshPlot(bool updateData)
        {
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            int width = (int)ActualWidth, height = (int)ActualHeight;
            if (Model == null || width < 1 || height < 1)
                return;

            var stream = new MemoryStream();
            PngExporter.Export(Model, stream, width, height, OxyColors.Transparent, 96);
            stream.Position = 0;
            drawingContext.DrawImage(BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad),
                new Rect(0, 0, width, height));
        }
    }
}
