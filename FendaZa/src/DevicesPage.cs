/*
 * Lists nearby Bluetooth LE devices, connects to the one the user picks or to one chosen
 * automatically, offers a firmware update when the device reports one, and then opens a
 * PlaylistPage for the connected device. Each appearance of the page starts a scan in
 * RefreshDeviceListView, which cancels the previous scan's token, waits for permissions and
 * Bluetooth, starts the auto-connect timer and then the search. The finder's DeviceListUpdate
 * events fill the bound list through BLEDeviceFound, which can connect straight to the
 * last-connected device. The token source, the auto-connect flag and the firmware-update flag are
 * shared by these handlers.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using System.Collections.ObjectModel;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.Exceptions;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.Permissions;
using Acr.UserDialogs;
using Plugin.Permissions.Abstractions;

namespace FendaZa
{
    public class DevicesPage : ContentPage
    {
        private ListView _devicesListView;
        private Label _scanningLabel;

        /// <summary>
        /// True only while UpdateFirmwareThrows is awaited, so connection drops during an update
        /// skip the alert and navigation in DeviceConnectionLost.
        /// </summary>
        private bool _firmwareUpdateInProgress = false;
        /// <summary>
        /// Bound as the ListView's ItemsSource. It is cleared at the start of every scan, filled by
        /// BLEDeviceFound, and its count is read by AutoConnectThread.
        /// </summary>
        private ObservableCollection<DeviceData> _devicesList = new ObservableCollection<DeviceData>();
        /// <summary>
        /// Replaced on every refresh. Cancelling it ends the previous scan's permission loop,
        /// search and auto-connect delay, and BLEDeviceFound also cancels it before connecting to
        /// the last-used device.
        /// </summary>
        private CancellationTokenSource _deviceListSearchCancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Set to false by the first ConnectToDevice call and never set back to true on this page,
        /// so automatic connection only happens before the first connect attempt.
        /// </summary>
        private bool _autoConnectEnabled = true;

        public DevicesPage()
        {
            BackgroundColor = (Color)(App.ResourceDictionary["background_color"]);

            // Each row is a DevicesPageViewCell that receives this page. A pull-to-refresh raises
            // Refreshing, which restarts the scan.
            _devicesListView = new ListView()
            {
                BackgroundColor = (Color)(App.ResourceDictionary["background_color"]),
                RowHeight = 100,
                IsPullToRefreshEnabled = true,
                ItemsSource = _devicesList,
                ItemTemplate = new DataTemplate(() => { return new DevicesPageViewCell(this); }),
            };
            // Proportional bounds (0,0,1,1) with all flags make the list fill its whole
            // AbsoluteLayout.
            AbsoluteLayout.SetLayoutBounds(_devicesListView, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(_devicesListView, AbsoluteLayoutFlags.All);

            _scanningLabel = new Label
            {
                Text = "Scanning...",
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                TextColor = (Color)(App.ResourceDictionary["link_color"]),
            };
            // Centred at (.5,.5) at full size, so the label's Center options place the text in the
            // middle of the bottom bar.
            AbsoluteLayout.SetLayoutBounds(_scanningLabel, new Rectangle(.5, .5, 1, 1));
            AbsoluteLayout.SetLayoutFlags(_scanningLabel, AbsoluteLayoutFlags.All);

            var needHelpLabel = new Label
            {
                Text = "Help",
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.End,
                TextColor = (Color)(App.ResourceDictionary["link_color"]),
            };
            // Anchored at (1,1) at full size, and the End options push the text to the
            // bottom-right corner of the bar.
            AbsoluteLayout.SetLayoutBounds(needHelpLabel, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(needHelpLabel, AbsoluteLayoutFlags.All);

            // The upper layout expands to take the remaining height, while the lower layout is the
            // bottom bar holding the status and help labels.
            Content = new StackLayout
            {
                Padding = 0,
                Children =
                {
                new AbsoluteLayout
                {
                    Padding = 10,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Children =
                    {
                        _devicesListView,
                    }
                },
                new AbsoluteLayout
                {
                    Padding = 10,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.End,
                    BackgroundColor = (Color)(App.ResourceDictionary["navbar_background_color"]),
                    Children =
                    {
                        _scanningLabel,
                        needHelpLabel,
                    }
                }
                                    
                }
            };

            Title = "Devices";

            BLEDeviceFinder.Instance.DeviceListUpdate += BLEDeviceFound;
            BLEDeviceFinder.Instance.DeviceConnectionLost += DeviceConnectionLost;
            _devicesListView.Refreshing += RefreshDeviceListView;
            _devicesListView.ItemTapped += DevicesListView_ItemTapped;
            var needHelpGesture = new TapGestureRecognizer();
            // Tapping Help opens the FAQ page through the platform's URI handler.
            needHelpGesture.Tapped += (x, y) => { Device.OpenUri(new Uri("https://vendor.example/pages/faq_app")); };
            needHelpLabel.GestureRecognizers.Add(needHelpGesture);
            var scanningGesture = new TapGestureRecognizer();
            // Tapping the status label starts a new scan, but only when the label is enabled,
            // which is after a scan has finished.
            scanningGesture.Tapped += _scanningLabel_Clicked;
            _scanningLabel.GestureRecognizers.Add(scanningGesture);
        }

        /// <summary>
        /// Raised by the finder when a connected device drops. The UI work is posted to the main
        /// thread.
        /// </summary>
        private void DeviceConnectionLost(object sender, DeviceErrorEventArgs e)
        {
            if(_firmwareUpdateInProgress)
            {
                return;
            }

            Device.BeginInvokeOnMainThread(async () =>
            {
                // Hides any loading overlay, such as the one from AutoConnectThread, before the
                // alert is shown.
                Acr.UserDialogs.UserDialogs.Instance.HideLoading();
                await UserDialogs.Instance.AlertAsync("Connection to device lost!");
                GoBackToDevicesPage();
            });
        }

        /// <summary>
        /// Removes index 2 until at most three pages remain, then pops the top page if it is not
        /// this one. For example, a five-page stack [0,1,2,3,4] becomes [0,1,4] and then [0,1].
        /// </summary>
        private async void GoBackToDevicesPage()
        {
            while (Navigation.NavigationStack.Count > 3)
            {
                Navigation.RemovePage(Navigation.NavigationStack[2]);
            }

            if (Navigation.NavigationStack[Navigation.NavigationStack.Count-1] != this)
            {
                await Navigation.PopAsync(false);
            }
        }

        private void _scanningLabel_Clicked(object sender, EventArgs e)
        {
            if (_scanningLabel.IsEnabled)
            {
                RefreshDeviceListView(null, null);
            }
        }


        /// <summary>
        /// Cancelling the old token makes an older, still-running call throw
        /// OperationCanceledException and return early without touching the UI. Only the newest
        /// call restores the label and the pull-to-refresh setting.
        /// </summary>
        private async void RefreshDeviceListView(object sender, EventArgs e)
        {
            _deviceListSearchCancellationTokenSource.Cancel();
            _deviceListSearchCancellationTokenSource = new CancellationTokenSource();
            var localToken = _deviceListSearchCancellationTokenSource.Token;

            // Ends the pull spinner at once and disables pulling while scanning, so a second pull
            // cannot start an overlapping refresh.
            _devicesListView.EndRefresh();
            _devicesListView.IsPullToRefreshEnabled = false;
            _scanningLabel.Text = "Searching...";
            _scanningLabel.IsEnabled = false;
            _devicesList.Clear();

            try
            {
                // Repeats until location permission and Bluetooth are both available. Each failed
                // pass awaits an alert, so the user is prompted again after dismissing it, and
                // only cancellation leaves the loop any other way.
                while (!await CheckForBlueToothPermissions(localToken))
                {
                    localToken.ThrowIfCancellationRequested();
                }

                // Stops any search still running before the new one starts.
                await BLEDeviceFinder.Instance.StopSearchingForDevicesAsync();

                if (_autoConnectEnabled)
                {
                    // Not awaited, so its two-second wait runs alongside the search started below
                    // and sees the devices it adds.
                    AutoConnectThread(localToken);
                }

                try
                {
                    // Found devices arrive through the DeviceListUpdate event rather than through
                    // this call's result.
                    await BLEDeviceFinder.Instance.StartSearchForDevicesAsync(localToken);
                }
                catch (OperationCanceledException)
                {
                    // Rethrown so that cancellation reaches the outer handler instead of being
                    // shown as a scan error.
                    throw;
                }
                catch (Exception ex)
                {
                    await UserDialogs.Instance.AlertAsync(ex.Message, "Unable to scan for devices!", null, localToken);
                }
            }
            catch (OperationCanceledException)
            {
                // A cancelled scan leaves the label and the pull setting to whichever call
                // cancelled it.
                return;
            }


            // Reached when the search finishes normally or after its error alert has been
            // dismissed.
            _scanningLabel.Text = "Click to Search Again";
            _scanningLabel.IsEnabled = true;
            _devicesListView.IsPullToRefreshEnabled = true;
        }

        /// <summary>
        /// Shows a loading overlay for two seconds, then connects only if exactly one device has
        /// been found. With two devices it returns false and the user taps one instead. If
        /// cancellation arrives during the delay, Task.Delay throws, the using block still disposes
        /// the overlay, and the exception stays on the returned task.
        /// </summary>
        private async Task<bool> AutoConnectThread(CancellationToken cancellationToken)
        {
            using (UserDialogs.Instance.Loading("Searching for devices", null, null, true))
            {
                await Task.Delay(2000, cancellationToken);
            }
            if (!cancellationToken.IsCancellationRequested && _devicesList.Count == 1)
            {
                var data = _devicesList[0];
                
                // Devices that are already known or open for bonding connect without asking.
                if (data.OpenBonding || data.KnownDevice)
                {
                    ConnectToDevice(data);
                    return true;
                }

                // An unpaired single device connects only after the user confirms.
                if (await UserDialogs.Instance.ConfirmAsync("We found one device, but it is not paired with your phone/tablet.  If you want to connect to it, press the blue 'Link' button on the battery pack until it begins flashing, then press 'Connect'", "Found a device", "Connect", "Cancel"))
                {
                    ConnectToDevice(data);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Unsubscribes during handling so that extra taps while the dialog is open do not start
        /// further connections. ConnectToDevice is not awaited, so the handler is resubscribed as
        /// soon as the connection begins, while the list itself stays disabled.
        /// </summary>
        private async void DevicesListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            _devicesListView.ItemTapped -= DevicesListView_ItemTapped;
            ((ListView)sender).SelectedItem = null;

            DeviceData data = (DeviceData)(e.Item);
            bool connect = true;

            // A disabled device needs the user to confirm before connecting, and Cancel leaves
            // connect false.
            if (data.Disabled)
            {
                connect = await UserDialogs.Instance.ConfirmAsync("The selected device is not paired with your phone/tablet.  If you want to connect to it, press the blue 'Link' button on the battery pack until it begins flashing, then press 'Connect'", "Device Not Paired", "Connect", "Cancel");
            }

            if (connect)
            {
                ConnectToDevice(data);
            }
            _devicesListView.ItemTapped += DevicesListView_ItemTapped;
        }

        /// <summary>
        /// Disables the list and auto-connect, stops the search and connects. It then handles a
        /// required or optional firmware update and either opens the playlist page or restarts the
        /// scan. Any failure leaves bleDevice null, which leads to a rescan.
        /// </summary>
        private async void ConnectToDevice(DeviceData d)
        {
            _devicesListView.IsEnabled = false;
            _autoConnectEnabled = false;
            await BLEDeviceFinder.Instance.StopSearchingForDevicesAsync();

            IDevice device = d.IDevice;
            DeviceInfo di = d.DbDevice;

            BLEDevice bleDevice = null;
            try
            {
                // Both catch blocks disconnect and alert but leave bleDevice null, so the method
                // falls through to the rescan at the end.
                bleDevice = await BLEDeviceFinder.Instance.ConnectToDeviceThrows(device, di);
            }  catch (TimeoutException)
            {
                await BLEDeviceFinder.Instance.DisconnectFromDevice(device);
                await UserDialogs.Instance.AlertAsync("Try reconnecting.", "Connection timed out!");
            }
            catch (Exception excep)
            {
                await BLEDeviceFinder.Instance.DisconnectFromDevice(device);
                await UserDialogs.Instance.AlertAsync(excep.Message, "Unable to connect!");
            }


            if (bleDevice != null)
            {
                try
                {
                    bool okayUpdate = false;
                    // Declining a required update disconnects, restarts the scan and returns
                    // before the navigation code runs.
                    if (bleDevice.FirmwareUpdateRequired)
                    {
                        if (!await UserDialogs.Instance.ConfirmAsync("This version of the app requires a software update of your device.  It will take approximately 1 minute to update.", "Device Update Required", "Continue", "Cancel"))
                        {
                            await BLEDeviceFinder.Instance.DisconnectFromDevice(device);
                            RefreshDeviceListView(null, null);
                            _devicesListView.IsEnabled = true;
                            return;
                        }
                        okayUpdate = true;
                    }
                    else if (bleDevice.FirmwareUpdateAvailable)
                    {
                        // Choosing Later keeps the connection with the current firmware.
                        okayUpdate = await UserDialogs.Instance.ConfirmAsync("There is a new verison of software available for your device.  It will take approximately 1 minute to update.  Can we update it now?", "Device Update Available", "Update Now", "Later");
                    }

                    if(okayUpdate)
                    {
                        _firmwareUpdateInProgress = true;
                        // The update returns a BLEDevice that replaces the one connected before
                        // the update.
                        bleDevice = await bleDevice.UpdateFirmwareThrows();
                        _firmwareUpdateInProgress = false;
                    }
                }
                catch (Exception excep)
                {
                    // Clears the flag so that later connection drops are handled again.
                    _firmwareUpdateInProgress = false;
                    await BLEDeviceFinder.Instance.DisconnectFromDevice(device);
                    await UserDialogs.Instance.AlertAsync(excep.Message, "Unable to update software!");
                    // Set to null so the code below rescans instead of opening the playlist page.
                    bleDevice = null;
                }
            }

            if (bleDevice != null)
            {
                // Stored so that BLEDeviceFound can recognise this device in a later scan.
                AppProps.LastConnectedGuid = device.Id;
                await Navigation.PushAsync(new PlaylistPage(bleDevice));
            }
            else
            {
                RefreshDeviceListView(null, null);
            }
            _devicesListView.IsEnabled = true;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Runs on every appearance, including a return from PlaylistPage, so the list is
            // always rebuilt.
            RefreshDeviceListView(null, null);
        }

        /// <summary>
        /// Returns true only when location permission is granted (Android only; other platforms
        /// count it as granted) and Bluetooth is enabled. Cancellation surfaces as
        /// OperationCanceledException, while other failures show an alert and return false.
        /// </summary>
        protected async Task<bool> CheckForBlueToothPermissions(CancellationToken localToken)
        {
            var locationPermissionGranted = false;
            var bleOn = false;
            if (Device.RuntimePlatform == "Android")
            { 
                try
                {
                    var status = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Location);
                    if (status != PermissionStatus.Granted)
                    {
                        // Shows the explanation before the request only when the permission plugin
                        // reports that a rationale should be shown.
                        if (await CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync(Permission.Location))
                        {
                            await UserDialogs.Instance.AlertAsync("In order to access Bluetooth devices we need location permissions.", null, null, localToken);
                        }

                        var results = await CrossPermissions.Current.RequestPermissionsAsync(new[] { Permission.Location });
                        // If the result has no Location entry, status keeps its earlier
                        // non-granted value, and the denied alert follows.
                        if (results.ContainsKey(Permission.Location))
                        {
                            status = results[Permission.Location];
                        }
                    }

                    if (status == PermissionStatus.Granted)
                    {
                        locationPermissionGranted = true;
                    }
                    else
                    {
                        await UserDialogs.Instance.AlertAsync("Can not continue, try again.", "Location Denied", null, localToken);
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception)
                {
                    // Other errors leave permission ungranted, so the caller's loop asks again.
                    await UserDialogs.Instance.AlertAsync("Unable to get Bluetooth permission", null, null, localToken);
                }
            }
            else
            {
                locationPermissionGranted = true;
            }

            // Checked here so that a scan cancelled during the permission dialogs does not go on
            // to show the Bluetooth alert.
            localToken.ThrowIfCancellationRequested();
            if (locationPermissionGranted)
            {
                if (BLEDeviceFinder.Instance.IsBluetoothEnabled())
                {
                    bleOn = true;
                }
                else
                {
                    await UserDialogs.Instance.AlertAsync("To continue please enable Bluetooth in your smartphone/tablet device settings.", null, null, localToken);
                }
            }

            return locationPermissionGranted && bleOn;
        }

        /// <summary>
        /// Looks up the advertised name and ignores devices whose name has no matching DeviceInfo.
        /// Every matched device is added to the list. While auto-connect is on, a known or
        /// open-bonding device whose Id equals the last-connected Id is connected at once.
        /// </summary>
        private void BLEDeviceFound(object sender, BLEDeviceFinder.DeviceListUpdateArgs e)
        {
            DeviceInfo di = DeviceInfo.GetDeviceByBLEName(e.Args.Device.Name);
            if (di == null)
            {
                Trace.Message("Unknown device type found!  Ignoring '" + e.Args.Device.Name + "'");
                return;
            }
            var data = new DeviceData(e.Args.Device, di, e.PersonalName, e.OpenBonding, e.KnownDevice);
            _devicesList.Add(data);

            if (_autoConnectEnabled)
            {
                if (data.KnownDevice || data.OpenBonding)
                {
                    if (data.IDevice.Id.Equals(AppProps.LastConnectedGuid))
                    {
                        // Cancelling first ends the running refresh and the AutoConnectThread
                        // delay, so that thread cannot start a second connection to the same list.
                        _deviceListSearchCancellationTokenSource.Cancel();
                        ConnectToDevice(data);
                    }
                }
            }
        }

    }
}
