/*
 * Shows a disc of tappable color swatches built from hue and saturation, and sends each tapped
 * color to a BLE device as a one-byte hue stored in the shared play options. The constructor lays
 * out the swatch grid, the OK button and a preview box. Box_Tapped updates the preview, writes
 * ColorModifier and sends the options to the device. Save_Clicked signals the wait handle and pops
 * the page, so a caller can await WaitTillClosed and then read GetSelectedColor. The back button
 * is hidden, so OK is the page's exit path.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using Xamarin.Forms;
using static FendaZa.ColorConverter;

namespace FendaZa
{
    public class ColorPickerPage : ContentPage
    {
        private BoxView _selectedColorBox;

        private PlaylistTableEntry _playOptions;
        private BLEDevice _ourBLEDevice;
        /// <summary>
        /// Auto-reset, so each Set releases one WaitOne in WaitTillClosed and the handle closes
        /// again. A Set with no waiter stays signaled until the next wait.
        /// </summary>
        private EventWaitHandle _waitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);

        public ColorPickerPage(PlaylistTableEntry options, BLEDevice device)
        {
            // The grid is n by n cells, and every position and radius below is scaled from n, so
            // changing it resizes the wheel without other edits.
            int n = 11;
            _ourBLEDevice = device;

            _playOptions = options;
            // The preview starts from the options' current hue byte, so reopening the page shows
            // the last chosen color.
            var startColor = HueByteToRGBColor(new HueByte() { Value = _playOptions.ColorModifier });

            BackgroundColor = (Color)App.ResourceDictionary["background_color"];

            var mainLayout = new AbsoluteLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
            };
            _selectedColorBox = new BoxView
            {
                WidthRequest = 40,
                HeightRequest = 40,
                HorizontalOptions = LayoutOptions.End,
                Color = Color.FromRgb(startColor.R, startColor.G, startColor.B),
            };
            var okButton = new Button
            {
                Text = "Ok",
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand,
            };
            var buttonsLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.End,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    okButton,
                    _selectedColorBox,
                },
            };

            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < n; j++)
                {
                    // Offset of the cell centre from the grid centre: with n = 11 the centre is
                    // 5.5, so cell 5 gives 0 and cell 0 gives 5.
                    var dx = n / 2.0 - (i + 0.5);
                    var dy = n / 2.0 - (j + 0.5);
                    var d = Math.Sqrt(Math.Pow(dx, 2) + Math.Pow(dy, 2));
                    // Normalized radius: cell (0,5) gives 5 / 5.5 ≈ 0.91 and is kept, while corner
                    // cell (0,0) gives 7.07 / 5.5 ≈ 1.29 and is skipped, which leaves a disc.
                    d /= (n / 2.0);
                    if (d > 1) continue;

                    // Atan2 returns -π..π, which becomes -180..180 degrees here and is shifted
                    // below into 0..360 for the hue.
                    var angle = Math.Atan2(dy, dx) / (2 * Math.PI) * 360.0;

                    if (angle < 0)
                        angle += 360.0;

                    // The angle picks the hue and the distance from the centre picks the
                    // saturation, so the centre is white and the rim is fully saturated.
                    var rgb = HSVColor2RGBColor(new HSVColor { H = angle, S = d, V = 1 });

                    // convert back to an RGB value in the colorwheel's space so we don't overpower
                    // the channel
                    rgb = HueByteToRGBColor(RGBColorToHueByte(rgb));

                    var box = new BoxView { Color = Color.FromRgb(rgb.R, rgb.G, rgb.B) };

                    var tapGestureRecognizer = new TapGestureRecognizer()
                    {
                        NumberOfTapsRequired = 1,
                    };
                    // box is declared inside the loop body, so each handler captures its own
                    // swatch and reports that swatch's color.
                    tapGestureRecognizer.Tapped += (sender, args) => {
                        Box_Tapped(box.Color);
                    };
                    box.GestureRecognizers.Add(tapGestureRecognizer);

                    // Proportional layout: x = i/(n-1) puts column 0 at the left edge and column
                    // 10 at the right. Each cell is 95% of 1/n wide and high, which leaves gaps
                    // between swatches.
                    mainLayout.Children.Add(box,
                        new Rectangle((double)i / (n-1), (double)j / (n-1), 1.0 / n * 0.95, 1.0 / n * 0.95),
                        AbsoluteLayoutFlags.All);
                }
            }

            var stacklayout = new StackLayout
            {
                Padding = 20,
                Children = {
                    mainLayout,
                    buttonsLayout,
                },
            };

            Content = stacklayout;

            okButton.Clicked += Save_Clicked;

            Title = "Choose Color";
            NavigationPage.SetHasBackButton(this, false);
        }

        private async void Save_Clicked(object sender, EventArgs e)
        {
            // Signals before the pop, so a waiter resumes even when the device is disconnected and
            // the page stays open.
            _waitHandle.Set();
            Trace.Message("Popping ColorPickerPage from save");
            if (_ourBLEDevice.Connected)
                await Navigation.PopAsync();
        }

        async void Box_Tapped(Color c)
        {
            _selectedColorBox.Color = c;
            // change the color of the device here!
            _playOptions.ColorModifier = RGBColorToHueByte(new RGBColor { R = c.R, G = c.G, B = c.B}).Value;

            try
            {
                // Each tap sends the full play options. A failure is only logged, and the preview
                // and ColorModifier keep the new value.
                await _ourBLEDevice.SetPlayOptionsAsyncThrows(_playOptions);
            }
            catch (Exception e)
            {
                Trace.Message("Unable to start playlist: " + e.Message);
            }
        }

        public Color GetSelectedColor()
        {
            return _selectedColorBox.Color;
        }

        public async Task WaitTillClosed()
        {
            await Task.Run(() => {
                // Blocks a thread-pool thread, not the UI thread, until Save_Clicked sets the
                // handle.
                return _waitHandle.WaitOne();
            });
        }
    }
}
