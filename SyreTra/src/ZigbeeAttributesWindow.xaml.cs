/*
 * Shows one Zigbee device's attributes, identified by its 16-bit short address, in a DataGrid. The
 * view model is built from the LTUbisys device and the address, and RefreshAttributes runs on load
 * and on F5. The view model calls back through DisplayAttributesAction, which rebuilds listItems
 * as a flat list: one header row per cluster, followed by that cluster's attributes.
 * dgv_LoadingRow then sets each row's colour and enabled state from its kind, read-only flag and
 * status.
 */
using PILEDControl;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SyreTra
{
    public partial class ZigbeeAttributesWindow : Window
    {
        ZigbeeAttributesViewModel vm;

        public ushort ShortAddress { get; private set; }

        public ZigbeeAttributesWindow(LTUbisys ccd, UInt16 wAddress)
        {
            InitializeComponent();

            vm = new ZigbeeAttributesViewModel(ccd, wAddress);
            DataContext = vm;

            if (vm.CloseAction == null)
            {
                vm.CloseAction = () =>
                {
                    Close();
                };
            }

            if (vm.DisplayAttributesAction == null)
            {
                vm.DisplayAttributesAction = () =>
                {
                    DisplayAttributes();
                };
            }

            // The window is pinned near the top-left corner, and the title shows the address as
            // four hex digits; for example, 4660 gives "Device 0x1234".
            Top = 10;
            Left = 10;
            ShortAddress = wAddress;
            Title = string.Format("Device 0x{0:X4}", wAddress);
        }

        private void DisplayAttributes()
        {
            try
            {
                // The list is cleared before refilling, so repeated displays do not append
                // duplicate rows.
                vm.listItems.Clear();
                foreach (var cluster in vm.Attributes)
                {
                    DataItem item;
                    // Cluster header row: Identifier is the cluster key as four hex digits, Value
                    // is empty, and ReadOnly and attr are null, so LoadingRow styles it by
                    // IsCluster alone.
                    item = new DataItem()
                    {
                        Identifier = string.Format("{0:X4}", (int)cluster.Key),
                        Name = string.Format(cluster.Key.ToString()),
                        Value = string.Empty,
                        ReadOnly = null,
                        attr = null,
                        IsCluster = true
                    };
                    vm.listItems.Add(item);

                    foreach (var attr in cluster.Value)
                    {
                        // Attribute rows join the cluster id and attribute id; for example,
                        // cluster 6 with attribute 0 gives "0006:0000".
                        item = new DataItem()
                        {
                            Identifier = string.Format("{0:X4}:{1:X4}", (int)attr.Value.ClusterId, attr.Value.Identifier),
                            Name = attr.Value.Name,
                            Value = attr.Value.DisplayValue,
                            ReadOnly = attr.Value.ReadOnly,
                            attr = attr.Value,
                            IsCluster = false
                        };

                        vm.listItems.Add(item);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception while building rows is shown in a message box, and rows added
                // before it stay in the list.
                MessageBox.Show(ex.Message);
            }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
            if (e.Key == Key.F5)
            {
                vm.RefreshAttributes();
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            vm.RefreshAttributes();

        }

        /// <summary>
        /// Detaches the view model from the device's ZCL errors, so a closed window shows no more
        /// error boxes; the window is already closed, so CloseWindow must not close it again.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            vm.CloseAction = () => { };
            vm.CloseWindow();
        }

        private void dgv_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            // A row whose item is not a DataItem keeps its default styling.
            DataItem itm = e.Row.Item as DataItem;
            if (itm != null)
            {
                if (itm.IsCluster)
                {
                    // Headers are disabled so that cluster rows cannot be edited.
                    e.Row.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.YellowGreen);
                    e.Row.FontWeight = FontWeights.Bold;
                    e.Row.IsEnabled = false;
                }
                else
                {
                    e.Row.FontWeight = FontWeights.Normal;
                    // ReadOnly is nullable, and only an explicit true locks the row; false or null
                    // falls through to the status check.
                    if (itm.ReadOnly == true)
                    {
                        e.Row.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
                        e.Row.IsEnabled = false;
                    }
                    else
                    {
                        if (itm.attr != null)
                        {
                            // A writable attribute is yellow and enabled only when Status is 0,
                            // and any other status greys and disables the row. A non-cluster item
                            // with a null attr keeps its default background.
                            if (itm.attr.Status == 0)
                            {
                                e.Row.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Yellow);
                                e.Row.IsEnabled = true;
                            }
                            else
                            {
                                e.Row.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightGray);
                                e.Row.IsEnabled = false;
                            }
                        }
                    }
                }
            }
        }
    }
}
