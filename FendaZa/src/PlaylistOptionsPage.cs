/*
 * Builds a page for editing one playlist entry's play options: duration, brightness, play speed,
 * fade type and colour. The constructor copies the caller's entry into a private working copy,
 * fills the controls from that copy and lays them out in a table. Changes to speed, colour profile
 * and brightness are read from the controls into the working copy and sent to the BLE device
 * straight away as a live preview. Save copies the working copy back to the caller's entry only
 * when it differs, and sets SavePlaylist. A caller pushes the page and awaits WaitTillClosed,
 * which returns once the shared navigation page reports this page popped; SavePlaylist then tells
 * whether the caller's entry changed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Plugin.BLE.Abstractions;
using Xamarin.Forms;


namespace FendaZa
{
    public class PlaylistOptionsPage : ContentPage
    {
        /// <summary>
        /// The caller's entry. It is written only by Save_Clicked, and only when the working copy
        /// differs from it.
        /// </summary>
        private PlaylistTableEntry _realPlaylistEntry = null;
        private DesignInfo _design = null;
        /// <summary>
        /// Device used for live previews, for the play-time estimate and for the connected check
        /// before the page pops.
        /// </summary>
        private BLEDevice _ourBLEDevice = null;
        /// <summary>
        /// Pairs a raw value sent to the device with the text shown in a picker. Picker index
        /// equals list index, so list order is also display order.
        /// </summary>
        private class OptionValue
        {
            public int DeviceValue { get; set; }
            public string GuiText { get; set; }
        }
        /// <summary>
        /// Speed choices in display order, with 32 as "Normal". The values follow 32 divided by the
        /// factor shown, rounded: 32/0.25 = 128, 32/1.5 ≈ 21, 32/3 ≈ 11. A smaller value therefore
        /// goes with a faster speed.
        /// </summary>
        private List<OptionValue> _speedOptions = new List<OptionValue> {
                                                                            new OptionValue {
                                                                                             DeviceValue = 128, GuiText = "25%"
                                                                                            }
                                                                            ,new OptionValue {
                                                                                              DeviceValue = 64,GuiText = "50%"
                                                                                              }
                                                                            ,new OptionValue {
                                                                                              DeviceValue = 43,GuiText = "75%"
                                                                                              }
                                                                            ,new OptionValue {
                                                                                              DeviceValue = 32,GuiText = "Normal"
                                                                                              }
                                                                            ,new OptionValue {
                                                                                              DeviceValue = 21,GuiText = "150%"
                                                                                              }
                                                                            ,new OptionValue {
                                                                                              DeviceValue = 16,GuiText = "200%"
                                                                                              }
                                                                            ,new OptionValue {
                                                                                              DeviceValue = 11,GuiText = "300%"
                                                                                              }};
        /// <summary>
        /// Fade choices in display order. The constructor falls back to 3 ("Fast") when the stored
        /// fade value matches none of them.
        /// </summary>
        private List<OptionValue> _fadeOptions = new List<OptionValue> {
                                                                            new OptionValue {
                                                                                             DeviceValue = 255, GuiText = "Immediate"
                                                                                            }
                                                                            ,new OptionValue {
                                                                                              DeviceValue = 3,GuiText = "Fast"
                                                                                              }
                                                                            ,new OptionValue {
                                                                                              DeviceValue = 1,GuiText = "Slow"
                                                                                              }};

        /// <summary>
        /// Items run from "00" to "07", so the picker index equals the number of hours. The
        /// constructor sets it from Duration / 3600.
        /// </summary>
        Picker _hours = new Picker
                        {
                            Title = "Hours", TextColor = (Color)App.ResourceDictionary["picker_text_color"], BackgroundColor = (Color)App.ResourceDictionary["picker_background_color"], WidthRequest = 35
                        };
        /// <summary>
        /// Items run from "00" to "59", so the picker index equals the number of minutes.
        /// </summary>
        Picker _minutes = new Picker
                          {
                              Title = "Minutes", TextColor = (Color)App.ResourceDictionary["picker_text_color"],
                              BackgroundColor = (Color)App.ResourceDictionary["picker_background_color"], WidthRequest = 35
                          };
        Picker _seconds = new Picker
                          {
                              Title = "Seconds", TextColor = (Color)App.ResourceDictionary["picker_text_color"],
                              BackgroundColor = (Color)App.ResourceDictionary["picker_background_color"], WidthRequest = 35
                          };   
                          
        /// <summary>
        /// Shows the slider position as a percentage of the slider maximum. UpdateDurationLabels
        /// sets it.
        /// </summary>
        Label _brightnessLabel = new Label(){ VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.End, TextColor = (Color)App.ResourceDictionary["text_color"]};
        /// <summary>
        /// Created in the constructor, because its range and start value depend on the entry's
        /// brightness.
        /// </summary>
        Slider _brightnessSlider = null;
        Picker _speed = new Picker
                        {
                            Title = "Play Speed", TextColor = (Color)App.ResourceDictionary["picker_text_color"], BackgroundColor = (Color)App.ResourceDictionary["picker_background_color"], VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.EndAndExpand, WidthRequest = 120
                        };
        Picker _fadeSpeed = new Picker
                            {
                                Title = "Fade Speed", TextColor = (Color)App.ResourceDictionary["picker_text_color"], BackgroundColor = (Color)App.ResourceDictionary["picker_background_color"], VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.EndAndExpand, WidthRequest = 120
                            };
        /// <summary>
        /// Estimated play time shown in the Information section, set by UpdateDurationLabels.
        /// </summary>
        Label _typicalDuration;
        /// <summary>
        /// Colour swatch shown in place of the profile picker when the design's encoding type is
        /// not zero. Tapping it opens ColorPickerPage.
        /// </summary>
        BoxView _selectedColorBox = new BoxView
                                  {
                                      WidthRequest = 40,
                                      HeightRequest = 40,
                                      VerticalOptions = LayoutOptions.Center,
                                      HorizontalOptions = LayoutOptions.EndAndExpand
                                  };
        /// <summary>
        /// Four fixed profiles used when the design's encoding type is zero. The selected index is
        /// stored directly as ColorModifier.
        /// </summary>
        Picker _selectedColorPicker = new Picker
                                      {
                                          Title = "Color Profile", TextColor = (Color)App.ResourceDictionary["picker_text_color"],
                                          BackgroundColor = (Color)App.ResourceDictionary["picker_background_color"], VerticalOptions = LayoutOptions.Center,
                                          HorizontalOptions = LayoutOptions.EndAndExpand, WidthRequest = 120
                                      };
        
        /// <summary>
        /// Set by the Popped handler when this page leaves the stack; WaitTillClosed waits on it.
        /// Auto reset releases one waiter for each Set.
        /// </summary>
        private EventWaitHandle _waitHandle = new EventWaitHandle (false, EventResetMode.AutoReset);
        /// <summary>
        /// Working copy that the controls edit and that is sent to the device for previews. The
        /// caller's entry stays untouched until Save.
        /// </summary>
        private PlaylistTableEntry _ourPlaylistEntry = new PlaylistTableEntry();
        /// <summary>
        /// True only after Save found a difference and copied it back. The caller reads it once
        /// WaitTillClosed returns.
        /// </summary>
        public bool SavePlaylist { get; private set; } = false;
        public PlaylistOptionsPage(BLEDevice device, DesignInfo design, PlaylistTableEntry entry)
        {
            _ourBLEDevice = device;
            _design = design;
            _realPlaylistEntry = entry;
            // Copying first means previews and edits never reach the caller's entry before Save.
            _ourPlaylistEntry.CopyFrom(entry);
            SavePlaylist = false;

            BackgroundColor = (Color)App.ResourceDictionary["background_color"];

            // Eight hour items cap the picker duration at 7:59:59, which is 28799 seconds and fits
            // the UInt16 cast in CopyGuiToOurPlaylistEntry.
            for (int hour = 0;hour < 8;hour++)
            {
                _hours.Items.Add(hour.ToString("00"));
            }

            // Seconds share the 0 to 59 range with minutes, so one loop fills both pickers.
            for (int minute = 0;minute < 60;minute++)
            {
                _minutes.Items.Add(minute.ToString("00"));
                _seconds.Items.Add(minute.ToString("00"));
            }

            var durContent = new StackLayout
                             {
                                 Orientation = StackOrientation.Horizontal, VerticalOptions = LayoutOptions.Center,
                                 Children =
                                 {
                                     new Label
                                     {
                                         Text = "Duration", VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.StartAndExpand,
                                         TextColor = (Color)App.ResourceDictionary["text_color"]
                                     },
                                     new StackLayout
                                     {
                                         Orientation = StackOrientation.Horizontal, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.End,
                                         Spacing = 0,
                                         Children =
                                         {
                                             new Label{Text = "hr", VerticalOptions = LayoutOptions.Center, TextColor = (Color)App.ResourceDictionary["text_color"]},
                                             _hours,
                                             new Label{Text = " min",VerticalOptions = LayoutOptions.Center, TextColor = (Color)App.ResourceDictionary["text_color"]},
                                             _minutes,
                                             new Label{Text = " sec",VerticalOptions = LayoutOptions.Center, TextColor = (Color)App.ResourceDictionary["text_color"]},
                                             _seconds
                                         }
                                     }
                                 }
                             };


            // The slider runs on the square root of brightness, from 0 to about 15.97, so equal
            // slider steps give finer control at low brightness. For example, a stored brightness
            // of 64 starts the slider at 8, about halfway. Squaring in CopyGuiToOurPlaylistEntry
            // returns to the 0 to 255 scale.
            _brightnessSlider = new Slider(0, Math.Sqrt(255), Math.Sqrt(entry.Brightness))
                                {
                                    VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.FillAndExpand
                                };
            var brightnessContent = new StackLayout
                                    {
                                        Orientation = StackOrientation.Horizontal,
                                        Children =
                                        {
                                            new Label { Text = "Brightness", VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.Start,
                                                                                                                    TextColor = (Color)App.ResourceDictionary["text_color"]},
                                            _brightnessSlider,
                                            _brightnessLabel
                                        }
                                    };

            var playSpeedContent = new StackLayout
                                   {
                                       Orientation = StackOrientation.Horizontal,
                                       Children =
                                       {
                                           new Label{ Text = "Design Play Speed", VerticalOptions = LayoutOptions.Center, TextColor = (Color)App.ResourceDictionary["text_color"]},
                                           _speed
                                       }
                                   };

            // Items are added in list order, which keeps picker index equal to list index for the
            // lookups in CopyGuiToOurPlaylistEntry.
            foreach (var item in _speedOptions)
            {
                _speed.Items.Add(item.GuiText);
            }

            var fadeSpeedContent = new StackLayout
                                   {
                                       Orientation = StackOrientation.Horizontal,
                                       Children =
                                       {
                                           new Label {
                                                         Text = "Design Fade Type", VerticalOptions = LayoutOptions.Center, TextColor =
                                                             (Color)App.ResourceDictionary["text_color"]},
                                           _fadeSpeed
                                       }
                                   };

            foreach (var item in _fadeOptions)
            {
                _fadeSpeed.Items.Add(item.GuiText);
            }

            // The four profiles match the ColorModifier < 4 check further down.
            _selectedColorPicker.Items.Add("Profile 1");
            _selectedColorPicker.Items.Add("Profile 2");
            _selectedColorPicker.Items.Add("Profile 3");
            _selectedColorPicker.Items.Add("Profile 4");

            var colorContent = new StackLayout
                               {
                                   Orientation = StackOrientation.Horizontal,
                                   Children = {
                                                  new Label { Text = "Color", VerticalOptions = LayoutOptions.Center,
                                                      TextColor = (Color)App.ResourceDictionary["text_color"]}
                                              }
                               };

            // Encoding type zero uses numbered profiles, and any other type uses a hue shown as a
            // swatch. Only the chosen control is placed in the row, but both are initialised
            // below.
            if (design.DesignEncodingType == 0)
            {
                colorContent.Children.Add(_selectedColorPicker);
            }
            else
            {
                colorContent.Children.Add(_selectedColorBox);
            }                               

            _typicalDuration = new Label(){TextColor = (Color)App.ResourceDictionary["text_color"], VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.EndAndExpand};

            var typicalDurationContent = new StackLayout
                                   {
                                       Orientation = StackOrientation.Horizontal,
                                       Children =
                                       {
                                           new Label{ Text = "Typical Play Time", VerticalOptions = LayoutOptions.Center, TextColor = (Color)App.ResourceDictionary["text_color"]},
                                           _typicalDuration
                                       }
                                   };

            TableView optionsTable = new TableView{BackgroundColor = (Color)App.ResourceDictionary["background_color"]};

            optionsTable.Intent = TableIntent.Form;
            optionsTable.Root = new TableRoot
                                {
                                    new TableSection("Options")
                                    {
                                        new ViewCell(){View = durContent}
                                    ,   new ViewCell(){View = brightnessContent}
                                    ,   new ViewCell(){View = playSpeedContent}
                                    ,   new ViewCell(){View = fadeSpeedContent}
                                    ,   new ViewCell(){View = colorContent}
                                    }
                                    ,new TableSection("Information")
                                    {
                                         new ViewCell(){View = typicalDurationContent}
                                    }
                                };


            // Splits the stored seconds across the three pickers. For example, 3725 seconds gives
            // hour index 1, minute index 2 and second index 5.
            _hours.SelectedIndex = _ourPlaylistEntry.Duration / 3600;
            _minutes.SelectedIndex = (_ourPlaylistEntry.Duration % 3600) / 60;
            _seconds.SelectedIndex = (_ourPlaylistEntry.Duration % 60);

            // Maps the stored raw speed to its picker index. A value missing from the list falls
            // back to the "Normal" entry, 32.
            int optionIndex = _speedOptions.FindIndex(x => x.DeviceValue == _ourPlaylistEntry.Speed);

            if (optionIndex == -1)
            {
                optionIndex = _speedOptions.FindIndex(x => x.DeviceValue == 32);
            }
            _speed.SelectedIndex = optionIndex;

            // Same lookup for fade, with 3 ("Fast") as the fallback.
            optionIndex = _fadeOptions.FindIndex(x => x.DeviceValue == _ourPlaylistEntry.FadeSpeed);

            if (optionIndex == -1)
            {
                optionIndex = _fadeOptions.FindIndex(x => x.DeviceValue == 3);
            }
            _fadeSpeed.SelectedIndex = optionIndex;

            // The stored ColorModifier is read as a hue byte to colour the swatch. This runs for
            // both encoding types, even though only one control is shown.
            ColorConverter.RGBColor tempColor = ColorConverter.HueByteToRGBColor(new ColorConverter.HueByte { Value = _ourPlaylistEntry.ColorModifier});

            _selectedColorBox.Color = new Color(tempColor.R,tempColor.G,tempColor.B);

            // In profile mode ColorModifier is the profile index. Values of 4 and up are shown as
            // the first profile, index 0.
            _selectedColorPicker.SelectedIndex = _ourPlaylistEntry.ColorModifier < 4?_ourPlaylistEntry.ColorModifier:0;

            // Fills the brightness percentage and the typical play time before the page first
            // appears.
            UpdateDurationLabels();


            var saveButton = new Button
            {
                Text = "Save",
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Button)),
                WidthRequest = 150,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                BorderWidth = 1, BorderColor = (Color)App.ResourceDictionary["button_border_color"]
            };

            var cancelButton = new Button
            {
                Text = "Cancel",
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Button)),
                WidthRequest = 150,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                BorderWidth = 1, BorderColor = (Color)App.ResourceDictionary["button_border_color"]
            };

            Content = new StackLayout
                      {
                          Children =
                          {
                              new Label { Text = design.DesignName, FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)), HorizontalOptions = LayoutOptions.Center, TextColor = (Color)App.ResourceDictionary["text_color"]},
                              optionsTable,
                              new StackLayout { VerticalOptions = LayoutOptions.End, HorizontalOptions = LayoutOptions.CenterAndExpand, Children = { saveButton, cancelButton}}
                          },
                          Padding = new Thickness(20, 40, 20, 20),
                          Spacing = 10
                      };

            Title = "Playlist Options";
            // The navigation bar shows no back button. Save and Cancel pop the page only while the
            // device reports connected.
            NavigationPage.SetHasBackButton(this, false);

            saveButton.Clicked += Save_Clicked;
            cancelButton.Clicked += Cancel_Clicked;

            // Handlers are attached after the slider value and picker indexes are set, so the
            // constructor's own setup sends nothing to the device.
            _brightnessSlider.ValueChanged += _brightnessSlider_ValueChanged;

            // The fade picker has no handler. A fade change reaches the working copy only on the
            // next copy made by another handler or by Save.
            _speed.SelectedIndexChanged += _speed_SelectedIndexChanged;

            var selectedColorClickedGesture = new TapGestureRecognizer
                                              {
                                                  NumberOfTapsRequired = 1,
                                              };

            // A single tap on the swatch opens the hue picker through SelectedColorBox_Clicked.
            selectedColorClickedGesture.Tapped += (sender, args) => SelectedColorBox_Clicked();
            _selectedColorBox.GestureRecognizers.Add(selectedColorClickedGesture);

            _selectedColorPicker.SelectedIndexChanged += _selectedColorPicker_SelectedIndexChanged;
            
            // Signals WaitTillClosed when this page leaves the navigation stack, however it was
            // closed, and then detaches from the shared navigation page.
            EventHandler<NavigationEventArgs> popped = null;
            popped = (sender, args) =>
                                            {
                                                // Popped fires for any page popped from the shared
                                                // navigation page, including a ColorPickerPage
                                                // pushed from here. Only this page's own pop counts.
                                                if (args.Page == this)
                                                {
                                                    App.OurNavigationPage.Popped -= popped;
                                                    _waitHandle.Set();    
                                                }
                                            };
            App.OurNavigationPage.Popped += popped;
        }//PlaylistOptionsPage

        /// <summary>
        /// Copies every control into the working copy and sends it to the device, so the design
        /// previews at the new speed. Failures are only traced: the page stays open and the working
        /// copy keeps the new values.
        /// </summary>
        private async void _speed_SelectedIndexChanged(object sender, EventArgs e)
        {
            CopyGuiToOurPlaylistEntry();
            
            try
            {
                await _ourBLEDevice.SetPlayOptionsAsyncThrows(_ourPlaylistEntry);
            }
            catch (Exception exception)
            {
                Plugin.BLE.Abstractions.Trace.Message("Unable to start playlist: "+exception.Message); 
            }
        }
        
        /// <summary>
        /// Colour feeds the play-time estimate, so the label is refreshed before the device write.
        /// It therefore updates even if the write fails.
        /// </summary>
        private async void _selectedColorPicker_SelectedIndexChanged(object sender, EventArgs e)
        {
            CopyGuiToOurPlaylistEntry();

            UpdateDurationLabels();
 
            try
            {
                await _ourBLEDevice.SetPlayOptionsAsyncThrows(_ourPlaylistEntry);
            }
            catch (Exception exception)
            {
                Plugin.BLE.Abstractions.Trace.Message("Unable to start playlist: "+exception.Message); 
            }
        }

        /// <summary>
        /// The brightness label and estimate are refreshed only after the device write succeeds; on
        /// failure they keep their old text. Dragging the slider can raise this many times, and
        /// each call sends a write.
        /// </summary>
        private async void _brightnessSlider_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            CopyGuiToOurPlaylistEntry();
            
            try
            {
                await _ourBLEDevice.SetPlayOptionsAsyncThrows(_ourPlaylistEntry);
                UpdateDurationLabels();
            }
            catch (Exception exception)
            {
                Plugin.BLE.Abstractions.Trace.Message("Unable to start playlist: "+exception.Message);    
            }
        }

        /// <summary>
        /// Recomputes the brightness percentage and the typical play time from the slider and from
        /// the working copy's ColorModifier, not from the colour controls.
        /// </summary>
        void UpdateDurationLabels()
        {
            // Squares the slider value back to the 0 to 255 scale. For example, a slider value of
            // 8 gives 64.
            double brightness = _brightnessSlider.Value * _brightnessSlider.Value;
            // The percentage is of slider position, not of brightness. A slider at 8 of about
            // 15.97 shows 50%, while the brightness is 64 of 255, about 25%.
            _brightnessLabel.Text = Math.Round(_brightnessSlider.Value/_brightnessSlider.Maximum*100) + "%";


            // Reads ColorModifier from the working copy. Callers that change colour controls copy
            // them into the entry first, as the profile handler does.
            _design.GetCorrectedRGBContent(_ourPlaylistEntry.ColorModifier,out double r,out double g,out double b);

            // The estimate is computed at 75% of the squared slider brightness. The result is used
            // as whole seconds by the TimeSpan constructor.
            TimeSpan duration = new TimeSpan(0,0,_ourBLEDevice.CalcDesignDuration(false,r,g,b,brightness*0.75));

            // Shown as hours and minutes, with the seconds always written as 00. For example, 5430
            // seconds gives floor(1.508) = 1 and Minutes = 30, shown as "1:30:00".
            _typicalDuration.Text = Math.Floor(duration.TotalHours) + ":" +
                                    duration.Minutes.ToString("D2") + ":00";

        }

        /// <summary>
        /// Pushes the hue picker for the working copy and awaits its WaitTillClosed. It then
        /// refreshes the estimate and sets the swatch to the picker's selected colour.
        /// </summary>
        private async void SelectedColorBox_Clicked()
        {
            var colorPicker = new ColorPickerPage(_ourPlaylistEntry,_ourBLEDevice);
            
            await Navigation.PushAsync(colorPicker);
            await colorPicker.WaitTillClosed();

            UpdateDurationLabels();

            // CopyGuiToOurPlaylistEntry turns the swatch colour back into the hue byte, so this
            // colour is what a later save or preview stores.
            _selectedColorBox.Color = colorPicker.GetSelectedColor();
        }

        /// <summary>
        /// Cancel drops the working copy: the caller's entry and SavePlaylist stay as they were.
        /// While the device is not connected, the page stays open.
        /// </summary>
        private async void Cancel_Clicked(object sender, EventArgs e)
        {
            if (_ourBLEDevice.Connected)
            {
                await Navigation.PopAsync();          
            }
        }


        /// <summary>
        /// Passing false skips the prompt, so the working copy is copied back whenever it differs
        /// from the caller's entry. The page pops only while connected, and WaitTillClosed then
        /// completes through the Popped handler.
        /// </summary>
        private async void Save_Clicked(object sender, EventArgs e)
        {
            if (await CheckIfUserNeedsToSaveAsync(false))
            {
                _realPlaylistEntry.CopyFrom(_ourPlaylistEntry);
                SavePlaylist = true;
            }

            if (_ourBLEDevice.Connected)
            {
                await Navigation.PopAsync();            
            }
        }

        /// <summary>
        /// Reads every control into the working copy. Each picker must have a selection, because
        /// SelectedItem and SelectedIndex are used without a check.
        /// </summary>
        private void CopyGuiToOurPlaylistEntry()
        {
            //  Copy the picker values to the playlist entry structure        
            _ourPlaylistEntry.Duration = (UInt16)(Int32.Parse(_hours.SelectedItem.ToString()) * 3600 
                                                  + Int32.Parse(_minutes.SelectedItem.ToString()) * 60 
                                                  + Int32.Parse(_seconds.SelectedItem.ToString()));

            // Squares the slider value and rounds it. For example, a slider value of 8 stores 64,
            // and values below about 0.707 round to 0.
            _ourPlaylistEntry.Brightness = (byte)Math.Round(_brightnessSlider.Value * _brightnessSlider.Value);
            // A rounded brightness of zero is raised to 1, so the slider's lowest position still
            // stores 1.
            if (_ourPlaylistEntry.Brightness == 0) _ourPlaylistEntry.Brightness = 1;

            // The picker index selects the raw fade value from the list it was filled from.
            _ourPlaylistEntry.FadeSpeed = (byte)_fadeOptions[_fadeSpeed.SelectedIndex].DeviceValue;

            _ourPlaylistEntry.Speed = (byte)_speedOptions[_speed.SelectedIndex].DeviceValue;

            // Profile mode stores the index 0 to 3. Hue mode converts the swatch's RGB back to a
            // hue byte.
            if(_design.DesignEncodingType == 0)
            {
                _ourPlaylistEntry.ColorModifier = (byte)_selectedColorPicker.SelectedIndex;
            }
            else
            {
                _ourPlaylistEntry.ColorModifier = ColorConverter.RGBColorToHueByte(new ColorConverter.RGBColor()
                                                 {
                                                     R = _selectedColorBox.Color.R, 
                                                     G = _selectedColorBox.Color.G, B = _selectedColorBox.Color.B
                                                 }).Value;
            }
        }
        /// <summary>
        /// Copies the controls first, so the comparison sees their current values. It returns
        /// whether anything changed. With askUser true and a change, it instead returns the user's
        /// Save or Discard answer.
        /// </summary>
        private async Task<bool> CheckIfUserNeedsToSaveAsync(bool askUser)
        {
            CopyGuiToOurPlaylistEntry();

            // Change detection relies on PlaylistTableEntry.Equals between the working copy and
            // the caller's entry.
            bool change = !_ourPlaylistEntry.Equals(_realPlaylistEntry);
            
            if (askUser & change)
            {
                return await UserDialogs.Instance.ConfirmAsync("Some of the options have been modified.  Would you like to save your changes?", "Options Changed", "Save", "Discard");
            }
            else
            {
                return change;
            }

        }
        
        /// <summary>
        /// Blocks a thread-pool thread on the handle until the Popped handler sets it, which leaves
        /// the UI thread free. Because the handle auto-resets, each pop releases one waiter.
        /// </summary>
        public async Task WaitTillClosed()
        {

            await Task.Run(() =>
                           {
                               return _waitHandle.WaitOne();
                           });

        }

    }
}
