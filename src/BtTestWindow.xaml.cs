/*
 * Scans for nearby Bluetooth devices whose class of device is toy robot, keeps the bound BtDevices
 * list in step with a DeviceWatcher on the UI thread, and pairs the selected device. The window is
 * its own DataContext, so the XAML binds straight to BtDevices, SelectedDevice and the three
 * commands. The _isScanning flag is shared: the start and stop commands set it, and the watcher's
 * Stopped handler reads it to decide whether to start again. Pairing goes through the device's
 * custom pairing object and reports the outcome in a message box.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using Windows.Foundation;

namespace Com.Lego.Flipper.Windows
{
    /// <summary>
    /// Interaction logic for BtTestWindow.xaml
    /// </summary>
    public partial class BtTestWindow : Window, INotifyPropertyChanged
    {
        public BtTestWindow()
        {
            this.InitializeComponent();
            // The collection is created before DataContext is set, so the first binding pass finds
            // a list rather than null.
            this.BtDevices = new ObservableCollection<BtDevice>();
            this.DataContext = this;
        }

        public ObservableCollection<BtDevice> BtDevices { get; set; }
        
        private BtDevice _selectedDevice;
        public BtDevice SelectedDevice
        {
            get { return _selectedDevice; }
            // Raising the change lets the view and ConnectCommand see the same selection.
            set { _selectedDevice = value; this.OnPropertyChanged("SelectedDevice"); }
        }

        public ICommand StartScanCommand
        {
            get
            {
                // Each read of the property builds a new command whose CanExecute is always true,
                // so the button never greys out; the _isScanning check is what keeps a second
                // click from creating a second watcher.
                return new BaseCommand(obj =>
                {
                    if (!this._isScanning)
                    {
                        this._isScanning = true;
                        this.StartScanning();
                    }
                }, obj => { return true; });
            }
        }

        public ICommand StopScanCommand
        {
            get
            {
                return new BaseCommand(obj =>
                {
                    if (_isScanning)
                    {
                        // The flag is cleared before Stop, otherwise the Stopped handler would see
                        // scanning still wanted and start the watcher again.
                        _isScanning = false;
                        StopScanning();
                    }
                }, obj => { return true; });
            }
        }

        public ICommand ConnectCommand
        {
            get
            {
                // The async lambda becomes an async void Action, so an exception thrown while
                // connecting is not seen by the caller and ends the program. With no device
                // selected there is nothing to connect to.
                return new BaseCommand(
                    async obj =>
                    {
                        if (SelectedDevice != null)
                        {
                            await this.DoConnect(SelectedDevice);
                        }
                    }, obj => { return true; });
            }
        }

        /// <summary>
        /// Passes CanExecute and Execute straight to the delegates given to the constructor;
        /// CanExecuteChanged is raised only through OnCanExecuteChanged.
        /// </summary>
        private class BaseCommand : ICommand
        {
            private Action<object> _execute;

            private Func<object, bool> _canexecute;

            public event EventHandler CanExecuteChanged;

            public BaseCommand(Action<object> execute, Func<object, bool> canexecute)
            {
                this._execute = execute;
                this._canexecute = canexecute;
            }

            public void OnCanExecuteChanged()
            {
                this.CanExecuteChanged?.Invoke(this, new EventArgs());
            }

            public bool CanExecute(object parameter)
            {
                return this._canexecute(parameter);
            }

            public void Execute(object parameter)
            {
                this._execute(parameter);
            }
        }

        /// <summary>
        /// True from StartScanCommand until StopScanCommand; it also guarantees that StopScanning
        /// only runs after a watcher exists.
        /// </summary>
        private bool _isScanning;
        /// <summary>
        /// Replaced by each StartScanning, so StopScanning always stops the latest watcher.
        /// </summary>
        private DeviceWatcher _watcher;

        void StartScanning()
        {
            // Limits the query to major class Toy, minor class ToyRobot and no service
            // capabilities; other devices never reach the list.
            var deviceSelector = BluetoothDevice
                .GetDeviceSelectorFromClassOfDevice(BluetoothClassOfDevice.FromParts(
                    BluetoothMajorClass.Toy, 
                    BluetoothMinorClass.ToyRobot, 
                    BluetoothServiceCapabilities.None));

            // The extra property keys are fetched with each result; BtDevice reads the IsConnected
            // entry from DevInfo.Properties.
            this._watcher = DeviceInformation.CreateWatcher(
                deviceSelector,
                new[] {
                    "System.ItemNameDisplay",
                    "System.Devices.Aep.IsConnected",
                    "System.Devices.Aep.DeviceAddress",
                    "System.Devices.Aep.ProtocolId"
                });

            this._watcher.Added += (s, e) =>
            {
                // Watcher events arrive off the UI thread, and the bound ObservableCollection must
                // change on the dispatcher thread. An entry with the same Id is removed first, so
                // a repeated Added replaces the device instead of listing it twice.
                base.Dispatcher.Invoke(() =>
                {
                    var match = BtDevices.FirstOrDefault(d => d.Id == e.Id);
                    if (match != null)
                    {
                        BtDevices.Remove(match);
                    }

                    BtDevices.Add(new BtDevice(e));
                });
            };
            this._watcher.Removed += (s, e) =>
            {
                base.Dispatcher.Invoke(() =>
                {
                    var match = BtDevices.FirstOrDefault(d => d.Id == e.Id);
                    if (match != null)
                    {
                        BtDevices.Remove(match);
                    }
                });
            };
            this._watcher.Updated += (s, e) =>
            {
                base.Dispatcher.Invoke(() =>
                {
                    var match = BtDevices.FirstOrDefault(d => d.Id == e.Id);
                    if (match != null)
                    {
                        // BtDevice raises no change events, so after applying the update the entry
                        // is removed and re-added to make the list redraw; this also moves it to
                        // the end.
                        match.DevInfo.Update(e);
                        BtDevices.Remove(match);
                        BtDevices.Add(match);
                    }
                });
            };
            this._watcher.EnumerationCompleted += (s, e) =>
            {
                
            };
            // A stop while scanning is still wanted starts the watcher again; after StopScanning
            // it stays stopped.
            this._watcher.Stopped += (s, e) =>
            {
                if (this._isScanning)
                {
                    // Restarts the same watcher object with the same selector and handlers.
                    this._watcher.Start();
                }
            };

            this._watcher.Start(); 
        }

        void StopScanning()
        {
            this._watcher.Stop();
        }

        /// <summary>
        /// Wraps one DeviceInformation; Id, Name and IsEnabled are read live from it, so Update in
        /// the Updated handler shows up on the next read.
        /// </summary>
        public class BtDevice
        {
            public BtDevice(DeviceInformation devinfo)
            {
                DevInfo = devinfo;
            }

            public DeviceInformation DevInfo { get;  }
            
            public String Id => this.DevInfo.Id;
            public String Name => this.DevInfo.Name; 
            public bool IsEnabled => this.DevInfo.IsEnabled;
            /// <summary>
            /// A missing property gives null, which Convert.ToBoolean turns into false.
            /// </summary>
            bool IsConnected => Convert.ToBoolean(DevInfo.Properties["System.Devices.Aep.IsConnected"]);

            public override string ToString()
            {
                return this.Id + ": " + this.Name;
            }
        }
        

        /// <summary>
        /// Opens the device by Id, pairs it with ConfirmOnly through custom pairing, then reports
        /// the result. The using declaration disposes the BluetoothDevice when the method returns.
        /// </summary>
        async Task DoConnect(BtDevice device)
        {
            using var bluetoothDevice = await BluetoothDevice.FromIdAsync(device.Id);

            // Device pairing
            var devicePairingKinds = DevicePairingKinds.ConfirmOnly;
            var customPairing = device.DevInfo.Pairing.Custom;
            TypedEventHandler<DeviceInformationCustomPairing, DevicePairingRequestedEventArgs> pairingRequestedHandler = async (a, b) =>
            {
                // A confirm-only request is accepted at once with no deferral, because nothing
                // needs to wait.
                if (b.PairingKind == DevicePairingKinds.ConfirmOnly)
                {
                    b.Accept();
                    return;
                }

                // For other kinds the deferral keeps the request open while the PIN is fetched on
                // the dispatcher through the TaskCompletionSource; Complete is called only after
                // Accept(pin).
                var defer = b.GetDeferral();

                var tcs = new TaskCompletionSource<string>();
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    tcs.SetResult("1234");
                }));
                var pin = await tcs.Task;

                b.Accept(pin);
                defer.Complete();
            };
            customPairing.PairingRequested += pairingRequestedHandler;
            var result = await customPairing.PairAsync(devicePairingKinds);
            // Removed once PairAsync returns, so repeated connects to the same device do not stack
            // handlers on its pairing object.
            customPairing.PairingRequested -= pairingRequestedHandler;

            this.Dispatcher.Invoke(() =>
            {
                // A null result shows "Already paired" instead of a status.
                MessageBox.Show("Paired: " + (result?.Status.ToString() ?? "Already paired"));
            });
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string name)
        {
            // Raised only by the SelectedDevice setter.
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
