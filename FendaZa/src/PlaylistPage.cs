/*
 * Shows a connected BLE device's playlist as a reorderable, swipeable list of designs, with
 * brightness, previous/next, battery and remaining-play-time controls below it. RefreshDesignList
 * rebuilds the rows from the device's playlist table and computes the duration-weighted colour
 * averages that UpdateDurationLabels passes to the device's duration estimate. The constructor
 * subscribes to four device events and Dispose removes them; the brightness and battery handlers
 * marshal control updates to the main thread. User actions call the device's async methods and
 * report failures by alert or trace. A DesignPage is built on a background task, pushed by the
 * toolbar item and disposed in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Diagnostics;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Newtonsoft.Json;
using Plugin.BLE.Abstractions;
using Telerik.XamarinForms.DataControls.ListView;
using Telerik.XamarinForms.DataControls;
using Acr.UserDialogs;

namespace FendaZa
{
    public class PlaylistPage : ContentPage
    {
        /// <summary>
        /// Source of the playlist table, playing index, brightness and battery state; Dispose sets
        /// it to null after unsubscribing.
        /// </summary>
        public BLEDevice _bleDevice { get; private set; } = null;

        private RadListView _designListView = null;
        /// <summary>
        /// Items source of the list view: one row per playlist entry whose design is known, so a
        /// row's position can differ from its entry's position in the device table.
        /// </summary>
        ObservableCollection<PlaylistPageDesignData> _designList = new ObservableCollection<PlaylistPageDesignData>();
        /// <summary>
        /// Duration-weighted, brightness-scaled colour content of the playlist, recomputed by
        /// RefreshDesignList and read by UpdateDurationLabels.
        /// </summary>
        private double _avgRedContent = 0;
        private double _avgGreenContent = 0;
        private double _avgBlueContent = 0;

        private Label _brightnessLabel = null;
        private Slider _brightnessSlider = null;
        private Image _batteryLevel = null;
        private Label _remainingPlayTime = null;

        /// <summary>
        /// Awaited by Add_Clicked and blocked on in Dispose; a finished task keeps returning the
        /// same page.
        /// </summary>
        private Task<DesignPage> _designPageTask = null;

        public PlaylistPage(BLEDevice bledevice)
        {
            _bleDevice = bledevice;

            BackgroundColor = (Color)App.ResourceDictionary["background_color"];

            // Create Design List View
            _designListView = new RadListView()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = (Color)App.ResourceDictionary["background_color"],
                LayoutDefinition = new ListViewLinearLayout() { ItemLength = 80.0 },
                IsItemsReorderEnabled = true,
                ItemSwipeContentTemplate = new DataTemplate(() => { return new PlaylistPageSwipeView(this); }),
                IsItemSwipeEnabled = true,
                SwipeThreshold = 10.0,
                SwipeOffset = new Thickness(0, 0, 100, 0),
                ItemTemplate = new DataTemplate(() => { return new PlaylistPageViewCell(this); }),
                ItemsSource = _designList
            };
            AbsoluteLayout.SetLayoutBounds(_designListView, new Rectangle(0.0f, 0.0f, 1.0f, 1.0f));
            AbsoluteLayout.SetLayoutFlags(_designListView, AbsoluteLayoutFlags.All);

            // This text, the battery_6 icon and "12:12" below are replaced when
            // UpdateDurationLabels and UpdateBatteryLevel run later in this constructor.
            _brightnessLabel = new Label() { Text = "98%", TextColor = (Color)App.ResourceDictionary["text_color"], VerticalOptions = LayoutOptions.Center };
            // The slider works in square-root space, from 0 to sqrt(255), about 15.97, and
            // GetBrightnessValueForDevice squares it back. A device brightness of 64 puts the knob
            // at 8, giving finer steps at low brightness.
            _brightnessSlider = new Slider(0.0, Math.Sqrt(255), Math.Sqrt(_bleDevice.Brightness)) { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.Center };
            Image previousImg = new Image() { Source = ImageSource.FromFile("previous.png"), VerticalOptions = LayoutOptions.Center, WidthRequest = 30.0, HeightRequest = 30.0, Margin = new Thickness(3.0, 0.0) };
            Image nextImg = new Image() { Source = ImageSource.FromFile("next.png"), VerticalOptions = LayoutOptions.Center, WidthRequest = 30.0, HeightRequest = 30.0, Margin = new Thickness(3.0, 0.0) };
            _batteryLevel = new Image() { Source = Xamarin.Forms.ImageSource.FromFile("battery_6.png"), VerticalOptions = LayoutOptions.Center, WidthRequest = 40.0, HeightRequest = 40.0 };
            _remainingPlayTime = new Label() { Text = "12:12", TextColor = (Color)App.ResourceDictionary["text_color"] };

            // StackLayout      -- Base (1 column)
            //  StackLayout     -- Design List (Expand to Fill)
            //  StackLayout     -- Brightness, Battery, (Ordered Stack) 
            //  StackLayout     -- Remaining Play Time (Horizontal Stack) 
            StackLayout stackLayout = new StackLayout()
            {
                Padding = new Thickness(0),
                Children =
                {
                    new AbsoluteLayout()
                    {
                        // The absolute layout is given the expanding vertical space, and the list
                        // view fills it through the proportional bounds set above.
                        Padding = new Thickness(10, 10, 10, 10),
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        Children =
                        {
                            _designListView,
                        }
                    },
                    new StackLayout()
                    {
                        Padding = new Thickness(10, 10, 10, 10),
                        BackgroundColor = (Color)App.ResourceDictionary["navbar_background_color"],
                        VerticalOptions = LayoutOptions.End,
                        Children =
                        {
                            new StackLayout()
                            {
                                // The brightness label, slider, previous and next images and
                                // battery icon share one row.
                                Orientation = StackOrientation.Horizontal,
                                VerticalOptions = LayoutOptions.End,
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                Children =
                                {
                                    _brightnessLabel,
                                    _brightnessSlider,
                                    previousImg,
                                    nextImg,
                                    _batteryLevel
                                }
                            },
                            new StackLayout()
                            {
                                Orientation = StackOrientation.Horizontal,
                                VerticalOptions = LayoutOptions.Center,
                                HorizontalOptions = LayoutOptions.Center,
                                Spacing = 10.0,
                                Children =
                                {
                                    new Label() { Text = "Estimated Remaining Play Time:", TextColor = (Color)App.ResourceDictionary["text_color"], HorizontalOptions = LayoutOptions.EndAndExpand },
                                    _remainingPlayTime
                                }
                            }
                        }
                    }
                }
            };
            this.Content = stackLayout;
            this.Title = "Playlist";
            var AddButton = new ToolbarItem()
            {
                Text = "Design Shop >"
            };
            this.ToolbarItems.Add(AddButton);

            // The device holds these delegates, and with them this page, until Dispose removes the
            // four device subscriptions.
            _designListView.ItemTapped += DesignListView_ItemTapped;
            _designListView.ReorderEnded += _designListView_ReorderEnded;
            AddButton.Clicked += Add_Clicked;
            _brightnessSlider.ValueChanged += _brightnessSlider_ValueChanged;

            _bleDevice.FileSystemUpdate += FileSystemUpdateEvent;
            _bleDevice.CurrentlyPlayingFileChangeEvent += BLEDevice_CurrentlyPlayingFileChangeEvent;
            _bleDevice.BatteryLevelChangeEvent += BLEDevice_BatteryLevelChangeEvent;
            _bleDevice.BrightnessChangeEvent += BLEDevice_BrightnessChangeEvent;

            // Each image gets its own recognizer, so next and previous taps reach different
            // handlers.
            var tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += Next_Clicked;
            nextImg.GestureRecognizers.Add(tapGestureRecognizer);
            tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += Previous_Clicked;
            previousImg.GestureRecognizers.Add(tapGestureRecognizer);

            // The colour averages are still 0 here; RefreshDesignList recomputes them and calls
            // UpdateDurationLabels again.
            UpdateDurationLabels();
            UpdateBatteryLevel();

            RefreshDesignList();

            // Start creating a new page on a seperate thread so they don't wait
            _designPageTask = Task.Run(() => new DesignPage(_bleDevice));
        }

        /// <summary>
        /// Unsubscribes from the device only once, guarded by the null check, then waits for the
        /// background DesignPage and disposes it. Result blocks until construction finishes and
        /// rethrows a construction failure wrapped in an AggregateException.
        /// </summary>
        public void Dispose()
        {
            if (_bleDevice != null)
            {
                _bleDevice.FileSystemUpdate -= FileSystemUpdateEvent;
                _bleDevice.CurrentlyPlayingFileChangeEvent -= BLEDevice_CurrentlyPlayingFileChangeEvent;
                _bleDevice.BatteryLevelChangeEvent -= BLEDevice_BatteryLevelChangeEvent;
                _bleDevice.BrightnessChangeEvent -= BLEDevice_BrightnessChangeEvent;

                _bleDevice = null;
            }
            _designPageTask.Result.Dispose();
        }

        /// <summary>
        /// Runs after a drag and reads the row's new position in _designList. The device table is
        /// changed and written only when that position differs from the entry's table index. For
        /// example, table [A,B,C] with C dropped at row 0 becomes [C,A,B]. A failed write is
        /// reported by alert.
        /// </summary>
        private async void _designListView_ReorderEnded(object sender, ReorderEndedEventArgs e)
        {
            try
            {
                PlaylistPageDesignData playlistPageDesign = (PlaylistPageDesignData)e.Item;
                PlaylistTableEntry playlistEntry = playlistPageDesign.PlaylistTableInfo;

                int newIndex = _designList.IndexOf(playlistPageDesign);
                if (newIndex >= 0 && _bleDevice.GetPlaylistTableEntryList().IndexOf(playlistEntry) != newIndex)
                {
                    Plugin.BLE.Abstractions.Trace.Message($"Moving playlist entry to {newIndex}");

                    _bleDevice.GetPlaylistTableEntryList().Remove(playlistEntry);
                    _bleDevice.GetPlaylistTableEntryList().Insert(newIndex, playlistEntry);
                    await SavePlaylistTable();
                }
            }
            catch (Exception ex)
            {
                await UserDialogs.Instance.AlertAsync("If problem persists, go back to 'Devices' page and reconnect. (" + ex.Message + ")", "Unable to edit playlist!");
            }
        }

        /// <summary>
        /// Change arrives on the device's thread, so the slider update is posted to the main
        /// thread.
        /// </summary>
        private void BLEDevice_BrightnessChangeEvent(object sender, BLEDevice.BrightnessChangeArgs e)
        {
            Plugin.BLE.Abstractions.Trace.Message("PlaylistPage got Brightness event");
            Device.BeginInvokeOnMainThread(() =>
            {
                // Detaching the handler while Value is set stops this device-originated change
                // from being sent back to the device as a new brightness.
                _brightnessSlider.ValueChanged -= _brightnessSlider_ValueChanged;
                _brightnessSlider.Value = Math.Sqrt(e.NewBrightness);
                UpdateDurationLabels();
                _brightnessSlider.ValueChanged += _brightnessSlider_ValueChanged;
            });
        }

        /// <summary>
        /// Battery state feeds both the icon and the play-time estimate, so both are refreshed.
        /// </summary>
        private void BLEDevice_BatteryLevelChangeEvent(object sender, BLEDevice.BatteryLevelChangeArgs e)
        {
            Plugin.BLE.Abstractions.Trace.Message("PlaylistPage got BatteryLevel event");
            Device.BeginInvokeOnMainThread(() =>
            {
                UpdateDurationLabels();
                UpdateBatteryLevel();
            });
        }

        /// <summary>
        /// Clears the Playing flag on the previously playing row and sets it on the new one,
        /// finding each row by its device playlist index.
        /// </summary>
        private void BLEDevice_CurrentlyPlayingFileChangeEvent(object sender, BLEDevice.CurrentlyPlayingFileChangeArgs e)
        {
            Plugin.BLE.Abstractions.Trace.Message("Got a playing file change event " + e.LastIndex + e.NewIndex);
            // Both are device playlist indices; either may be -1, or an entry with no row.
            if (RowOfPlaylistIndex(e.LastIndex) is PlaylistPageDesignData lastRow)
            {
                lastRow.Playing = false;
            }
            if (RowOfPlaylistIndex(e.NewIndex) is PlaylistPageDesignData newRow)
            {
                newRow.Playing = true;
            }
        }

        /// <summary>
        /// The row of a device playlist index, or null when there is none: the index is -1 or out
        /// of the table, or the entry has no known design and so no row.
        /// </summary>
        private PlaylistPageDesignData RowOfPlaylistIndex(int playlistIndex)
        {
            var playlist = _bleDevice.GetPlaylistTableEntryList();
            if (playlistIndex < 0 || playlistIndex >= playlist.Count)
                return null;
            // Rows hold the same PlaylistTableEntry objects as the table (see RefreshDesignList),
            // so a reference match finds the row even when skipped entries shift row positions.
            return _designList.FirstOrDefault(x => ReferenceEquals(x.PlaylistTableInfo, playlist[playlistIndex]));
        }

        /// <summary>
        /// Steps back one playlist entry, wrapping below 0 to the last entry. Playing 0 of 5
        /// selects 4, and a current index of -1 also selects 4. With no rows nothing happens, and
        /// failures are only traced.
        /// </summary>
        private async void Previous_Clicked(object sender, EventArgs e)
        {
            int currentlyPlaying = _bleDevice.CurrentlyPlaying;
            int selectedIndex = -1;

            if (_designList.Count > 0)
            {
                selectedIndex = currentlyPlaying - 1;
                if (selectedIndex < 0)
                    selectedIndex = _bleDevice.GetPlaylistTableEntryList().Count - 1;

                try
                {
                    // Scrolls only when the target has a row, but asks the device to play the
                    // index either way.
                    if (RowOfPlaylistIndex(selectedIndex) is PlaylistPageDesignData row)
                        _designListView.ScrollItemIntoView(row);
                    await _bleDevice.StartPlayingPlaylistAsyncThrows(selectedIndex);
                }
                catch (Exception ex)
                {
                    Plugin.BLE.Abstractions.Trace.Message("Unable to start playlist: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Steps forward one playlist entry, wrapping past the end to 0. Playing 4 of 5 selects 0,
        /// and a current index of -1 selects 0.
        /// </summary>
        private async void Next_Clicked(object sender, EventArgs e)
        {
            int currentlyPlaying = _bleDevice.CurrentlyPlaying;
            int selectedIndex = -1;

            if (_designList.Count > 0)
            {
                selectedIndex = currentlyPlaying + 1;
                if (selectedIndex >= _bleDevice.GetPlaylistTableEntryList().Count)
                    selectedIndex = 0;

                try
                {
                    if (RowOfPlaylistIndex(selectedIndex) is PlaylistPageDesignData row)
                        _designListView.ScrollItemIntoView(row);
                    await _bleDevice.StartPlayingPlaylistAsyncThrows(selectedIndex);
                }
                catch (Exception ex)
                {
                    Plugin.BLE.Abstractions.Trace.Message("Unable to start playlist: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Every slider movement sends the squared brightness to the device and then refreshes the
        /// labels; a failure leaves the labels unchanged and is traced.
        /// </summary>
        private async void _brightnessSlider_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            try
            {
                await _bleDevice.SetBrightnessAsyncThrows(GetBrightnessValueForDevice());
                UpdateDurationLabels();
            }
            catch (Exception ex)
            {
                Plugin.BLE.Abstractions.Trace.Message("Unable to start playlist: " + ex.Message);
            }
        }

        /// <summary>
        /// The percentage is the slider position relative to its maximum in square-root space. A
        /// knob at 8 shows 50% while the device gets 64.
        /// </summary>
        private void UpdateDurationLabels()
        {
            _brightnessLabel.Text = Math.Round((_brightnessSlider.Value / _brightnessSlider.Maximum) * 100) + "%";
            // The estimate is in whole seconds. It uses the duration-weighted colour averages from
            // RefreshDesignList.
            TimeSpan durationToPlay = new TimeSpan(0, 0, _bleDevice.CalcDesignDuration(true, _avgRedContent, _avgGreenContent, _avgBlueContent, GetBrightnessValueForDevice()));
            // Hours come from TotalHours, so they can exceed 24; minutes are two digits and
            // seconds always show 00. For example, 5000 seconds shows 1:23:00.
            _remainingPlayTime.Text = Math.Floor(durationToPlay.TotalHours) + ":" + durationToPlay.Minutes.ToString("D2") + ":00";

        }

        /// <summary>
        /// Squares the slider back to the 0 to 255 range and rounds. A slider value of 15 gives
        /// 225, and sqrt(255) squared rounds back to 255.
        /// </summary>
        private byte GetBrightnessValueForDevice()
        {
            byte brightness = (byte)Math.Round(_brightnessSlider.Value * _brightnessSlider.Value);

            if (brightness==0)
            {
                // A slider near 0, such as 0.5 squared to 0.25 and rounded to 0, is raised to 1,
                // so the device is never sent 0.
                brightness = 1;
            }
            return brightness;
        }

        private void UpdateBatteryLevel()
        {
            Plugin.BLE.Abstractions.Trace.Message("PlaylistPage UpdateBatteryLevel Level: " + _bleDevice.BatteryLevel + " Charging: " + _bleDevice.BatteryCharging + " Warnings: " + _bleDevice.SystemWarnings.ToString("X"));
            string batteryLevel;
            // Charging takes precedence over the low-voltage warning bit, which takes precedence
            // over the level icon.
            if (_bleDevice.BatteryCharging)
            {
                batteryLevel = "battery_c.png";
            }
            else if ((_bleDevice.SystemWarnings & BLEDevice.SYSTEM_WARNING_BATTERY_LOW_VOLTAGE_BITMASK) != 0)
            {
                batteryLevel = "battery_w.png";
            }
            else
            {
                // The level times 5 is rounded half up and offset by 1 to pick an icon from 1 to
                // 6. A level of 0.5 gives battery_4.png, and anything that would exceed 6 is
                // capped at battery_6.png.
                int battery = (int)((_bleDevice.BatteryLevel * 5.0) + 0.5) + 1;
                if (battery > 6) battery = 6;
                batteryLevel = "battery_" + battery + ".png";
            }
            _batteryLevel.Source = Xamarin.Forms.ImageSource.FromFile(batteryLevel);
            Plugin.BLE.Abstractions.Trace.Message("PlaylistPage UPdateBatteryLevel Picked battery image " + batteryLevel);
        }
        private async void Add_Clicked(object sender, EventArgs e)
        {
            // Waits for the background construction if it hasn't finished, then pushes the same
            // DesignPage instance on every click.
            await Navigation.PushAsync(await _designPageTask);
        }

        /// <summary>
        /// Reacts only to updates that changed the playlist table; any other file system change
        /// leaves the list alone.
        /// </summary>
        private void FileSystemUpdateEvent(object sender, FileSystemUpdateArgs e)
        {
            if (e.PlaylistTableChanged)
            {
                Plugin.BLE.Abstractions.Trace.Message("PlaylistPage FileSystemUpdateEvent " + e);
                RefreshDesignList();
            }
        }

        // This will pop up a dialog and save the playlist table to Clara
        private async Task SavePlaylistTable()
        {
            // The progress dialog is disposed whether the write finishes or throws. Exceptions
            // reach the caller, whose own handler reports them.
            using (var progress = UserDialogs.Instance.Progress("Updating Playlist"))
            {
                await _bleDevice.WritePlaylistTableThrows(progress);
            }
        }

        /// <summary>
        /// Detaches itself for the whole operation so repeated taps can't start overlapping
        /// sessions, and reattaches on both the early-failure path and at the end. It applies the
        /// tapped entry's play options and plays its file, then waits for the options page to
        /// close. After that it stops playback, writes the table if the options page asked for it,
        /// and plays the playlist from that entry's index.
        /// </summary>
        private async void DesignListView_ItemTapped(object sender, ItemTapEventArgs e)
        {
            _designListView.ItemTapped -= DesignListView_ItemTapped;     

            RadListView listView = (RadListView)sender;
            listView.SelectedItem = null; // Clear the highlighted row
            PlaylistPageDesignData item = (PlaylistPageDesignData)e.Item;
            try
            {
                await _bleDevice.SetPlayOptionsAsyncThrows(item.PlaylistTableInfo);
                await _bleDevice.StartPlayingFileAsyncThrows(item.PlaylistTableInfo.FileId);
            }
            catch (Exception ex)
            {
                await UserDialogs.Instance.AlertAsync(ex.Message, "Unable to edit playlist!");
                _designListView.ItemTapped += DesignListView_ItemTapped;
                return;
            }

            // WaitTillClosed keeps this method suspended until the user leaves the options page,
            // so stopping and saving happen only afterwards.
            PlaylistOptionsPage options = new PlaylistOptionsPage(_bleDevice, item.DBDesign, item.PlaylistTableInfo);
            await Navigation.PushAsync(options);
            await options.WaitTillClosed();

            try
            {
                await _bleDevice.StopPlayingAllAsyncThrows();

                // If the changes were save, then sync the new playlist to the clara.  Regardless, start playing.
                if (options.SavePlaylist)
                {
                    await SavePlaylistTable();
                }
                await _bleDevice.StartPlayingPlaylistAsyncThrows(_bleDevice.GetPlaylistTableEntryList().IndexOf(item.PlaylistTableInfo));

                // This will update the play icon in the Design list
                if (RowOfPlaylistIndex(_bleDevice.CurrentlyPlaying) is PlaylistPageDesignData playingRow)
                {
                    Plugin.BLE.Abstractions.Trace.Message($"ListView scrolling to row {_bleDevice.CurrentlyPlaying}");
                    _designListView.ScrollItemIntoView(playingRow);
                }
            }
            catch (Exception ex)
            {               
                await UserDialogs.Instance.AlertAsync("If problem persists, go back to 'Devices' page and reconnect. (" + ex.Message + ")", "Unable to edit playlist!");
            }            

            _designListView.ItemTapped += DesignListView_ItemTapped;
        }

        /// <summary>
        /// The sender is the swipe-menu button, whose CommandParameter carries the row's data. The
        /// playlist entry is deleted first and the file second, both under one progress dialog; any
        /// failure is shown as an alert.
        /// </summary>
        public async void Delete_Clicked(object sender, EventArgs e)
        {
            Plugin.BLE.Abstractions.Trace.Message("PlaylistPage: Delete Clicked");

            try
            {
                // Swipe menu ListView
                PlaylistPageDesignData designData = (PlaylistPageDesignData)((Button)sender).CommandParameter;
                PlaylistTableEntry playlistEntry = designData.PlaylistTableInfo;

                bool removeFile = false;

                // If this file isn't used anywhere else, then offer to remove it
                if (_bleDevice.GetPlaylistTableEntryList().Where(x => x.FileId == playlistEntry.FileId).Count() == 1)
                {
                    removeFile = await UserDialogs.Instance.ConfirmAsync("This design is no longer used in your playlist.  Would you like to remove it from your device?", "Remove File?", "Remove", "Leave");
                }

                using (var progress = UserDialogs.Instance.Progress("Removing from Playlist"))
                {
                    await _bleDevice.DeletePlaylistTableEntryThrows(playlistEntry, progress);

                    if (removeFile)
                    {
                        await _bleDevice.DeleteFileThrows(playlistEntry.FileId, progress);
                    }
                }
            }
            catch (Exception ex)
            {
                await UserDialogs.Instance.AlertAsync("If problem persists, go back to 'Devices' page and reconnect. (" + ex.Message + ")", "Unable to edit playlist!");
            }
        }

        /// <summary>
        /// Rebuilds every row from the device table, skipping entries whose FileId has no known
        /// design, and marks the row at the device's playing index. It then recomputes the colour
        /// averages, refreshes the labels and scrolls to the last row.
        /// </summary>
        public void RefreshDesignList()
        {
            double totalDuration = 0;
            _avgRedContent = 0;
            _avgGreenContent = 0;
            _avgBlueContent = 0;

            _designList.Clear();
            for (int i = 0; i < _bleDevice.GetPlaylistTableEntryList().Count; i++)
            {
                PlaylistTableEntry playlistEntry = _bleDevice.GetPlaylistTableEntryList()[i];
                DesignInfo dbDesign = DesignInfo.GetDesignByID(playlistEntry.FileId);
                if (dbDesign != null)
                {
                    PlaylistPageDesignData playlistPageDesign = new PlaylistPageDesignData(playlistEntry, dbDesign, false);
                    // This compares the table index i, not the row position, with the device's
                    // playing index.
                    if (_bleDevice.CurrentlyPlaying == i)
                    {
                        playlistPageDesign.Playing = true;
                    }
                    _designList.Add(playlistPageDesign);


                    double redContent;
                    double greenContent;
                    double blueContent;
                    dbDesign.GetCorrectedRGBContent(playlistEntry.ColorModifier, out redContent, out greenContent, out blueContent);
                    totalDuration += playlistEntry.Duration;
                    // Each entry adds its colour content times its duration times brightness/256.
                    // Two red-only entries of 10 and 30 seconds at brightness 256 and 128 give (10
                    // + 15) / 40 = 0.625.
                    _avgRedContent += ((redContent * playlistEntry.Duration) * playlistEntry.Brightness) / 256.0;
                    _avgGreenContent += ((greenContent * playlistEntry.Duration) * playlistEntry.Brightness) / 256.0;
                    _avgBlueContent += ((blueContent * playlistEntry.Duration) * playlistEntry.Brightness) / 256.0;
                }
                else
                {
                    Plugin.BLE.Abstractions.Trace.Message("PlaylistPage DesignList No FileInformation available for FileId " + playlistEntry.FileId + ".");
                }
            }

            // With no known design to weigh, the averages stay 0 rather than dividing by zero.
            if (totalDuration > 0)
            {
                _avgRedContent /= totalDuration;
                _avgGreenContent /= totalDuration;
                _avgBlueContent /= totalDuration;
            }
            UpdateDurationLabels();

            if (_designList.Count > 0)
            {
                // Scrolls to the last row after each rebuild.
                _designListView.ScrollItemIntoView(_designList[_designList.Count - 1]);
            }
        }
	}
}
