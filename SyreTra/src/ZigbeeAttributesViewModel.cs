/*
 * Lists and edits the attributes of one device on an LTUbisys controller, identified by a 16-bit
 * address. RefreshAttributes reads the attributes on a worker thread, keeps the device's attribute
 * table and then invokes DisplayAttributesAction. Rows in listItems are DataItem objects, and a
 * change to a row's Value writes that value back to the device unless its attribute is read-only.
 * Controller errors arrive through OnZCLError, which is subscribed in the constructor and removed
 * in CloseWindow, and are shown in a message box.
 */
using Evvarix.Helpers;
using MvvmFoundation.Wpf;
using PILEDControl;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Ubisys;

namespace SyreTra
{
    public class DataItem : ObservableObject
    {
        private string _value;
        public bool IsCluster;
        public string Identifier { get; set; }
        public string Name { get; set; }
        public string Value
        {
            get { return _value; }
            set 
            {
                // Notifying only on a real change means that assigning the same text again does
                // not trigger another device write.
                if(_value!=value)
                {
                    _value = value;
                    RaisePropertyChanged("Value");
                } 
            }
        }
        public bool? ReadOnly { get; set; }
        public ZB_Attribute attr { get; set; }
    }

    class ZigbeeAttributesViewModel : ObservableObject
    {
        LTUbisys _ccd;
        ushort _address;
        ReadOnlyDictionary<CLUSTER_ID, Dictionary<int, ZB_Attribute>> _attributes;
        bool _isBusy;
        string _errorText;

        public ushort Address
        {
            get
            {
                return _address;
            }
        }
        public ItemsChangeObservableCollection<DataItem> listItems { get; set; }
        public ReadOnlyDictionary<CLUSTER_ID, Dictionary<int, ZB_Attribute>> Attributes
        {
            get
            {
                return _attributes;
            }
        }
        public Action CloseAction { get; set; }
        public Action DisplayAttributesAction { get; set; }
        public bool IsBusy
        {
            get { return _isBusy; }
            private set
            {
                _isBusy = value;
                RaisePropertyChanged("IsBusy");
            }
        }

        public string ErrorText
        {
            get { return _errorText; }
            set
            {
                _errorText = value;
                MessageBox.Show(_errorText, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        public ZigbeeAttributesViewModel(LTUbisys ccd, ushort wAddress)
        {
            _ccd = ccd;
            _address = wAddress;
            listItems = new ItemsChangeObservableCollection<DataItem>();
            // Each item's property changes reach ItemChanged, with the item as sender.
            listItems.ItemChanged += ItemChanged;

            // The handler stays attached until CloseWindow runs, so the view must call CloseWindow
            // when it closes, and CloseAction must be set before that call.
            _ccd.OnZCLError += OnZCLError;
        }

        private void ItemChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Value")
            {
                if (sender != null)
                {
                    if (sender is DataItem)
                    {
                        // Only Value changes cause a write. Edits to Name or Identifier are
                        // ignored.
                        WriteAttribute((sender as DataItem).attr, (sender as DataItem).Value);
                    }
                }
            }
        }

        private void OnZCLError(ushort ClusterID, ushort SourceAddress, byte Cmd, byte Status, string Msg)
        {
            // For example, SourceAddress 4660 with Cmd 10 and Status 5 gives "Src:0x1234",
            // "Cmd=0x0a" and "(0x05)". A cluster ID with no CLUSTER_ID name shows an empty name
            // before its hex value.
            ErrorText = string.Format("Src:0x{0:x4} Cluster:{1} ({2:X4}), Cmd=0x{3:x2},  Status={4} (0x{5:x2})", SourceAddress, Enum.GetName(typeof(CLUSTER_ID), ClusterID), ClusterID, Cmd, Msg, Status);
        }

        public ICommand RefreshAttributesCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    RefreshAttributes();
                });
            }
        }
        public void CloseWindow()
        {
            _ccd.OnZCLError -= OnZCLError;
            listItems.Clear();
            CloseAction();

        }

        public async void RefreshAttributes()
        {
            try
            {
                IsBusy = true;
                if (_ccd != null)
                {
                    // The read runs on the thread pool, and the code after the await resumes on
                    // the calling context.
                    await Task.Run(() =>
                    {
                        _ccd.ReadAttributes(_address);
                    });

                    // An address missing from Devices throws. The catch then clears IsBusy and
                    // shows the message.
                    if (_ccd.Devices[_address].Attributes != null)
                    {
                        _attributes = _ccd.Devices[_address].Attributes;
                        System.Threading.Thread.Sleep(500);

                        // DisplayAttributesAction must be set before a refresh, since it is
                        // invoked without a null check.
                        DisplayAttributesAction();

                        if (_ccd.Devices[_address].Name == string.Empty)
                        {
                            // A device with an empty name takes the StringVal of attribute 5 in
                            // the BASIC cluster. It throws if that entry is absent.
                            _ccd.Devices[_address].Name = _attributes[CLUSTER_ID.BASIC][5].StringVal;
                        }
                    }
                }
                IsBusy = false;
            }
            catch (Exception ex)
            {
                IsBusy = false;
                ErrorText = ex.Message;
            }
        }
        private void WriteAttribute(ZB_Attribute attr, string Value)
        {
            try
            {
                if (_ccd != null)
                {
                    if (attr != null)
                    {
                        // Null attributes and read-only ones are skipped silently. Write failures
                        // are shown through ErrorText.
                        if (!attr.ReadOnly)
                        {
                            _ccd.WriteAttribute(_address, attr, Value, 255);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorText = ex.Message;
            }
        }
    }
}
