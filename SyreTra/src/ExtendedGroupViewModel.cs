/*
 * Lets the user type a boolean expression over DeviceData and selects every device of the assigned
 * color control device that it matches. The SelectedExpression setter compiles the text with a
 * DynamicExpresso Interpreter and filters the device group's values. It stores the matching
 * addresses in SelectedDevices and SelectedLights. An expression that matches at least one device
 * is added once to SavedItems. SavedItems is loaded from a text file in the common application
 * data folder at construction, and written back only when the window closes with OK.
 */
using MvvmFoundation.Wpf;
using PILEDControl;
using DynamicExpresso;
using System.Linq;
using Evvarix.Helpers;
using System;
using System.Windows.Input;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows;
using System.IO;

namespace SyreTra
{
    class ExtendedGroupViewModel : ObservableObject
    {
        private const string ExtendedGroupsFile = "ExtendedGroups.txt";
        /// <summary>
        /// Set once in the constructor and shared by ReadSavedItems and WriteSavedItems, so both
        /// always use the same file.
        /// </summary>
        private string ExtendedGroupsFileAndPath;

        private Evvarix.SyreTra _p;
        /// <summary>
        /// Cleared at the start of every CheckExpression call, so it only ever holds the result of
        /// the latest evaluation.
        /// </summary>
        public List<int> SelectedDevices;
        /// <summary>
        /// Replaced with a fresh dictionary only when a device is assigned and parsing succeeds;
        /// otherwise it keeps the previous instance, or stays null.
        /// </summary>
        public ObservableConcurrentDictionary<ushort, DeviceData> SelectedLights;
        public List<string> SavedItems { get; private set; }

        public Action CloseAction { get; set; }
        public bool Result { get; private set; }

        private string _errorText = null;
        public string ErrorText
        {
            get { return _errorText; }
            // Every assignment opens a modal error box, so the caller blocks until the user
            // dismisses it.
            set
            {
                _errorText = value;
                MessageBox.Show(_errorText, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        private Interpreter interpreter = null;
        private string _selectedExpression = null;
        public string SelectedExpression
        {
            get { return _selectedExpression; }
            // An expression that fails or matches nothing leaves the previous expression stored
            // but sets Result to false. Raising both notifications makes bound controls re-read
            // the kept value and the validity flag.
            set
            {
                Result = CheckExpression(value);
                if (Result)
                {
                    _selectedExpression = value;
                }
                RaisePropertyChanged("SelectedExpression");
                RaisePropertyChanged("Result");
            }
        }
                
        private Logger _log = null;

        public ExtendedGroupViewModel(Evvarix.SyreTra p)
        {
            _log = Logger.GetInstance();
            _log.Debug("ExtendedGroupViewModel");

            _p = p;
            Result = false;
            interpreter = new Interpreter();
            _selectedExpression = string.Empty;

            SelectedDevices = new List<int>(5);
            SavedItems = new List<string>(5);

            // CommonApplicationData is per machine, so every user of this machine shares the same
            // saved expressions.
            ExtendedGroupsFileAndPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ExtendedGroupsFile);
            ReadSavedItems();
        }


        /// <summary>
        /// Each line becomes one entry, appended after whatever SavedItems already holds, with no
        /// duplicate check.
        /// </summary>
        private void ReadSavedItems()
        {
            if (File.Exists(ExtendedGroupsFileAndPath))
            {
                string line;
                using (StreamReader file = new StreamReader(ExtendedGroupsFileAndPath))
                {
                    while ((line = file.ReadLine()) != null)
                    {
                        SavedItems.Add(line);
                    }
                }
            }
        }

        private void WriteSavedItems()
        {
            // The StreamWriter overwrites the file, replacing its contents with the current list.
            using (StreamWriter outputFile = new StreamWriter(ExtendedGroupsFileAndPath))
            {
                foreach (var line in SavedItems)
                {
                    outputFile.WriteLine(line);
                }
            }            
        }

        // COMMANDS

        public ICommand IdentifyLightCommand
        {
            get { return new RelayCommand(() => { this.IdentifyLight(); }); }
        }

        public ICommand OKCommand
        {
            // OK persists the saved expressions through CloseWindow; Cancel closes without
            // writing.
            get { return new RelayCommand(() => { this.CloseWindow(true); }); }
        }

        public ICommand CancelCommand
        {
            get { return new RelayCommand(() => { this.CloseWindow(false); }); }
        }

        // FUNCTIONS

        private void CloseWindow(bool ok)
        {
            Result = ok;
            if (Result)
            {
                WriteSavedItems();
            }
            // The view must assign CloseAction before either command runs.
            CloseAction();
        }
        
        private void IdentifyLight()
        {            
            if (_p.AssignedColorControlDevice != null)
            {
                // A device that does not implement IIdentify is skipped silently. Each selected
                // address is cast from int to uint and identified with argument 3 in Uint16 mode.
                if ((_p.AssignedColorControlDevice as IIdentify) != null)
                {
                    foreach (int address in SelectedDevices)
                    {
                        (_p.AssignedColorControlDevice as IIdentify).Identify((uint)address, 3, DestinationMode.Uint16);
                    }
                }
            }
        }
        
        private bool CheckExpression(string val)
        {
            try
            {
                SelectedDevices.Clear();
                if (val.Length > 0)
                {
                    _log.Debug(val);
                    if (_p.AssignedColorControlDevice != null)
                    {
                        // The text is compiled as a predicate taking one DeviceData, so it must
                        // reference that parameter to filter anything.
                        Func<DeviceData, bool> lambda = interpreter.ParseAsDelegate<Func<DeviceData, bool>>(val);


                        var res = (_p.AssignedColorControlDevice as ColorControlDeviceGroups).Devices.Values.Where(lambda);
                        SelectedLights = new ObservableConcurrentDictionary<ushort, DeviceData>();
                        foreach (DeviceData d in res)
                        {
                            SelectedDevices.Add(d.Address);
                            SelectedLights.Add(d.Address, d);
                        }
                        
                    }
                }
                // An empty string, or no assigned device, leaves SelectedDevices empty and returns
                // false. For example, an expression matching three devices returns true and is
                // remembered if new.
                if (SelectedDevices.Count > 0)
                {
                    if (!SavedItems.Contains(val))
                    {
                        SavedItems.Add(val);
                    }
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Parse errors and any failure while filtering land here, are logged and are shown
                // to the user, and the expression is treated as invalid.
                _log.Error(ex.Message);
                ErrorText = ex.Message;
                return false;
            }
        }

    }
}
