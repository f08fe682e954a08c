/*
 * Builds a settings page for one BLE device, with an entry for its name and a picker for its
 * display shutdown time, and writes both to the device when Save is tapped. The picker's labels
 * and device values come from one shared option list, so a picker index maps straight back to a
 * device value. Save and Cancel pop the page only while the device is connected. A caller can
 * await WaitTillClosed, which completes when the shared navigation page reports this page popped.
 * Other handlers clear the device's files, send a fixed set of stored designs, delete local design
 * records, or upload the local database file.
 */
using Plugin.BLE.Abstractions.Exceptions;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Acr.UserDialogs;
using Plugin.BLE.Abstractions;
using System.Threading;


namespace FendaZa
{
    public class DeviceSettingsPage : ContentPage
    {
        /// <summary>
        /// Supplies the initial name and sleep time, receives the saved values, and its Connected
        /// flag decides whether Save and Cancel leave the page.
        /// </summary>
        BLEDevice _bleDevice;
        Entry _deviceName;
        Picker _sleepTimePicker;
        /// <summary>
        /// Pairs a value sent to the device with the text shown in the picker.
        /// </summary>
        private class OptionValue
        {
            public int DeviceValue { get; set; }
            public string GuiText { get; set; }
        }

        /// <summary>
        /// The order matters: picker items are added in this order, so picker index i always means
        /// _sleepOptions[i]. Judging by the labels the values are seconds, and 0 stands for the
        /// disabled option.
        /// </summary>
        List<OptionValue> _sleepOptions = new List<OptionValue>
        {
            new OptionValue() {DeviceValue = 300, GuiText = "5 minutes" },
            new OptionValue() {DeviceValue = 900, GuiText = "15 minutes" },
            new OptionValue() {DeviceValue = 1800, GuiText = "30 minutes" },
            new OptionValue() {DeviceValue = 0, GuiText = "Disabled" },
        };

        public DeviceSettingsPage(BLEDevice device)
        {
            _bleDevice = device;

            BackgroundColor = (Color)App.ResourceDictionary["background_color"];

            _deviceName = new Entry
            {
                Text = _bleDevice.DeviceName,
                TextColor = (Color)App.ResourceDictionary["picker_text_color"],
                BackgroundColor = (Color)App.ResourceDictionary["picker_background_color"],
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                WidthRequest = 250f
            };

            _sleepTimePicker = new Picker()
            {
                Title = "Display Shutdown Time",
                TextColor = (Color)App.ResourceDictionary["picker_text_color"],
                BackgroundColor = (Color)App.ResourceDictionary["picker_background_color"],
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                WidthRequest = 250f
            };

            // Adding items in list order is what keeps picker positions and list positions in
            // step.
            foreach (OptionValue value in _sleepOptions)
            {
                _sleepTimePicker.Items.Add(value.GuiText);
            }

            // If the device reports a time that is not in the list, such as 600, FindIndex returns
            // -1 and the picker falls back to the 900 entry (index 1, "15 minutes"), so the picker
            // always starts with a valid selection.
            int sleepIndex = _sleepOptions.FindIndex((OptionValue x) => x.DeviceValue == _bleDevice.SleepTime);
            if(sleepIndex == -1)
            {
                sleepIndex = _sleepOptions.FindIndex((OptionValue x) => x.DeviceValue == 900);
            }
            _sleepTimePicker.SelectedIndex = sleepIndex;

            var tableView = new TableView
            {
                BackgroundColor = (Color)App.ResourceDictionary["background_color"],
                Intent = TableIntent.Settings,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Root = new TableRoot {
                    new TableSection("Device Name"){
                        new ViewCell { View = _deviceName }
                    },
                    new TableSection("Display Shutdown Time"){
                        new ViewCell { View = _sleepTimePicker }
                    },
                }
            };


            Button deleteAllButton = new Button
            {
                Text = "Delete All Designs",
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Button)),
                BorderWidth = 1f,
                BorderColor = (Color)App.ResourceDictionary["button_border_color"],
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                WidthRequest = 320

            };

            Button deleteDbButton = new Button
            {
                Text = "Delete DB",
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Button)),
                BorderWidth = 1f,
                BorderColor = (Color)App.ResourceDictionary["button_border_color"],
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                WidthRequest = 320

            };

            Button saveDbButton = new Button
            {
                Text = "Save DB",
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Button)),
                BorderWidth = 1f,
                BorderColor = (Color)App.ResourceDictionary["button_border_color"],
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                WidthRequest = 320

            };

            Button uploadDesignsButton = new Button
            {
                Text = "Upload Design Set",
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Button)),
                BorderWidth = 1f,
                BorderColor = (Color)App.ResourceDictionary["button_border_color"],
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                WidthRequest = 320

            };

            Button saveButton = new Button
            {
                Text = "Save",
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Button)),
                BorderWidth = 1f,
                BorderColor = (Color)App.ResourceDictionary["button_border_color"],
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                WidthRequest = 150
            };

            Button cancelButton = new Button
            {
                Text = "Cancel",
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Button)),
                BorderWidth = 1f,
                BorderColor = (Color)App.ResourceDictionary["button_border_color"],
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                WidthRequest = 150
            };

            Content = new StackLayout
            {
                Padding = new Thickness(20, 40, 20, 20),
                Spacing = 10,
                Children =
                {
                    tableView,
                    new StackLayout
                    {
                        VerticalOptions = LayoutOptions.End,
                        HorizontalOptions = LayoutOptions.CenterAndExpand,
                        Children =
                        {
                            saveButton,
                            cancelButton,
                        }
                    }
                }
            };

            Title = "Device Settings";

            // With the back button hidden, the page is normally left through Save or Cancel.
            NavigationPage.SetHasBackButton(this, false);

            saveButton.Clicked += Save_Clicked;
            cancelButton.Clicked += Cancel_Clicked;
            _deviceName.TextChanged += _deviceName_TextChanged;
            deleteAllButton.Clicked += DeleteAll_Clicked;
            uploadDesignsButton.Clicked += UploadDesigns_Clicked;
            deleteDbButton.Clicked += DeleteDB_Clicked;
            saveDbButton.Clicked += SaveDb_Clicked;

            // Releases WaitTillClosed when this page is popped. The shared navigation page pops
            // other pages too, so it is checked against this instance, and the handler then
            // detaches itself.
            EventHandler<NavigationEventArgs> popped = null;
            popped = (object sender, NavigationEventArgs args) => {
                if (args.Page == this)
                {
                    App.OurNavigationPage.Popped -= popped;
                    _waitHandle.Set();
                }
            };
            App.OurNavigationPage.Popped += popped;
        }

        /// <summary>
        /// Builds the path of the local database file under App.LocalFilePath and passes it, with a
        /// fixed target name, to S3Manager.Instance.UploadAsync.
        /// </summary>
        private async void SaveDb_Clicked(object sender, EventArgs e)
        {
            string filePath = Path.Combine(App.LocalFilePath, "GarroVia.db");
            
            await S3Manager.Instance.UploadAsync(filePath, "garroviauploads");
        }

        /// <summary>
        /// Removes every DesignInfo record from the app's local database. Nothing is sent to the
        /// device.
        /// </summary>
        private void DeleteDB_Clicked(object sender, EventArgs e)
        {
            Trace.Message("Deleting all design data");
            App.GarroViaDataBase.DeleteAll<DesignInfo>();
        }

        /// <summary>
        /// Replaces the device's contents with a fixed list of stored designs. Each design is
        /// written as a file and then added to the device playlist.
        /// </summary>
        private async void UploadDesigns_Clicked(object sender, EventArgs e)
        {
            // The dialog starts with the clearing message and is retitled for each design as the
            // loop runs.
            IProgressDialog progress = UserDialogs.Instance.Progress("Removing all files");
            List<int> selectedDesignKeys = new List<int>();

            // Designs are sent in the order of this list, and each key must match a stored design
            // for GetDesignByID.
            selectedDesignKeys.Add(1);
            selectedDesignKeys.Add(2);
            selectedDesignKeys.Add(4);
            selectedDesignKeys.Add(6);
            selectedDesignKeys.Add(9);
            selectedDesignKeys.Add(10);
            selectedDesignKeys.Add(13);
            selectedDesignKeys.Add(15);
            selectedDesignKeys.Add(17);
            selectedDesignKeys.Add(40);
            selectedDesignKeys.Add(41);
            selectedDesignKeys.Add(43);
            selectedDesignKeys.Add(44);
            selectedDesignKeys.Add(50);
            selectedDesignKeys.Add(54);
            selectedDesignKeys.Add(55);
            selectedDesignKeys.Add(56);
            selectedDesignKeys.Add(57);
            selectedDesignKeys.Add(61);
            selectedDesignKeys.Add(64);
            selectedDesignKeys.Add(101);
            selectedDesignKeys.Add(103);
            selectedDesignKeys.Add(104);
            selectedDesignKeys.Add(105);
            selectedDesignKeys.Add(106);
            selectedDesignKeys.Add(108);
            selectedDesignKeys.Add(110);
            selectedDesignKeys.Add(114);
            selectedDesignKeys.Add(115);
            selectedDesignKeys.Add(117);
            selectedDesignKeys.Add(121);
            selectedDesignKeys.Add(123);
            selectedDesignKeys.Add(135);
            selectedDesignKeys.Add(141);
            selectedDesignKeys.Add(143);
            selectedDesignKeys.Add(144);
            selectedDesignKeys.Add(146);
            selectedDesignKeys.Add(150);
            selectedDesignKeys.Add(154);
            selectedDesignKeys.Add(157);
            selectedDesignKeys.Add(161);
            selectedDesignKeys.Add(164);
            selectedDesignKeys.Add(166);
            selectedDesignKeys.Add(170);
            selectedDesignKeys.Add(172);
            selectedDesignKeys.Add(175);
            selectedDesignKeys.Add(181);
            selectedDesignKeys.Add(183);
            selectedDesignKeys.Add(184);
            selectedDesignKeys.Add(190);
            selectedDesignKeys.Add(194);
            selectedDesignKeys.Add(195);
            selectedDesignKeys.Add(196);
            selectedDesignKeys.Add(197);
            try
            {
                // Playback is stopped and every file is cleared before sending, so the device ends
                // up holding only this set.
                await _bleDevice.StopPlayingAllAsyncThrows();

                await _bleDevice.ClearAllFilesThrows(progress);

                foreach (int key in selectedDesignKeys)
                {
                    DesignInfo design = DesignInfo.GetDesignByID(key);
                    progress.Title = "Sending " + design.DesignName;
                    // The design key and encoding type are narrowed to ushort for the device
                    // calls. The same key is then used for the playlist entry, so the entry points
                    // at the file just written.
                    await _bleDevice.WriteLargeFileThrows(design.DesignData, (ushort)design.DesignKey, (ushort)design.DesignEncodingType, progress);
                    progress.Title = "Adding To Playlist";
                    PlaylistTableEntry entry = new PlaylistTableEntry((ushort)design.DesignKey);
                    // Every entry gets the same Duration of 3600.
                    entry.Duration = 3600;
                    await _bleDevice.AddPlaylistTableEntryThrows(entry, progress);
                }
                
            }
            catch (Exception)
            {
                // Hiding the dialog before rethrowing keeps it from staying on screen after a
                // failed transfer. The success path hides it below.
                progress.Hide();
                throw;
            }
            progress.Hide();
        }

        private async void DeleteAll_Clicked(object sender, EventArgs e)
        {
            // Nothing is removed unless the user confirms. Declining leaves the device untouched.
            bool sure = await UserDialogs.Instance.ConfirmAsync("Are you absolutely sure you want to remove all files from your device?", "Remove All Files?", "Remove", "Cancel");

            if(sure)
            {
                IProgressDialog progress = UserDialogs.Instance.Progress("Removing all files");
                try
                {
                    await _bleDevice.ClearAllFilesThrows(progress);
                }
                catch (Exception)
                {
                    progress.Hide();
                    throw;
                }

                progress.Hide();
            }
           
        }

        private void _deviceName_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The sender is cast to Entry, so this handler is meant only for the _deviceName entry
            // it is attached to.
            Entry entry = (Entry)sender;

            // Lengths up to 16 pass unchanged. A 17th character, or a paste that goes past 16,
            // puts the entry back to its previous text.
            if (entry.Text.Length > 16)
            {
                // Only 16 characters are accepted by the device
                entry.TextChanged -= _deviceName_TextChanged;
                entry.Text = e.OldTextValue;
                entry.TextChanged += _deviceName_TextChanged;
            }
        }

        /// <summary>
        /// If the device has disconnected, the tap only logs and the page stays open.
        /// </summary>
        private async void Cancel_Clicked(object sender, EventArgs e)
        {
            Trace.Message("Popping DeviceSettingsPage from cancel");
            if (_bleDevice.Connected)
            {
                await Navigation.PopAsync();
            }
        }

        /// <summary>
        /// Writes the name first and then the sleep timer, both inside a loading overlay that the
        /// using block dismisses even when a call throws.
        /// </summary>
        private async void Save_Clicked(object sender, EventArgs e)
        {
            try
            {
                using (UserDialogs.Instance.Loading("Saving Settings"))
                {
                    await _bleDevice.SetDeviceNameAsyncThrows(_deviceName.Text);

                    // The picker always has a selection, because the constructor sets one and the
                    // picker holds the same items as _sleepOptions.
                    int sleepValue = _sleepOptions[_sleepTimePicker.SelectedIndex].DeviceValue;
                    // The power-off time is twice the sleep time: 900 gives 1800 and 1800 gives
                    // 3600. Disabled (0) stays 0 rather than being doubled.
                    int poweroffValue = (sleepValue != 0 ? sleepValue * 2 : 0);
                    await _bleDevice.SetSleepTimerValuesAsyncThrows(sleepValue, poweroffValue);
                }
            }
            catch (Exception ex)
            {
                // Failures are shown to the user rather than rethrown. The method then goes on to
                // pop the page as on success.
                await UserDialogs.Instance.AlertAsync("If problem persists, go back to 'Devices' page and reconnect. (" + ex.Message + ")", "Unable to save settings!", null);
            }

            Trace.Message("Popping DeviceSettingsPage from save");
            if (_bleDevice.Connected)
            {
                await Navigation.PopAsync();
            }

        }

        /// <summary>
        /// Starts unsignalled and is set once, by the Popped handler in the constructor. Because it
        /// auto-resets, a Set releases a single waiter. If no one is waiting yet, the signal is
        /// kept for the next WaitOne.
        /// </summary>
        EventWaitHandle _waitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);

        public async Task WaitTillClosed()
        {
            // WaitOne blocks on a thread-pool thread, so the awaiting caller's thread is not held
            // while the page is open.
            await Task.Run(() => _waitHandle.WaitOne());
        }
    }
}
