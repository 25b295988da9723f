/*
 * Shows the samples gathered by the main window as a live OxyPlot chart. A DispatcherTimer drains
 * the owner's live_chart_data list on each tick: the first non-empty batch builds a
 * MainWindowModel, and later batches go to UpdateModel. After a model change the plot is restyled,
 * and one checkbox per series is kept in step with model.Series so the user can hide series. While
 * paused, ticks return early and samples stay in the main window's list. Closing the window stops
 * the timer and clears the owner's live_chart_enable flag.
 */
using torbedex.ViewModels;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System;
using System.ComponentModel;
using System.Windows.Threading;
using PlotLegendPosition = OxyPlot.LegendPosition;
using PlotLegendPlacement = OxyPlot.LegendPlacement;
using PlotLegendOrientation = OxyPlot.LegendOrientation;

namespace torbedex
{
    /// <summary>
    /// Interaction logic for Live_chart.xaml
    /// </summary>
    public partial class Live_chart : System.Windows.Window
    {
        /// <summary>
        /// DispatcherTimer ticks run on the UI thread, so the tick handler can touch controls and
        /// the owner's list directly.
        /// </summary>
        private readonly DispatcherTimer live_timer = new DispatcherTimer();
        /// <summary>
        /// Stays null until the first non-empty batch arrives; ChartModel and every button handler
        /// do nothing before then.
        /// </summary>
        private MainWindowModel viewModel;
        private bool paused;
        /// <summary>
        /// Set while code changes checkboxes, so ParameterVisibility_Changed ignores the
        /// Checked/Unchecked events that code raises.
        /// </summary>
        private bool refreshingSelectors;
        /// <summary>
        /// Maps each series object, by reference, to the checkbox shown for it in parameter_list.
        /// </summary>
        private readonly Dictionary<OxyPlot.Series.Series, System.Windows.Controls.CheckBox> selectors =
            new Dictionary<OxyPlot.Series.Series, System.Windows.Controls.CheckBox>();
        //** Constructor, basically when the graph opens up
        public Live_chart(int interval)
        {
            InitializeComponent();
            // Intervals below one second are raised to one; for example, 0 or -5 gives a 1 s
            // refresh.
            int refreshSeconds = Math.Max(1, interval);
            live_timer.Interval = TimeSpan.FromSeconds(refreshSeconds);
            live_timer.Tick += dispatcherTimer_Tick;
            txt_refresh.Text = $"Refresh: {refreshSeconds} s";
            live_timer.Start();
        }

        // Takes the new samples collected by the main window and shoots them to the chart.
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // A paused tick consumes nothing, so samples keep building up in the owner's list
            // until resume.
            if (paused) return;

            // Only a MainWindow main window supplies data; otherwise the tick is skipped.
            if (!(Application.Current.MainWindow is MainWindow owner))
            {
                return;
            }

            if (viewModel == null)
            {
                if (owner.live_chart_data.Count == 0)
                {
                    return;
                }

                try
                {
                    // The buffer is copied before building the model and cleared only after
                    // construction succeeds. If construction throws, the samples stay in the
                    // buffer and the next tick retries them.
                    viewModel = new MainWindowModel(owner.live_chart_data.ToList());
                    DataContext = viewModel;
                    ApplyProfessionalPlotStyle();
                    owner.live_chart_data.Clear();
                }
                catch (Exception ex)
                {
                    txt_status.Text = "Chart initialization error: " + ex.Message;
                    return;
                }
            }
            else if (owner.live_chart_data.Count > 0)
            {
                // Here the batch is removed from the buffer before UpdateModel runs, so a batch
                // whose update throws is not offered again.
                List<Measurement> items = owner.live_chart_data.ToList();
                owner.live_chart_data.Clear();

                try
                {
                    viewModel.UpdateModel(items);
                    // Styling is reapplied after every update, so any series or axes then in the
                    // model also get the palette and axis settings.
                    ApplyProfessionalPlotStyle();
                }
                catch (Exception ex)
                {
                    txt_status.Text = "Chart update error: " + ex.Message;
                    return;
                }
            }

            // Runs on every unpaused tick once the model exists, even when no new samples arrived,
            // but not on a tick whose update failed, so its error text stays until the next one.
            SynchronizeParameterSelectors();
            Plot2.RefreshPlot(true);
        }

        /// <summary>
        /// Does nothing before the model exists. Vertical axes get light horizontal gridlines, and
        /// horizontal axes get none. Because it runs after every update, it overwrites any colours
        /// set elsewhere.
        /// </summary>
        private void ApplyProfessionalPlotStyle()
        {
            PlotModel model = ChartModel;
            if (model == null) return;

            model.Background = OxyColors.White;
            model.TextColor = OxyColor.FromRgb(72, 91, 112);
            model.PlotAreaBorderThickness = new OxyThickness(0);
            ConfigureCompactLegend(model);

            foreach (Axis axis in model.Axes)
            {
                axis.AxislineStyle = LineStyle.None;
                axis.MinorGridlineStyle = LineStyle.None;
                axis.TicklineColor = OxyColor.FromRgb(172, 188, 203);
                if (axis.Position == AxisPosition.Left || axis.Position == AxisPosition.Right)
                {
                    axis.MajorGridlineStyle = LineStyle.Solid;
                    axis.MajorGridlineColor = OxyColor.FromRgb(232, 238, 245);
                }
                else
                {
                    axis.MajorGridlineStyle = LineStyle.None;
                }
                if (axis is DateTimeAxis dateAxis)
                {
                    // Date axes show day, month, hour and minute labels.
                    dateAxis.StringFormat = "dd MMM HH:mm";
                }
            }

            OxyColor[] palette =
            {
                OxyColor.FromRgb(31, 111, 181),
                OxyColor.FromRgb(23, 153, 129),
                OxyColor.FromRgb(216, 133, 43),
                OxyColor.FromRgb(142, 94, 190),
                OxyColor.FromRgb(202, 83, 98),
                OxyColor.FromRgb(89, 127, 151)
            };
            int colorIndex = 0;
            // Only LineSeries take a colour and advance the index, and colours wrap after six: the
            // seventh line series gets the first colour again.
            foreach (OxyPlot.Series.Series item in model.Series)
            {
                if (item is LineSeries line)
                {
                    line.MarkerType = MarkerType.None;
                    line.LineStyle = LineStyle.Solid;
                    line.StrokeThickness = 1.8;
                    line.Color = palette[colorIndex % palette.Length];
                    colorIndex++;
                }
            }
        }

        /// <summary>
        /// Puts a borderless horizontal legend outside the plot area at the top right.
        /// </summary>
        private static void ConfigureCompactLegend(OxyPlot.PlotModel model)
        {
            if (model == null) return;
            model.IsLegendVisible = true;
            model.LegendPlacement = OxyPlot.LegendPlacement.Outside;
            model.LegendPosition = OxyPlot.LegendPosition.TopRight;
            model.LegendOrientation = OxyPlot.LegendOrientation.Horizontal;
            model.LegendBorderThickness = 0;
            model.LegendBackground = OxyPlot.OxyColors.White;
            model.LegendTextColor = OxyPlot.OxyColor.FromRgb(52, 70, 92);
            model.LegendFontSize = 12;
            model.LegendSymbolLength = 24;
        }

        /// <summary>
        /// Null until viewModel exists.
        /// </summary>
        private OxyPlot.PlotModel ChartModel => viewModel?.PlotModel;

        /// <summary>
        /// Removes checkboxes whose series left the model, adds a checked checkbox for each new
        /// series, and makes existing checkboxes match series.IsVisible. An untitled new series is
        /// labelled from the current selector count; with two existing selectors, it becomes
        /// "Parameter 3".
        /// </summary>
        private void SynchronizeParameterSelectors()
        {
            PlotModel model = ChartModel;
            if (model == null) return;

            refreshingSelectors = true;
            try
            {
                List<OxyPlot.Series.Series> current = model.Series.ToList();

                // ToList copies the keys first, because removing from selectors while enumerating
                // its Keys would throw.
                foreach (OxyPlot.Series.Series removed in selectors.Keys.Where(s => !current.Contains(s)).ToList())
                {
                    parameter_list.Children.Remove(selectors[removed]);
                    selectors.Remove(removed);
                }

                foreach (OxyPlot.Series.Series series in current)
                {
                    if (!selectors.TryGetValue(series, out System.Windows.Controls.CheckBox check))
                    {
                        check = new System.Windows.Controls.CheckBox
                        {
                            Content = string.IsNullOrWhiteSpace(series.Title)
                                ? "Parameter " + (selectors.Count + 1)
                                : series.Title,
                            IsChecked = true,
                            Tag = series,
                            ToolTip = series.Title
                        };
                        // A newly seen series is always made visible, to match its checked box.
                        series.IsVisible = true;
                        check.Checked += ParameterVisibility_Changed;
                        check.Unchecked += ParameterVisibility_Changed;
                        selectors.Add(series, check);
                        parameter_list.Children.Add(check);
                    }
                    else
                    {
                        // Copies the model's visibility into the checkbox; the guard flag keeps
                        // this from feeding back into the handler.
                        check.IsChecked = series.IsVisible;
                    }
                }

                UpdateSelectionStatus();
            }
            finally { refreshingSelectors = false; }
        }

        /// <summary>
        /// Finds the series by reference to the checkbox Tag. If the model no longer holds that
        /// series, nothing changes.
        /// </summary>
        private void ParameterVisibility_Changed(object sender, RoutedEventArgs e)
        {
            if (refreshingSelectors) return;
            if (!(sender is System.Windows.Controls.CheckBox check) || ChartModel == null) return;
            OxyPlot.Series.Series series = ChartModel.Series.FirstOrDefault(s => ReferenceEquals(s, check.Tag));
            if (series == null) return;
            // A null IsChecked counts as hidden.
            series.IsVisible = check.IsChecked == true;
            UpdateSelectionStatus();
            Plot2.RefreshPlot(true);
        }

        /// <summary>
        /// Changes every tracked checkbox under the guard, so the per-checkbox handler does not
        /// redraw once per series; the status and plot are then refreshed once. A checkbox is
        /// updated even when its series is no longer in the model.
        /// </summary>
        private void SetAllVisible(bool visible)
        {
            refreshingSelectors = true;
            try
            {
                foreach (KeyValuePair<OxyPlot.Series.Series, System.Windows.Controls.CheckBox> item in selectors)
                {
                    OxyPlot.Series.Series series = ChartModel?.Series.FirstOrDefault(s => ReferenceEquals(s, item.Key));
                    if (series != null) series.IsVisible = visible;
                    item.Value.IsChecked = visible;
                }
            }
            finally { refreshingSelectors = false; }
            UpdateSelectionStatus();
            Plot2.RefreshPlot(true);
        }

        private void ShowAll_Click(object sender, RoutedEventArgs e) => SetAllVisible(true);
        private void HideAll_Click(object sender, RoutedEventArgs e) => SetAllVisible(false);

        private void UpdateSelectionStatus()
        {
            // Counts only series that have a checkbox; 0 before the model exists.
            int visibleCount = ChartModel?.Series.Count(s => s.IsVisible && selectors.ContainsKey(s)) ?? 0;
            txt_selected.Text = visibleCount + " of " + selectors.Count + " visible";
            txt_status.Text = paused
                ? "Chart paused · " + visibleCount + " visible parameters"
                : "Live monitoring · " + visibleCount + " visible parameters · " + live_timer.Interval.TotalSeconds + " s refresh";
        }

        /// <summary>
        /// Toggles pause without stopping the timer, which keeps ticking but returns early on each
        /// tick.
        /// </summary>
        private void PauseChart_Click(object sender, RoutedEventArgs e)
        {
            paused = !paused;
            btn_pause.Content = paused ? "Resume Chart" : "Pause Chart";
            txt_refresh.Text = paused ? "Chart paused" : "Refresh: " + live_timer.Interval.TotalSeconds + " s";
            UpdateSelectionStatus();
        }

        private void ResetZoom_Click(object sender, RoutedEventArgs e)
        {
            PlotModel model = ChartModel;
            if (model == null) return;
            // Returns every axis to automatic range, undoing any zoom or pan.
            foreach (Axis axis in model.Axes)
                axis.Reset();
            Plot2.RefreshPlot(true);
        }

        private void ClearChart_Click(object sender, RoutedEventArgs e)
        {
            PlotModel model = ChartModel;
            if (model == null) return;
            // Removes only the plotted points of line series; the series and their checkboxes
            // remain.
            foreach (LineSeries series in model.Series.OfType<LineSeries>())
                series.Points.Clear();
            Plot2.RefreshPlot(true);
            txt_status.Text = "Plotted data cleared · collecting new samples";
        }

        private void SavePng_Click(object sender, RoutedEventArgs e)
        {
            if (ChartModel == null) return;
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "PNG image|*.png",
                DefaultExt = ".png",
                FileName = "Zaldatro_LiveChart.png"
            };
            if (dialog.ShowDialog(this) != true) return;
            try
            {
                // Exports at 1600 by 900 pixels and 96 dpi on a white background; export errors
                // are shown instead of thrown.
                OxyPlot.Wpf.PngExporter.Export(ChartModel, dialog.FileName, 1600, 900, OxyColors.White, 96);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Chart export error",
                                MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Stopping and unhooking the timer prevents ticks from touching the owner after the
            // window has closed.
            live_timer.Stop();
            live_timer.Tick -= dispatcherTimer_Tick;

            if (Application.Current.MainWindow is MainWindow owner)
            {
                // Tells the main window through its live_chart_enable flag that the chart is gone.
                owner.live_chart_enable = false;
            }
        }
    }
}
