/*
 * Builds an OxyPlot chart model from a list of Measurement rows. Measurement is a flat record, and
 * MainWindowModel reads some of its DisplayName attributes by reflection to title series and axes.
 * The MainWindowModel constructor splits the list in two. Rows with a Sensor_ID go through
 * UpdateModel into one line series per id on a shared left value axis. The remaining rows feed a
 * fixed set of nineteen property series, each paired with a titled value axis added alongside it.
 * A bottom date axis carries time for both kinds, and Window1 restyles the resulting PlotModel and
 * builds its selectors from it.
 */
using System;
using System.Collections.Generic;

using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Wpf;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;


using System.Reflection;
using System.Timers;
using System.Windows;
using System.Windows.Threading;
using System.Net.Sockets;





namespace torbedex
{
    /* Data models   =============================================================================*/
    public class Measurement
    {

        /// <summary>
        /// ID is kept as a string and is not read by the chart code; the Sensor_ID branch keys on
        /// the integer id instead.
        /// </summary>
        [DisplayName("ID")] public string ID { get; set; }
        [DisplayName("Time")] public DateTime Time { get; set; }
        /// <summary>
        /// Timestamp is stored as an unsigned 32-bit value alongside Time; the chart builds its x
        /// values from Time, not from this.
        /// </summary>
        [DisplayName("Timestamp")] public UInt32 Timestamp { get; set; }
        /// <summary>
        /// TVOC is the first EN50544 series and the only one whose display name is fetched before
        /// the loop.
        /// </summary>
        [DisplayName("TVOC")] public double TVOC { get; set; }
        /// <summary>
        /// The display name PM1.0 holds a dot that a property name cannot, so the code looks the
        /// property up as PM1_0 and titles its series and axis PM1.0.
        /// </summary>
        [DisplayName("PM1.0")] public double PM1_0 { get; set; }
        [DisplayName("PM2.5")] public double PM2_5 { get; set; }
        [DisplayName("PM10")] public double PM10 { get; set; }
        /// <summary>
        /// M1 through M6 carry only their property names as display names and are not charted by
        /// MainWindowModel.
        /// </summary>
        [DisplayName("M1")] public double M1 { get; set; }
        [DisplayName("M2")] public double M2 { get; set; }
        [DisplayName("M3")] public double M3 { get; set; }
        [DisplayName("M4")] public double M4 { get; set; }
        [DisplayName("M5")] public double M5 { get; set; }
        [DisplayName("M6")] public double M6 { get; set; }
        /// <summary>
        /// CO2 is the charted value; CO2_ppmv further down is a separate property that no series
        /// reads.
        /// </summary>
        [DisplayName("CO2")] public double CO2 { get; set; }
        [DisplayName("HCHO")] public double HCHO { get; set; }
        /// <summary>
        /// AQI, PM_HUM and PM_TEMP are stored doubles that MainWindowModel does not chart.
        /// </summary>
        [DisplayName("AQI")] public double AQI { get; set; }
        [DisplayName("Temperature")] public double Temperature { get; set; }
        [DisplayName("Humidity")] public double Humidity { get; set; }
        [DisplayName("CO")] public double CO { get; set; }
        [DisplayName("Methane")] public double Methane { get; set; }
        [DisplayName("SO2")] public double SO2 { get; set; }
        [DisplayName("Ozone")] public double Ozone { get; set; }
        [DisplayName("NO2")] public double NO2 { get; set; }
        [DisplayName("PM_HUM")] public double PM_HUM { get; set; }
        [DisplayName("PM_TEMP")] public double PM_TEMP { get; set; }
        /// <summary>
        /// All six NC properties are charted, in the order NC3, NC5, NC1_0, NC2_5, NC10, NC4, which
        /// differs from their declaration order here.
        /// </summary>
        [DisplayName("NC3")] public double NC3 { get; set; }
        [DisplayName("NC5")] public double NC5 { get; set; }
        [DisplayName("NC1_0")] public double NC1_0 { get; set; }
        [DisplayName("NC2_5")] public double NC2_5 { get; set; }
        [DisplayName("NC4")] public double NC4 { get; set; }
        [DisplayName("NC10")] public double NC10 { get; set; }
        /// <summary>
        /// Typical_particle_size is not charted; its display name differs from the property name by
        /// spaces in place of underscores.
        /// </summary>
        [DisplayName("Typical particle size")] public double Typical_particle_size { get; set; }
        [DisplayName("CO2_ppmv")] public double CO2_ppmv { get; set; }
        /// <summary>
        /// The six PID properties carry display names with an f_ prefix that their property names
        /// lack; a lookup by property name must use PID1, not f_PID1.
        /// </summary>
        [DisplayName("f_PID1")] public double PID1 { get; set; }
        [DisplayName("f_PID2")] public double PID2 { get; set; }
        [DisplayName("f_PID3")] public double PID3 { get; set; }
        [DisplayName("f_PID4")] public double PID4 { get; set; }
        [DisplayName("f_PID5")] public double PID5 { get; set; }
        [DisplayName("f_PID6")] public double PID6 { get; set; }
        /// <summary>
        /// OperatingTimeDelta and OperatingTimeTotal are plain doubles not read by MainWindowModel.
        /// </summary>
        [DisplayName("OperatingTimeDelta")] public double OperatingTimeDelta { get; set; }
        [DisplayName("OperatingTimeTotal")] public double OperatingTimeTotal { get; set; }
        /// <summary>
        /// A measurement that carries a Sensor_ID is one point of series id, titled Sensor_ID:
        /// Value at DateTime. MainWindowModel charts it instead of the EN50544 properties.
        /// </summary>
        public int id { get; set; }
        /// <summary>
        /// Sensor_ID selects the path: any non-null value, even an empty string, routes the row to
        /// UpdateModel, and its text becomes the series title only for the first row of each id.
        /// </summary>
        public string Sensor_ID { get; set; }
        /// <summary>
        /// DateTime, not Time, gives the x coordinate in UpdateModel, so a Sensor_ID row with Time
        /// set but DateTime left at its default plots at DateTime.MinValue.
        /// </summary>
        public DateTime DateTime { get; set; }
        /// <summary>
        /// Value is the only y value UpdateModel reads; the named gas and particle properties of a
        /// Sensor_ID row are ignored.
        /// </summary>
        public double Value { get; set; }

    }

}

namespace torbedex.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Reflection;
    using OxyPlot;
    using OxyPlot.Axes;
    using OxyPlot.Series;
    /// <summary>
    /// Builds one PlotModel from measurements in its constructor and can append Sensor_ID rows
    /// later through UpdateModel. The model is public for binding, and this class never refreshes a
    /// plot view, so callers that change it must refresh their own view.
    /// </summary>
    public class MainWindowModel : INotifyPropertyChanged
    {
        /// <summary>
        /// PlotModel is assigned once in the constructor and never replaced, so views hold the same
        /// instance for the model's lifetime; its series and axes change in place.
        /// </summary>
        public PlotModel PlotModel { get; private set; }

        /// <summary>
        /// PropertyChanged completes INotifyPropertyChanged so the class can serve as a WPF
        /// DataContext; PlotModel is set before any handler could attach.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The series of the measurements that carry a Sensor_ID, by their id.
        /// </summary>
        private readonly Dictionary<int, LineSeries> seriesById = new Dictionary<int, LineSeries>();

        /// <summary>
        /// value must not be null, since Exists is called on it at once. An empty list still builds
        /// nineteen empty EN50544 series and their axes. The caller's list is only read, never
        /// changed: the later reassignment points the local parameter at a new filtered list.
        /// </summary>
        public MainWindowModel(List<Measurement> value)
        {
            // Each lookup is by property name, so renaming a Measurement property without updating
            // its string here makes GetProperty return null and the GetCustomAttribute call in its
            // case throw.
            PropertyInfo PM1_0 = typeof(Measurement).GetProperty("PM1_0");
            PropertyInfo TVOC = typeof(Measurement).GetProperty("TVOC");
            PropertyInfo PM2_5 = typeof(Measurement).GetProperty("PM2_5");
            PropertyInfo PM10 = typeof(Measurement).GetProperty("PM10");
            PropertyInfo CO2 = typeof(Measurement).GetProperty("CO2");
            PropertyInfo CO = typeof(Measurement).GetProperty("CO");
            PropertyInfo Temperature = typeof(Measurement).GetProperty("Temperature");
            PropertyInfo Humidity = typeof(Measurement).GetProperty("Humidity");
            PropertyInfo HCHO = typeof(Measurement).GetProperty("HCHO");
            PropertyInfo Methane = typeof(Measurement).GetProperty("Methane");
            PropertyInfo SO2 = typeof(Measurement).GetProperty("SO2");
            PropertyInfo Ozone = typeof(Measurement).GetProperty("Ozone");
            PropertyInfo NO2 = typeof(Measurement).GetProperty("NO2");
            PropertyInfo NC3 = typeof(Measurement).GetProperty("NC3");
            PropertyInfo NC5 = typeof(Measurement).GetProperty("NC5");
            PropertyInfo NC1_0 = typeof(Measurement).GetProperty("NC1_0");
            PropertyInfo NC2_5 = typeof(Measurement).GetProperty("NC2_5");
            PropertyInfo NC10 = typeof(Measurement).GetProperty("NC10");
            PropertyInfo NC4 = typeof(Measurement).GetProperty("NC4");
            // i drives both the case picked and each value axis's side; displayName is shared
            // across cases and holds the title of whichever case last set it.
            int i;
            string displayName;

            // The title applies to the whole chart even when only Sensor_ID series end up in it.
            this.PlotModel = new PlotModel { Title = "EN50544 measurement profile" };
            // displayName is primed here with TVOC's name because case 0 uses it without setting
            // it; every later case overwrites it before use.
            displayName = TVOC.GetCustomAttribute<DisplayNameAttribute>().DisplayName;
            // The date axis is the only bottom axis and is shared by both kinds of series; Window1
            // later replaces this StringFormat with its own.
            var dateAxis = new DateTimeAxis()
            {
                Position = AxisPosition.Bottom,
                StringFormat = "dd/MM/yyyy HH:mm"
            };

            // Added before any value axis, so the date axis is always the first entry in Axes.
            this.PlotModel.Axes.Add(dateAxis);
            // Measurements that carry a Sensor_ID get one series per id on one value axis. The
            // EN50544 series below are built from the others, and skipped when there are none.
            if (value.Exists(v => v.Sensor_ID != null))
            {
                // The shared Sensor_ID axis has no key or title; it is added only when at least
                // one such row exists, and before any EN50544 axis.
                this.PlotModel.Axes.Add(new LinearAxis { Position = AxisPosition.Left });
                // FindAll keeps list order, so each sensor series gets its points in the order the
                // rows appear, and series are created in the order of each id's first row.
                UpdateModel(value.FindAll(v => v.Sensor_ID != null));
                // From here on value holds only rows with a null Sensor_ID; the lambdas in the
                // cases below read this filtered list.
                value = value.FindAll(v => v.Sensor_ID == null);
                // Returning here leaves a model with the date axis, one unkeyed value axis and the
                // sensor series only. Example: three rows all with Sensor_ID set and ids 1, 1, 2
                // give two series and no EN50544 traces.
                if (value.Count == 0)
                    return;
            }
            // The loop runs 28 times but only cases 0 to 18 add anything, so it produces nineteen
            // series and nineteen value axes; i from 19 to 27 reaches default. Even i puts an axis
            // on the Left and odd i on the Right, giving ten left axes and nine right ones.
            for (i = 0; i < 28; i++)
            {
                switch (i)
                {
                    case 0:
                        {
                            // Window1's palette replaces these colours.
                            LineSeries TVOC_LineSeries = new LineSeries { Color = OxyColors.Blue, Title = displayName };
                            // One point per row, in list order; the line joins points in that
                            // order, so rows not sorted by Time draw a line that doubles back.
                            value.ForEach(v => TVOC_LineSeries.Points.Add(new DataPoint(OxyPlot.Axes.DateTimeAxis.ToDouble(v.Time), v.TVOC)));
                            // No series built in this class sets YAxisKey, so the Key given to
                            // each value axis is not referenced by any of these series.
                            PlotModel.Series.Add(TVOC_LineSeries);

                            // Series.Add runs just before this, so Count is at least 1 and the
                            // titled, keyed axis is always the one added. Value axes alternate
                            // Left and Right by i, so case 0 gets Left. Axis keys are display names, so
                            // two charted properties with the same display name would give two
                            // axes one key.
                            this.PlotModel.Axes.Add(this.PlotModel.Series.Count != 0 ? new OxyPlot.Axes.LinearAxis()
                            {
                                MajorGridlineStyle = LineStyle.Solid,
                                MinorGridlineStyle = LineStyle.Solid,
                                Position = (AxisPosition)(i % 2 + 1),
                                Title = displayName,
                                Key = displayName

                            } : new OxyPlot.Axes.LinearAxis()
                            {
                                MajorGridlineStyle = LineStyle.None,
                                MinorGridlineStyle = LineStyle.None,
                                TickStyle = OxyPlot.Axes.TickStyle.Inside,
                                Position = (AxisPosition)(i % 2 + 1)
                            }
                            );
                            break;
                        }
                    case 1:
                        {
                            // CO2 is the second series and, with i equal to 1, its axis goes on
                            // the Right, since 1 % 2 + 1 is the Right member.
                            displayName = CO2.GetCustomAttribute<DisplayNameAttribute>().DisplayName;
                            // Series colours set in these cases repeat: DarkGreen, DeepPink and
                            // DodgerBlue each appear more than once, but Window1 overwrites all of
                            // them with its six-colour palette.
                            LineSeries CO2_LineSeries = new LineSeries { Color = OxyColors.DarkMagenta, Title = displayName };
                            value.ForEach(v => CO2_LineSeries.Points.Add(new DataPoint(OxyPlot.Axes.DateTimeAxis.ToDouble(v.Time), v.CO2)));
                            PlotModel.Series.Add(CO2_LineSeries);

                            // The grid styles chosen here are also overridden in Window1: it
                            // clears every minor grid and sets a solid major grid on each left or
                            // right axis.
                            this.PlotModel.Axes.Add(this.PlotModel.Series.Count != 0 ? new OxyPlot.Axes.LinearAxis()
                            {
                                MajorGridlineStyle = LineStyle.Solid,
                                MinorGridlineStyle = LineStyle.Solid,
                                Position = (AxisPosition)(i % 2 + 1),
                                Title = displayName,
                                Key = displayName

                            } : new OxyPlot.Axes.LinearAxis()
                            {
                                MajorGridlineStyle = LineStyle.None,
                                MinorGridlineStyle = LineStyle.None,
                                TickStyle = OxyPlot.Axes.TickStyle.Inside,
                                Position = (AxisPosition)(i % 2 + 1)
                            }
                            );
                            break;
                        }
                    // PM2_5 is titled "PM2.5" from its display name. It is the third series, with
                    // its axis on the Left.
                    case 2:
                        {
                            // GetCustomAttribute runs once per case, not once per row, so the
                            // reflection cost does not grow with list length.
                            displayName = PM2_5.GetCustomAttribute<DisplayNameAttribute>().DisplayName;
                            LineSeries PM2_5_LineSeries = new LineSeries { Color = OxyColors.DarkGreen, Title = displayName };
                            // PM2_5 values are read straight from the row with no scaling, as in
                            // every case.
                            value.ForEach(v => PM2_5_LineSeries.Points.Add(new DataPoint(OxyPlot.Axes.DateTimeAxis.ToDouble(v.Time), v.PM2_5)));
                            PlotModel.Series.Add(PM2_5_LineSeries);

                            this.PlotModel.Axes.Add(this.PlotModel.Series.Count != 0 ? new OxyPlot.Axes.LinearAxis()
                            {
                                MajorGridlineStyle = LineStyle.Solid,
                                MinorGridlineStyle = LineStyle.Solid,
                                Position = (AxisPosition)(i % 2 + 1),
                                Title = displayName,
                                Key = displayName

                            } : new OxyPlot.Axes.LinearAxis()
                            {
                                MajorGridlineStyle = LineStyle.None,
                                MinorGridlineStyle = LineStyle.None,
                                TickStyle = OxyPlot.Axes.TickStyle.Inside,
                                Position = (AxisPosition)(i % 2 + 1)
                            }
                            );
                            break;
                        }
                    case 3:
                        {
                            // CO takes i equal to 3, so its axis is on the Right.
                            displayName = CO.GetCustomAttribute<DisplayNameAttribute>().DisplayName;
                            LineSeries CO_LineSeries = new LineSeries { Color = OxyColors.DeepPink, Title = displayName };
                            value.ForEach(v => CO_LineSeries.Points.Add(new DataPoint(OxyPlot.Axes.DateTimeAxis.ToDouble(v.Time), v.CO)));
                            PlotModel.Series.Add(CO_LineSeries);

                            this.PlotModel.Axes.Add(this.PlotModel.Series.Count != 0 ? new OxyPlot.Axes.LinearAxis()
                            {
                                MajorGridlineStyle = LineStyle.Solid,
                                MinorGridlineStyle = LineStyle.Solid,
                                Position = (AxisPosition)(i % 2 + 1),
                                Title = displayName,
                                Key = displayName

                            } : new OxyPlot.Axes.LinearAxis()
                            {
                                MajorGridlineStyle = LineStyle.None,
                                MinorGridlineStyle = LineStyle.None,
                                TickStyle = OxyPlot.Axes.TickStyle.Inside,
                                Position = (AxisPosition)(i % 2 + 1)
                            }
                            );
                            break;
                        }
                    // PM10 is the fifth series, with palette slot 4 and its axis on the Left.
                    case 4:
                        {
                            displayName = PM10.GetCustomAttribute<DisplayNameAttribute>().DisplayName;
                            // DodgerBlue recurs at Ozone and NC4; the colours shown come from
                            // Window1's palette instead.
                            LineSeries PM10_LineSeries = new LineSeries { Color = OxyColors.DodgerBlue, Title = displayName };
                            value.ForEach(v => PM10_LineSeries.Points.Add(new DataPoint(OxyPlot.Axes.DateTimeAxis.ToDouble(v.Time), v.PM10)));
                            PlotModel.Series.Add(PM10_LineSeries);

                            this.PlotModel.Axes.Add(this.PlotModel.Series.Count != 0 ? new OxyPlot.Axes.LinearAxis()
                            {
                                MajorGridlineStyle = LineStyle.Solid,
                                MinorGridlineStyle = LineStyle.Solid,
                                Position = (AxisPosition)(i % 2 + 1),
                                Title = displayName,
                                Key = displayName

                            } : new OxyPlot.Axes.LinearAxis()
                            {
                                MajorGridlineStyle = LineStyle.None,
                                MinorGridlineStyle = LineStyle.None,
                                TickStyle = OxyPlot.Axes.TickStyle.Inside,
                                Position = (AxisPosition)(i % 2 + 1)
                            }
                            );
                            break;
                        }
                    case 5:
                        {
                            // Temperature is the sixth series; with no Sensor_ID series before it,
                            // Window1 gives it palette entry 5, the last of six, and its axis goes
                            // Right for i equal to 5.
                            displayName = Temperature.GetCustomAttribute<DisplayNameAttribute>().DisplayName;
                            LineSeries Temperature_LineSeries = new LineSeries { Color = OxyColors.Violet, Title = displayName };
                            value.ForEach(v => Temperature_LineSeries.Points.Add(new DataPoint(OxyPlot.Axes.DateTimeAxis.ToDouble(v.Time), v.Temperature)));
                            PlotModel.Series.Add(Temperature_LineSeries);

                            this.PlotModel.Axes.Add(this.PlotModel.Series.Count != 0 ? new OxyPlot.Axes.LinearAxis()
                            {
                                MajorGridlineStyle = LineStyle.Solid,
                                MinorGridlineStyle = LineStyle.Solid,
                                Position = (AxisPosition)(i % 2 + 1),
                                Title = displayName,
                                Key = displayName

                            } : new OxyPlot.Axes.LinearAxis()
                            {
                                MajorGridlineStyle = LineStyle.None,
                                MinorGridlineStyle = LineStyle.None,
                                TickStyle = OxyPlot.Axes.TickStyle.Inside,
                                Position = (AxisPosition)(i % 2 + 1)
                            }
                            );
                            break;
                        }
                    case 6:
                        {
                            // Humidity, at i equal to 6, wraps Window1's palette back to entry 0,
                            // the colour TVOC also gets when no sensor series are present.
                            displayName = Humidity.GetCustomAttribute<DisplayNameAttribute>().DisplayName;
                            LineSeries Humidity_LineSeries = new LineSeries { Color = OxyColors.DarkSlateBlue, Title = displayName };
                            value.ForEach(v => Humidity_LineSeries.Points.Add(new DataPoint(OxyPlot.Axes.DateTimeAxis.ToDouble(v.Time), v.Humidity)));
                            PlotModel.Series.Add(Humidity_LineSeries);

                            this.PlotModel.Axes.Add(this.PlotModel.Series.Count != 0 ? new OxyPlot.Axes.LinearAxis()
                            {
                                MajorGridlineStyle = LineStyle.Solid,
                                MinorGridlineStyle = LineStyle.Solid,
                                Position = (AxisPosition)(i % 2 + 1),
                                Title = displayName,
                                Key = displayName

                            } : new OxyPlot.Axes.LinearAxis()
                            {
                                MajorGridlineStyle = LineStyle.None,
                                MinorGridlineStyle = LineStyle.None,
                                TickStyle = OxyPlot.Axes.TickStyle.Inside,
                                Position = (AxisPosition)(i % 2 + 1)
                            }
                            );
                            break;
                        }
                    case 7:
                        {
                            // HCHO is on the Right, with i equal to 7, and shares DeepPink with
                            // CO.
                            displayName = HCHO.GetCustomAttribute<DisplayNameAttribute>().DisplayName;
                            LineSeries HCHO_LineSeries = new LineSeries { Color = OxyColors.DeepPink, Title = displayName };
                            value.ForEach(v => HCHO_LineSeries.Points.Add(new DataPoint(OxyPlot.Axes.DateTimeAxis.ToDouble(v.Time), v.HCHO)));
                            PlotModel.Series.Add(HCHO_LineSeries);

                            this.PlotModel.Axes.Add(this.PlotModel.Series.Count != 0 ? new OxyPlot.Axes.LinearAxis()
                            {
                                MajorGridlineStyle = LineStyle.Solid,
                                MinorGridlineStyle = LineStyle.Solid,
                                Position = (AxisPosition)(i % 2 + 1),
                                Title = displayName,
                                Key = displayName

                            } : new OxyPlot.Axes.LinearAxis()
                            {
                                MajorGridlineStyle = LineStyle.None,
                                MinorGridlineStyle = LineStyle.None,
                                TickStyle = OxyPlot.Axes.TickStyle.Inside,
                                Position = (AxisPosition)(i % 2 + 1)
                            }
                            );
                            break;
                        }
                    case 8:
                        {
                            // Methane at i equal to 8 gets palette entry 8 % 6 = 2 when it is the
                            // ninth series; each Sensor_ID series added earlier shifts that entry
                            // by one.
                            displayName = Methane.GetCustomAttribute<DisplayNameAttribute>().DisplayName;
                            LineSeries Methane_LineSeries = new LineSeries { Color = OxyColors.DarkTurquoise, Title = displayName };
                            value.ForEach(v => Methane_LineSeries.Points.Add(new DataPoint(OxyPlot.Axes.DateTimeAxis.ToDouble(v.Time), v.Methane)));
                            PlotModel.Series.Add(Methane_LineSeries);

                            this.PlotModel.Axes.Add(this.PlotModel.Series.Count != 0 ? new OxyPlot.Axes.LinearAxis()
                            {
                                MajorGridlineStyle = LineStyle.Solid,
                                MinorGridlineStyle = LineStyle.Solid,
                                Position = (AxisPosition)(i % 2 + 1),
                                Title = displayName,
                                Key = displayName

                            } : new OxyPlot.Axes.LinearAxis()
                            {
                                MajorGridlineStyle = LineStyle.None,
                                MinorGridlineStyle = LineStyle.None,
                                TickStyle = OxyPlot.Axes.TickStyle.Inside,
                                Position = (AxisPosition)(i % 2 + 1)
                            }
                            );
                            break;
                        }
                    case 9:
                        {
                            // SO2 at i equal to 9 puts its axis on the Right; without the
                            // Sensor_ID axis, the model now holds eleven axes: the date axis plus
                            // ten value axes.
                            displayName = SO2.GetCustomAttribute<DisplayNameAttribute>().DisplayName;
                            LineSeries SO2_LineSeries = new LineSeries { Color = OxyColors.DimGray, Title = displayName };
                            value.ForEach(v => SO2_LineSeries.Points.Add(new DataPoint(OxyPlot.Axes.DateTimeAxis.ToDouble(v.Time), v.SO2)));
                            PlotModel.Series.Add(SO2_LineSeries);

                            this.PlotModel.Axes.Add(this.PlotModel.Series.Count != 0 ? new OxyPlot.Axes.LinearAxis()
                            {
                                MajorGridlineStyle = LineStyle.Solid,
                                MinorGridlineStyle = LineStyle.Solid,
                                Position = (AxisPosition)(i % 2 + 1),
                                Title = displayName,
                                Key = displayName

                            } : new OxyPlot.Axes.LinearAxis()
                            {
                                MajorGridlineStyle = LineStyle.None,
                                MinorGridlineStyle = LineStyle.None,
                                TickStyle = OxyPlot.Axes.TickStyle.Inside,
                                Position = (AxisPosition)(i % 2 + 1)
                            }
                            );
                            break;
                        }
                    case 10:
                        {
                            // Ozone at i equal to 10 is on the Left.
                            displayName = Ozone.GetCustomAttribute<DisplayNameAttribute>().DisplayName;
                            LineSeries Ozone_LineSeries = new LineSeries { Color = OxyColors.DodgerBlue, Title = displayName };
                            value.ForEach(v => Ozone_LineSeries.Points.Add(new DataPoint(OxyPlot.Axes.DateTimeAxis.ToDouble(v.Time), v.Ozone)));
                            PlotModel.Series.Add(Ozone_LineSeries);

                            this.PlotModel.Axes.Add(this.PlotModel.Series.Count != 0 ? new OxyPlot.Axes.LinearAxis()
                            {
                                MajorGridlineStyle = LineStyle.Solid,
                                MinorGridlineStyle = LineStyle.Solid,
                                Position = (AxisPosition)(i % 2 + 1),
                                Title = displayName,
                                Key = displayName

                            } : new OxyPlot.Axes.LinearAxis()
                            {
                                MajorGridlineStyle = LineStyle.None,
                                MinorGridlineStyle = LineStyle.None,
                                TickStyle = OxyPlot.Axes.TickStyle.Inside,
                                Position = (AxisPosition)(i % 2 + 1)
                            }
                            );
                            break;
                        }
                    case 11:
                        {
                            // NO2 reuses DarkGreen from PM2.5 and puts its axis on the Right.
                            displayName = NO2.GetCustomAttribute<DisplayNameAttribute>().DisplayName;
                            LineSeries NO2_LineSeries = new LineSeries { Color = OxyColors.DarkGreen, Title = displayName };
                            value.ForEach(v => NO2_LineSeries.Points.Add(new DataPoint(OxyPlot.Axes.DateTimeAxis.ToDouble(v.Time), v.NO2)));
                            PlotModel.Series.Add(NO2_LineSeries);

                            this.PlotModel.Axes.Add(this.PlotModel.Series.Count != 0 ? new OxyPlot.Axes.LinearAxis()
                            {
                                MajorGridlineStyle = LineStyle.Solid,
                                MinorGridlineStyle = LineStyle.Solid,
                                Position = (AxisPosition)(i % 2 + 1),
                                Title = displayName,
                                Key = displayName

                            } : new OxyPlot.Axes.LinearAxis()
                            {
                                MajorGridlineStyle = LineStyle.None,
                                MinorGridlineStyle = LineStyle.None,
                                TickStyle = OxyPlot.Axes.TickStyle.Inside,
                                Position = (AxisPosition)(i % 2 + 1)
                            }
                            );
                            break;
                        }
                    case 12:
                        {
                            // NC3 starts the particle count series at i equal to 12, with its axis
                            // on the Left.
                            displayName = NC3.GetCustomAttribute<DisplayNameAttribute>().DisplayName;
                            LineSeries NC3_LineSeries = new LineSeries { Color = OxyColors.DarkOrchid, Title = displayName };
                            value.ForEach(v => NC3_LineSeries.Points.Add(new DataPoint(OxyPlot.Axes.DateTimeAxis.ToDouble(v.Time), v.NC3)));
                            PlotModel.Series.Add(NC3_LineSeries);

                            this.PlotModel.Axes.Add(this.PlotModel.Series.Count != 0 ? new OxyPlot.Axes.LinearAxis()
                            {
                                MajorGridlineStyle = LineStyle.Solid,
                                MinorGridlineStyle = LineStyle.Solid,
                                Position = (AxisPosition)(i % 2 + 1),
                                Title = displayName,
                                Key = displayName

                            } : new OxyPlot.Axes.LinearAxis()
                            {
                                MajorGridlineStyle = LineStyle.None,
                                MinorGridlineStyle = LineStyle.None,
                                TickStyle = OxyPlot.Axes.TickStyle.Inside,
                                Position = (AxisPosition)(i % 2 + 1)
                            }
                            );
                            break;
                        }
                    case 13:
                        {
                            // NC5 at i equal to 13 sits on the Right, just after NC3 on the Left.
                            displayName = NC5.GetCustomAttribute<DisplayNameAttribute>().DisplayName;
                            LineSeries NC5_LineSeries = new LineSeries { Color = OxyColors.DarkViolet, Title = displayName };
                            value.ForEach(v => NC5_LineSeries.Points.Add(new DataPoint(OxyPlot.Axes.DateTimeAxis.ToDouble(v.Time), v.NC5)));
                            PlotModel.Series.Add(NC5_LineSeries);

                            this.PlotModel.Axes.Add(this.PlotModel.Series.Count != 0 ? new OxyPlot.Axes.LinearAxis()
                            {
                                MajorGridlineStyle = LineStyle.Solid,
                                MinorGridlineStyle = LineStyle.Solid,
                                Position = (AxisPosition)(i % 2 + 1),
                                Title = displayName,
                                Key = displayName

                            } : new OxyPlot.Axes.LinearAxis()
                            {
                                MajorGridlineStyle = LineStyle.None,
                                MinorGridlineStyle = LineStyle.None,
                                TickStyle = OxyPlot.Axes.TickStyle.Inside,
                                Position = (AxisPosition)(i % 2 + 1)
                            }
                            );
                            break;
                        }
                    case 14:
                        {
                            // NC1_0 is titled NC1_0, since its display name matches the property
                            // name, unlike PM1_0, whose title is PM1.0.
                            displayName = NC1_0.GetCustomAttribute<DisplayNameAttribute>().DisplayName;
                            LineSeries NC1_0_LineSeries = new LineSeries { Color = OxyColors.DarkSlateGray, Title = displayName };
                            value.ForEach(v => NC1_0_LineSeries.Points.Add(new DataPoint(OxyPlot.Axes.DateTimeAxis.ToDouble(v.Time), v.NC1_0)));
                            PlotModel.Series.Add(NC1_0_LineSeries);

                            this.PlotModel.Axes.Add(this.PlotModel.Series.Count != 0 ? new OxyPlot.Axes.LinearAxis()
                            {
                                MajorGridlineStyle = LineStyle.Solid,
                                MinorGridlineStyle = LineStyle.Solid,
                                Position = (AxisPosition)(i % 2 + 1),
                                Title = displayName,
                                Key = displayName

                            } : new OxyPlot.Axes.LinearAxis()
                            {
                                MajorGridlineStyle = LineStyle.None,
                                MinorGridlineStyle = LineStyle.None,
                                TickStyle = OxyPlot.Axes.TickStyle.Inside,
                                Position = (AxisPosition)(i % 2 + 1)
                            }
                            );
                            break;
                        }
                    case 15:
                        {
                            // NC2_5 at i equal to 15 sits on the Right and gets palette entry 3
                            // when no sensor series precede it.
                            displayName = NC2_5.GetCustomAttribute<DisplayNameAttribute>().DisplayName;
                            LineSeries NC2_5_LineSeries = new LineSeries { Color = OxyColors.Sienna, Title = displayName };
                            value.ForEach(v => NC2_5_LineSeries.Points.Add(new DataPoint(OxyPlot.Axes.DateTimeAxis.ToDouble(v.Time), v.NC2_5)));
                            PlotModel.Series.Add(NC2_5_LineSeries);

                            // As in every case, Title and Key are both the display name, so this
                            // axis is keyed NC2_5.
                            this.PlotModel.Axes.Add(this.PlotModel.Series.Count != 0 ? new OxyPlot.Axes.LinearAxis()
                            {
                                MajorGridlineStyle = LineStyle.Solid,
                                MinorGridlineStyle = LineStyle.Solid,
                                Position = (AxisPosition)(i % 2 + 1),
                                Title = displayName,
                                Key = displayName

                            } : new OxyPlot.Axes.LinearAxis()
                            {
                                MajorGridlineStyle = LineStyle.None,
                                MinorGridlineStyle = LineStyle.None,
                                TickStyle = OxyPlot.Axes.TickStyle.Inside,
                                Position = (AxisPosition)(i % 2 + 1)
                            }
                            );
                            break;
                        }
                    case 16:
                        {
                            // NC10 is charted before NC4, although NC4 is declared first in
                            // Measurement.
                            displayName = NC10.GetCustomAttribute<DisplayNameAttribute>().DisplayName;
                            LineSeries NC10_LineSeries = new LineSeries { Color = OxyColors.SlateGray, Title = displayName };
                            value.ForEach(v => NC10_LineSeries.Points.Add(new DataPoint(OxyPlot.Axes.DateTimeAxis.ToDouble(v.Time), v.NC10)));
                            PlotModel.Series.Add(NC10_LineSeries);

                            this.PlotModel.Axes.Add(this.PlotModel.Series.Count != 0 ? new OxyPlot.Axes.LinearAxis()
                            {
                                MajorGridlineStyle = LineStyle.Solid,
                                MinorGridlineStyle = LineStyle.Solid,
                                Position = (AxisPosition)(i % 2 + 1),
                                Title = displayName,
                                Key = displayName

                            } : new OxyPlot.Axes.LinearAxis()
                            {
                                MajorGridlineStyle = LineStyle.None,
                                MinorGridlineStyle = LineStyle.None,
                                TickStyle = OxyPlot.Axes.TickStyle.Inside,
                                Position = (AxisPosition)(i % 2 + 1)
                            }
                            );
                            break;
                        }
                    case 17:
                        {
                            // NC4 is the last odd case, so it holds the ninth and last right-hand
                            // axis.
                            displayName = NC4.GetCustomAttribute<DisplayNameAttribute>().DisplayName;
                            LineSeries NC4_LineSeries = new LineSeries { Color = OxyColors.DodgerBlue, Title = displayName };
                            value.ForEach(v => NC4_LineSeries.Points.Add(new DataPoint(OxyPlot.Axes.DateTimeAxis.ToDouble(v.Time), v.NC4)));
                            PlotModel.Series.Add(NC4_LineSeries);

                            this.PlotModel.Axes.Add(this.PlotModel.Series.Count != 0 ? new OxyPlot.Axes.LinearAxis()
                            {
                                MajorGridlineStyle = LineStyle.Solid,
                                MinorGridlineStyle = LineStyle.Solid,
                                Position = (AxisPosition)(i % 2 + 1),
                                Title = displayName,
                                Key = displayName

                            } : new OxyPlot.Axes.LinearAxis()
                            {
                                MajorGridlineStyle = LineStyle.None,
                                MinorGridlineStyle = LineStyle.None,
                                TickStyle = OxyPlot.Axes.TickStyle.Inside,
                                Position = (AxisPosition)(i % 2 + 1)
                            }
                            );
                            break;
                        }
                    case 18:
                        {
                            // PM1_0 is the final series, at i equal to 18, placed on the Left as
                            // the tenth left axis and titled PM1.0 from its display name; it gets
                            // palette entry 0 when no sensor series precede it.
                            displayName = PM1_0.GetCustomAttribute<DisplayNameAttribute>().DisplayName;
                            LineSeries PM1_0_LineSeries = new LineSeries { Color = OxyColors.OrangeRed, Title = displayName };
                            value.ForEach(v => PM1_0_LineSeries.Points.Add(new DataPoint(OxyPlot.Axes.DateTimeAxis.ToDouble(v.Time), v.PM1_0)));
                            PlotModel.Series.Add(PM1_0_LineSeries);

                            this.PlotModel.Axes.Add(this.PlotModel.Series.Count != 0 ? new OxyPlot.Axes.LinearAxis()
                            {
                                MajorGridlineStyle = LineStyle.Solid,
                                MinorGridlineStyle = LineStyle.Solid,
                                Position = (AxisPosition)(i % 2 + 1),
                                Title = displayName,
                                Key = displayName

                            } : new OxyPlot.Axes.LinearAxis()
                            {
                                MajorGridlineStyle = LineStyle.None,
                                MinorGridlineStyle = LineStyle.None,
                                TickStyle = OxyPlot.Axes.TickStyle.Inside,
                                Position = (AxisPosition)(i % 2 + 1)
                            }
                            );
                            break;
                        }
                    // i from 19 to 27 lands here and changes nothing, so the series and axis
                    // counts stay at nineteen for any loop bound above 19.
                    default: break;
                }
            }



        }

        /// <summary>
        /// Appends each measurement to the series of its id, and adds a series titled by its
        /// Sensor_ID for an id not seen before.
        /// </summary>
        public void UpdateModel(List<Measurement> value)
        {
            // Rows are processed in list order; an empty list changes nothing, and a null list
            // throws at the foreach.
            foreach (Measurement v in value)
            {
                // The id alone picks the series: two rows with different Sensor_IDs but the same
                // id land in one series titled by the first of them.
                if (!seriesById.TryGetValue(v.id, out LineSeries series))
                {
                    // A new series gets no colour or axis key here; Window1 colours it only if it
                    // already exists when the window is built.
                    series = new LineSeries { Title = v.Sensor_ID };
                    seriesById.Add(v.id, series);
                    // The series goes straight into PlotModel after any series already there, so
                    // on a later call it appears after the EN50544 traces and gets no selector
                    // from Window1, which lists series once.
                    PlotModel.Series.Add(series);
                }
                // Example: a row with id 4, DateTime at noon and Value 12.5 adds one point at that
                // noon's axis value and height 12.5 to series 4. The plot view is not refreshed
                // here.
                series.Points.Add(new DataPoint(DateTimeAxis.ToDouble(v.DateTime), v.Value));
            }
        }

    }
}
