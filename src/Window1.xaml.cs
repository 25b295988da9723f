/*
 * Shows the chart built by MainWindowModel for a list of measurements and lets the user pick which
 * series are visible. The constructor builds the model, restyles its axes, series and legend, and
 * refreshes the plot. It then adds one checkbox per series, with the series itself as the Tag.
 * Checkbox events and the show-all, hide-all and zoom-reset buttons change that same PlotModel and
 * refresh Plot1, and export writes it to a PNG. updatingSelectors stops checkbox changes made by
 * code from re-entering the visibility handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using OxyPlot.Wpf;
using OxyPlot;
using torbedex.ViewModels;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace torbedex
{
    /// <summary>
    /// Interaction logic for Window1.xaml
    /// </summary>
    public partial class Window1 : Window
    {
        private readonly MainWindowModel viewModel;
        /// <summary>
        /// Maps each series object to its checkbox so SetAllVisible can keep the boxes in step; it
        /// is cleared and refilled on each BuildParameterSelectors call.
        /// </summary>
        private readonly Dictionary<object, CheckBox> selectors = new Dictionary<object, CheckBox>();
        /// <summary>
        /// True while code sets IsChecked, so ParameterVisibility_Changed ignores the events those
        /// sets raise, and the plot is refreshed once at the end instead of once per box.
        /// </summary>
        private bool updatingSelectors;

        public Window1(List<Measurement> value)
        {
            InitializeComponent();
            viewModel = new MainWindowModel(value);
            DataContext = viewModel;
            // Styling runs after the model exists and before the first refresh, so the first
            // drawing already uses the palette; series added to the model later keep their own
            // colours.
            ApplyProfessionalPlotStyle();
            Plot1.RefreshPlot(true);
            BuildParameterSelectors();
        }

        private void ApplyProfessionalPlotStyle()
        {
            var model = viewModel.PlotModel;
            if (model == null)
                return;

            model.Background = OxyColors.White;
            model.TextColor = OxyColor.FromRgb(72, 91, 112);
            model.PlotAreaBorderThickness = new OxyThickness(0);
            ConfigureCompactLegend(model);

            foreach (var axis in model.Axes)
            {
                axis.AxislineStyle = LineStyle.None;
                axis.MinorGridlineStyle = LineStyle.None;
                axis.TicklineColor = OxyColor.FromRgb(172, 188, 203);
                // Only the vertical value axes get a major grid; the bottom date axis gets none.
                if (axis.Position == AxisPosition.Left || axis.Position == AxisPosition.Right)
                {
                    axis.MajorGridlineStyle = LineStyle.Solid;
                    axis.MajorGridlineColor = OxyColor.FromRgb(232, 238, 245);
                }
                else
                    axis.MajorGridlineStyle = LineStyle.None;

                // Overrides the date format that MainWindowModel set on its date axis.
                if (axis is OxyPlot.Axes.DateTimeAxis dateAxis)
                    dateAxis.StringFormat = "dd MMM HH:mm";
            }

            var palette = new[]
            {
                OxyColor.FromRgb(31, 111, 181), OxyColor.FromRgb(23, 153, 129),
                OxyColor.FromRgb(216, 133, 43), OxyColor.FromRgb(142, 94, 190),
                OxyColor.FromRgb(202, 83, 98), OxyColor.FromRgb(89, 127, 151)
            };

            int colorIndex = 0;
            foreach (var series in model.Series)
            {
                if (series is OxyPlot.Series.LineSeries line)
                {
                    line.MarkerType = MarkerType.None;
                    line.LineStyle = LineStyle.Solid;
                    line.StrokeThickness = 1.8;
                    // Colours cycle through six entries in series order, counting every line
                    // series. Example: the seventh series takes colorIndex 6, and 6 % 6 gives
                    // entry 0 again.
                    line.Color = palette[colorIndex % palette.Length];
                    colorIndex++;
                }
            }
        }

        private static void ConfigureCompactLegend(PlotModel model)
        {
            if (model == null)
                return;

            model.IsLegendVisible = true;
            model.LegendPlacement = LegendPlacement.Outside;
            model.LegendPosition = LegendPosition.TopRight;
            model.LegendOrientation = LegendOrientation.Horizontal;
            model.LegendBorderThickness = 0;
            model.LegendBackground = OxyColors.White;
            model.LegendTextColor = OxyColor.FromRgb(52, 70, 92);
            model.LegendFontSize = 12;
            model.LegendSymbolLength = 24;
        }

        private void BuildParameterSelectors()
        {
            var model = viewModel.PlotModel;
            if (model == null)
            {
                txt_selected.Text = "No chart data";
                txt_status.Text = "No measurement series were created.";
                return;
            }

            // The try-finally resets the flag even if building a checkbox throws, so later clicks
            // are not ignored for good.
            updatingSelectors = true;
            try
            {
                parameter_list.Children.Clear();
                selectors.Clear();
                int index = 0;
                foreach (var series in model.Series)
                {
                    index++;
                    // Recorded historical measurements are shown fully in one enhanced chart.
                    // Chart controls toggle whole EN50544 parameter traces: TVOC, PM2.5, CO2, etc.
                    series.IsVisible = true;
                    // A series with a null or blank title is listed by its 1-based position.
                    // Example: an untitled third series shows as Parameter 3.
                    string name = string.IsNullOrWhiteSpace(series.Title) ? "Parameter " + index : series.Title;
                    var selector = new CheckBox
                    {
                        Content = name,
                        ToolTip = name,
                        IsChecked = true,
                        Tag = series
                    };
                    selector.Checked += ParameterVisibility_Changed;
                    selector.Unchecked += ParameterVisibility_Changed;
                    selectors.Add(series, selector);
                    parameter_list.Children.Add(selector);
                }
            }
            finally
            {
                updatingSelectors = false;
            }

            // The status update and a fresh draw follow once the flag is cleared, since every
            // series was forced visible above.
            UpdateSelectionStatus();
            Plot1.RefreshPlot(true);
        }

        private void ParameterVisibility_Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            if (updatingSelectors)
                return;

            if (!(sender is CheckBox checkBox) || viewModel.PlotModel == null)
                return;

            foreach (var series in viewModel.PlotModel.Series)
            {
                // Series are matched by reference against the Tag set in BuildParameterSelectors,
                // not by title, so two series with equal titles stay distinct.
                if (series == checkBox.Tag)
                {
                    // IsChecked is a nullable bool; anything but true, including null, hides the
                    // series.
                    series.IsVisible = checkBox.IsChecked == true;
                    break;
                }
            }

            UpdateSelectionStatus();
            Plot1.RefreshPlot(true);
        }

        private void SetAllVisible(bool visible)
        {
            if (viewModel.PlotModel == null)
                return;

            updatingSelectors = true;
            try
            {
                foreach (var series in viewModel.PlotModel.Series)
                {
                    // Both the series and its box are set here, keeping them in step without going
                    // through the handler.
                    series.IsVisible = visible;
                    if (selectors.TryGetValue(series, out CheckBox selector))
                        selector.IsChecked = visible;
                }
            }
            finally
            {
                updatingSelectors = false;
            }

            UpdateSelectionStatus();
            Plot1.RefreshPlot(true);
        }

        private void ShowAll_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            SetAllVisible(true);
        }

        private void HideAll_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            SetAllVisible(false);
        }

        private void UpdateSelectionStatus()
        {
            int total = viewModel.PlotModel == null ? 0 : viewModel.PlotModel.Series.Count;
            int visible = viewModel.PlotModel == null ? 0 : viewModel.PlotModel.Series.Count(s => s.IsVisible);
            // Example: with 19 series and 4 hidden, this shows 15 of 19 visible.
            txt_selected.Text = visible.ToString() + " of " + total.ToString() + " visible";
            txt_status.Text = "Recorded data · " + visible.ToString() + " of " + total.ToString() + " parameters displayed";
        }

        private void ResetZoom_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (viewModel.PlotModel == null)
                return;

            // Reset clears each axis's zoom and pan, the date axis included, so the view returns
            // to the automatic data range.
            foreach (var axis in viewModel.PlotModel.Axes)
                axis.Reset();

            Plot1.RefreshPlot(true);
        }

        private void save_chart(object sender, System.Windows.RoutedEventArgs e)
        {
            if (Plot1.ActualModel == null)
                return;

            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "PNG image (*.png)|*.png",
                DefaultExt = ".png",
                FileName = "ZALDATRO_RecordedChart.png"
            };

            // A cancelled or closed dialog returns false or null, and nothing is written.
            if (dialog.ShowDialog(this) != true)
                return;

            try
            {
                // FileMode.Create replaces an existing file of the same name.
                using (var stream = new FileStream(dialog.FileName, FileMode.Create, FileAccess.Write))
                {
                    // The image is always 1600 by 900 pixels at 96 dpi on a white background,
                    // whatever the window size.
                    PngExporter.Export(Plot1.ActualModel, stream, 1600, 900, OxyColors.White, 96);
                }
                System.Windows.MessageBox.Show(this, "Chart saved successfully.", "Save Chart",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Any failure to open or write the file is reported with its message instead of
                // propagating.
                System.Windows.MessageBox.Show(this, ex.Message, "Chart export error",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
    }
}
