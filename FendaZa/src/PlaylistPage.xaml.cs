/*
 * Supplies the playlist page's list rows: each PlaylistPageDesignData pairs a playlist entry with
 * its stored design, and the cell binds its image, name and background to that item's properties.
 * The image is rebuilt from the design using the entry's colour modifier. Setting Playing raises a
 * change notice for BackgroundColor so the bound row background switches between two resource
 * colours. The swipe view's Remove button carries the bound item as its command parameter and
 * routes clicks to the page's Delete_Clicked handler.
 */
using System.Linq;


using Xamarin.Forms;
using Telerik.XamarinForms.DataControls.ListView;

using System.Diagnostics;
using System.ComponentModel;


/* Item data, list cell and swipe view used by the playlist page to show the designs
 * stored in a playlist in the device database. */
namespace FendaZa
{
    public class PlaylistPageDesignData : INotifyPropertyChanged
    {
        private bool _playing;

        public event PropertyChangedEventHandler PropertyChanged;

        /* Create containter for playlist data */
        public PlaylistTableEntry PlaylistTableInfo  { get; private set; } /* Save playlist info here */
        public DesignInfo DBDesign { get; private set; } /* Save playlist design entry metadata here */

        public bool Disabled { get; private set; }

        public PlaylistPageDesignData(PlaylistTableEntry playlistTable, DesignInfo design, bool disabled = false)
        {
            PlaylistTableInfo = playlistTable;

            DBDesign = design;

            Disabled = disabled;

            // No handler can be attached yet inside the constructor, so this only sets the initial
            // state without notifying anyone.
            Playing = false;

        }

        /* Get the design image, coloured with the playlist entry's colour modifier */
        public ImageSource ImageSource
        {
            // A new image is built on every read, and no change notice is raised for this
            // property.
            get
            {
                /* Process source design for any design encoding type*/
                if (DBDesign.DesignEncodingType == 1)
                {
                    // Encoding type 1 wraps the modifier in a HueByte; every other value takes the
                    // colour-profile path with the raw modifier.
                    return DBDesign.GetColoredDesignImage(new ColorConverter.HueByte { Value = PlaylistTableInfo.ColorModifier });
                }
                else
                {
                    return DBDesign.GetColorProfiledDesignImage(PlaylistTableInfo.ColorModifier);
                }
            }
        }

        /* Whether this design is the one currently playing */
        public bool Playing
        {
            get
            {
                return _playing;
            }
            set
            {
                _playing = value;
                // There are no subscribers until a cell binds to this item.
                if (PropertyChanged != null)
                {
                    // Only BackgroundColor depends on this flag, so that is the name announced; it
                    // fires even when the value did not change.
                    PropertyChanged(this, new PropertyChangedEventArgs("BackgroundColor"));
                }
            }
        }
        /* Row background colour depending on whether the design is playing */

        public Xamarin.Forms.Color BackgroundColor
        {
            get
            {
                // Both keys must exist in App.ResourceDictionary and hold Color values, or this
                // lookup and cast fail.
                if (!Playing)
                    return (Xamarin.Forms.Color)App.ResourceDictionary["background_color"];
                else
                    return (Xamarin.Forms.Color)App.ResourceDictionary["playlist_playing_background_color"];
            }
        }
    }

    public class PlaylistPageViewCell : ListViewTemplateCell
    {
        public PlaylistPageViewCell(PlaylistPage parent)
        {
            var image = new Image { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand };
            image.SetBinding(Image.SourceProperty, "ImageSource");

            var label = new Label { TextColor = (Xamarin.Forms.Color)App.ResourceDictionary["text_color"], HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };
            label.SetBinding(Label.TextProperty, "DBDesign.DesignName");

            // Proportional bounds: the image fills the left quarter of the row at full height.
            AbsoluteLayout.SetLayoutBounds(image, new Rectangle(0, 0.5, 0.25, 1));
            AbsoluteLayout.SetLayoutFlags(image, AbsoluteLayoutFlags.All);

            // Proportional x places the left edge at 0.75 × (1 − 0.5) = 0.375 of the width, so the
            // label spans 0.375 to 0.875.
            AbsoluteLayout.SetLayoutBounds(label, new Rectangle(0.75, 0.5, 0.5, 1));
            AbsoluteLayout.SetLayoutFlags(label, AbsoluteLayoutFlags.All);

            var absoluteLayout = new AbsoluteLayout { Padding = new Thickness(10, 10) };
            absoluteLayout.Children.Add(image);
            absoluteLayout.Children.Add(label);

            // This binding lets a change to Playing repaint the row.
            absoluteLayout.SetBinding(AbsoluteLayout.BackgroundColorProperty, new Binding("BackgroundColor"));

            View = absoluteLayout;
        }
    }

    public class PlaylistPageSwipeView : AbsoluteLayout
    {
        public PlaylistPageSwipeView(PlaylistPage parent)
        {
            var button = new Button
            {
                Text = "Remove",
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center
            };
            // "." binds the whole row item, so the handler can recover it from the button.
            button.SetBinding(Button.CommandParameterProperty, new Binding("."));
            button.Clicked += parent.Delete_Clicked;

            // X of 1 pins the button to the right edge; width is a fixed 100 units and height is
            // the full row.
            AbsoluteLayout.SetLayoutBounds(button, new Rectangle(1, 0, 100, 1));
            AbsoluteLayout.SetLayoutFlags(button, AbsoluteLayoutFlags.PositionProportional | AbsoluteLayoutFlags.HeightProportional);

            BackgroundColor = Color.Red;

            Children.Add(button);
        }
    }
}
