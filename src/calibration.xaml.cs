/*
 * Lets the user pick a device parameter, type reference/reading pairs into a DataGrid, and then
 * store those pairs on the device or delete them through CalibrationClient. The grid stays
 * disabled until new_clb clears and enables it. Upload commits pending edits and checks that there
 * are 2 to 20 points, that each value is finite and fits a float, and that no reading value
 * repeats. It then sends the points sorted by reading and refills the grid with them. SetBusy
 * brackets each device call, locking the controls and restoring the grid's prior editability
 * through _gridEditable.
 */
using torbedex.CalibrationSupport;
using torbedex.Settings;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace torbedex
{
    public partial class Calibration : Window
    {
        /// <summary>
        /// One grid row. Values are doubles while bound to the grid and become floats only after
        /// the range checks in UploadCalibrationAsync.
        /// </summary>
        public class Calib_table
        {
            public double Reference_Value { get; set; }
            public double Reading_Value { get; set; }
        }

        /// <summary>
        /// Item source of TruthTable. Every Add or Clear raises CollectionChanged, which recomputes
        /// whether the new-row placeholder is shown.
        /// </summary>
        private readonly ObservableCollection<Calib_table> truth_table = new ObservableCollection<Calib_table>();

        /// <summary>
        /// The message texts repeat "2 to 20" literally, so changing this limit also means changing
        /// those strings.
        /// </summary>
        private const int MaximumCalibrationPoints = 20;
        private readonly CalibrationClient _calibrationClient;
        private readonly List<DeviceParameterSettings> _parameters;
        /// <summary>
        /// Whether the grid was editable before the running call, so SetBusy(false) restores it.
        /// </summary>
        private bool _gridEditable;
        /// <summary>
        /// A null owner or client throws ArgumentNullException, but null settings throw
        /// InvalidOperationException. A null Parameters list becomes empty, null entries are
        /// dropped, and the combo box lists parameters in ascending Number order rather than source
        /// order.
        /// </summary>
        public Calibration(MainWindow owner, CalibrationClient calibrationClient, DeviceSettings settings)
        {
            if (owner == null)
                throw new ArgumentNullException(nameof(owner));
            if (calibrationClient == null)
                throw new ArgumentNullException(nameof(calibrationClient));
            if (settings == null)
                throw new InvalidOperationException("Device settings are not loaded.");

            InitializeComponent();
            Owner = owner;

            _calibrationClient = calibrationClient;
            _parameters = (settings.Parameters ?? new List<DeviceParameterSettings>())
                .Where(p => p != null)
                .OrderBy(p => p.Number)
                .ToList();

            cb_parameter.ItemsSource = _parameters;
            cb_parameter.DisplayMemberPath = "Name";

            TruthTable.ItemsSource = truth_table;
            // The grid accepts no input until new_clb enables it for a selected parameter.
            TruthTable.IsEnabled = false;
            TruthTable.CanUserAddRows = false;
            truth_table.CollectionChanged += TruthTable_CollectionChanged;
        }

        /// <summary>
        /// Starts an empty table for the selected parameter. Nothing is read from the device, so
        /// existing calibration data is not shown here.
        /// </summary>
        private void new_clb(object sender, RoutedEventArgs e)
        {
            if (GetSelectedParameter() == null)
            {
                MessageBox.Show("Please select a parameter.", "Calibration",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            truth_table.Clear();
            TruthTable.IsEnabled = true;
            TruthTable.CanUserAddRows = true;

            MessageBox.Show(
                "Enter 2 to 20 calibration points.\r\n\r\nReference Value = known correct value\r\nReading Value = value measured by the device",
                "New Calibration",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>
        /// async void handler. Device-call exceptions are caught inside UploadCalibrationAsync and
        /// shown in a message box.
        /// </summary>
        private async void upload_calib(object sender, RoutedEventArgs e)
        {
            await UploadCalibrationAsync();
        }

        private async Task UploadCalibrationAsync()
        {
            DeviceParameterSettings selectedParameter = GetSelectedParameter();
            if (selectedParameter == null)
            {
                MessageBox.Show("Please select a parameter.", "Calibration",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Commits the cell and then the row being edited, so a value still being typed, or a
            // row still being added, is already in truth_table before it is counted and checked.
            TruthTable.CommitEdit(DataGridEditingUnit.Cell, true);
            TruthTable.CommitEdit(DataGridEditingUnit.Row, true);

            // A lone row, or an empty table, is rejected before anything is sent.
            if (truth_table.Count < 2 || truth_table.Count > MaximumCalibrationPoints)
            {
                MessageBox.Show("Calibration requires 2 to 20 points.", "Calibration",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var points = new List<CalibrationPoint>(truth_table.Count);
            foreach (Calib_table row in truth_table)
            {
                // The cast to float below needs this range check: a grid value of 1e40 passes the
                // NaN and infinity tests, but as a float it would become infinity.
                if (double.IsNaN(row.Reading_Value) || double.IsInfinity(row.Reading_Value) ||
                    double.IsNaN(row.Reference_Value) || double.IsInfinity(row.Reference_Value) ||
                    row.Reading_Value < float.MinValue || row.Reading_Value > float.MaxValue ||
                    row.Reference_Value < float.MinValue || row.Reference_Value > float.MaxValue)
                {
                    MessageBox.Show("All calibration values must be valid finite numbers.", "Calibration",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                points.Add(new CalibrationPoint
                {
                    ReadingValue = (float)row.Reading_Value,
                    ReferenceValue = (float)row.Reference_Value
                });
            }

            // Sorting puts equal readings next to each other, so one pass over neighbours finds
            // every duplicate. For example, readings 5, 2, 5 sort to 2, 5, 5, and the check fails
            // at i = 2. The check runs on float values, so two doubles that round to the same
            // float also count as duplicates.
            points = points.OrderBy(p => p.ReadingValue).ToList();
            for (int i = 1; i < points.Count; i++)
            {
                if (points[i].ReadingValue <= points[i - 1].ReadingValue)
                {
                    MessageBox.Show("Reading values must be unique.", "Calibration",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            try
            {
                // SetBusy(true) records whether the grid was editable, and the finally block's
                // SetBusy(false) restores it even when the call throws.
                SetBusy(true);
                await _calibrationClient.SetAsync(selectedParameter.Number, points);
                // After a successful call, the grid shows the points as sent: sorted by reading
                // and rounded to float.
                truth_table.Clear();
                foreach (CalibrationPoint point in points)
                {
                    truth_table.Add(new Calib_table
                    {
                        Reading_Value = point.ReadingValue,
                        Reference_Value = point.ReferenceValue
                    });
                }
                MessageBox.Show("Calibration data uploaded and stored in the device.", "Calibration",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // On failure the rows are left as the user typed them, so the upload can be
                // retried without retyping.
                MessageBox.Show(ex.Message, "Calibration Upload Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Asks for confirmation and then deletes all calibration data for the selected parameter
        /// on the device. When Name is null, the prompt uses "Parameter N" instead.
        /// </summary>
        private async void delete_calib(object sender, RoutedEventArgs e)
        {
            DeviceParameterSettings selectedParameter = GetSelectedParameter();
            if (selectedParameter == null)
            {
                MessageBox.Show("Please select a parameter.", "Calibration",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The default button is No, and any answer other than Yes leaves the device untouched.
            if (MessageBox.Show(
                    "All calibration data for \"" + (selectedParameter.Name ?? "Parameter " + selectedParameter.Number) + "\" will be deleted from the device.\r\n\r\nContinue?",
                    "Delete Calibration",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                SetBusy(true);
                await _calibrationClient.DeleteAsync(selectedParameter.Number);
                truth_table.Clear();
                TruthTable.IsEnabled = false;
                // Clearing _gridEditable here keeps the grid disabled when the finally block's
                // SetBusy(false) runs. Without it, SetBusy would restore the editable state it
                // captured before the call.
                _gridEditable = false;
                TruthTable.CanUserAddRows = false;
                MessageBox.Show("Calibration data deleted.", "Calibration",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Calibration Delete Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Returns null when nothing is selected.
        /// </summary>
        private DeviceParameterSettings GetSelectedParameter()
        {
            return cb_parameter.SelectedItem as DeviceParameterSettings;
        }

        /// <summary>
        /// Hides the placeholder row once the table reaches the maximum and shows it again below
        /// that. For example, at 20 rows no row can be added; after one is deleted, 19 rows bring
        /// the placeholder back.
        /// </summary>
        private void TruthTable_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            TruthTable.CanUserAddRows = TruthTable.IsEnabled && truth_table.Count < MaximumCalibrationPoints;
        }

        /// <summary>
        /// Must be called with true before false: the true call captures the grid state that the
        /// false call restores. The grid is re-enabled only while a parameter is still selected.
        /// </summary>
        private void SetBusy(bool busy)
        {
            cb_parameter.IsEnabled = !busy;
            new_clb_bt.IsEnabled = !busy;
            upload_clb.IsEnabled = !busy;
            del_clb.IsEnabled = !busy;
            // After a call, the grid is editable again only if it was before the call and the
            // call did not end editing, and it gets its new-row placeholder back.
            if (busy)
                _gridEditable = TruthTable.IsEnabled;
            TruthTable.IsEnabled = !busy && _gridEditable && GetSelectedParameter() != null;
            TruthTable.CanUserAddRows = TruthTable.IsEnabled && truth_table.Count < MaximumCalibrationPoints;
        }

        /// <summary>
        /// Handles Delete on a selected row that is not being edited: it asks first, and answering
        /// No marks the key handled so the DataGrid does not remove the row. On Yes the key passes
        /// through, and the removal then reaches truth_table and its CollectionChanged handler.
        /// </summary>
        private void TruthTable_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Without a selected row there is nothing to confirm, so the key is left to the
            // DataGrid.
            if (!(sender is DataGrid dg) || dg.SelectedIndex < 0) return;

            if (e.Key == Key.Delete)
            {
                // Only intercept Delete if not editing a cell
                if (dg.ItemContainerGenerator.ContainerFromIndex(dg.SelectedIndex) is DataGridRow row && !row.IsEditing)
                {
                    var result = MessageBox.Show("Delete this calibration point?",
 "Delete Point", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
                    e.Handled = result != MessageBoxResult.Yes;
                }
                // If editing, let DataGrid delete the character
            }
        }

        private void TruthTable_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        private void TruthTable_KeyDown(object sender, KeyEventArgs e)
        {

        }
    }
}
