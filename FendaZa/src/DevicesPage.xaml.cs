/*
 * Turns a scanned BLE device and its database record into a bindable row, and defines the list
 * cell that shows such rows. DeviceData works out whether the device is disabled and which
 * background colour it gets. DevicesPageViewCell binds labels, image and background to DeviceData
 * properties by name, so those names must stay in step.
 */
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.Exceptions;
using Xamarin.Auth;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Acr.UserDialogs;
using Plugin.Permissions.Abstractions;
using Plugin.Permissions;

namespace FendaZa
{
    public class DeviceData
    {
        public IDevice IDevice { get; private set; }
        public DeviceInfo DbDevice { get; private set; }
        public string DeviceName { get; private set; }
        public string DevicePersonalName { get; private set; }
        public bool OpenBonding { get; private set; }
        public bool KnownDevice { get; private set; }
        /// <summary>
        /// Description and ImageSource are read from DbDevice on every get rather than stored, so a
        /// null DbDevice would fail here and in the constructor.
        /// </summary>
        public string Description { get => DbDevice.DeviceDescription; }
        public ImageSource ImageSource { get => DbDevice.GetDeviceImage(); }

        public bool Disabled { get; private set; }


        public DeviceData(IDevice device, DeviceInfo dbDev, string personalName, bool openBonding, bool knownDevice)
        {
            IDevice = device;
            DbDevice = dbDev;
            // A device is disabled only when it is neither open for bonding nor known. Either flag
            // set enables it.
            Disabled = !openBonding && !knownDevice;
            DeviceName = DbDevice.DeviceName;
            DevicePersonalName = personalName;
            OpenBonding = openBonding;
            KnownDevice = knownDevice;
        }

        /// <summary>
        /// Open bonding wins over being unknown. A device with openBonding true and knownDevice
        /// false gets the open-bonding colour, and only unknown devices that are not bonding get
        /// the unknown colour.
        /// </summary>
        public Color BackgroundColor
        {
            get
            {
                if (OpenBonding)
                {
                    return (Color)App.ResourceDictionary["openbonding_device_background_color"];
                }
                else if (!KnownDevice)
                {
                    return (Color)App.ResourceDictionary["unknown_device_background_color"];
                }
                else
                {
                    return (Color)App.ResourceDictionary["background_color"];
                }
            }
        }
    }




    public class DevicesPageViewCell : ViewCell
    {
        /// <summary>
        /// All bindings use string property names, so renaming a DeviceData property silently
        /// breaks the matching binding.
        /// </summary>
        public DevicesPageViewCell(DevicesPage parent)
        {
            var label = new Label
            {
                TextColor = (Color)App.ResourceDictionary["text_color"]
            };
            label.SetBinding(Label.TextProperty, "DeviceName");

            var personalLabel = new Label
            {
                TextColor = (Color)App.ResourceDictionary["text_color"]
            };
            personalLabel.SetBinding(Label.TextProperty, "DevicePersonalName");

            var image = new Image
            {
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 80
            };

            image.SetBinding(Image.SourceProperty, "ImageSource");

            View = new StackLayout()
            {
                Padding = new Thickness(0, 10),
                Orientation = StackOrientation.Horizontal,
                Children = {
                    image,
                    new StackLayout()
                    {
                        VerticalOptions = LayoutOptions.Center,
                        Spacing = 0,
                        Children =
                        {
                            label,
                            personalLabel,
                        }
                    }
                }
            };

            // Binds the whole row background to DeviceData.BackgroundColor, so the row's colour
            // shows its bonding or known state.
            View.SetBinding(VisualElement.BackgroundColorProperty, new Binding("BackgroundColor"));
        }
    }
}
