/*
 * Supplies the rows of a Telerik list of designs. DesignPageDesignData wraps one design record, an
 * optional file table entry and a color profile, and exposes computed properties.
 * DesignPageViewCell binds to those properties by name. The cell lays out the design image, a
 * color wheel badge and a location label in a proportional AbsoluteLayout. Each binding path
 * string must match a property name on the data object, or the view shows nothing for it.
 */
using System;
using System.Linq;

using Xamarin.Forms;

using Telerik.XamarinForms.DataControls.ListView;

namespace FendaZa
{
    public class DesignPageDesignData
    {
        public FileTableEntry FileTableInfo { get; set; }

        public DesignInfo DBDesign { get; set; }

        public int ColorProfile { get; set; }

        public DesignPageDesignData(FileTableEntry fileTable, DesignInfo design, int colorProfile, Boolean disabled = false)
        {
            FileTableInfo = fileTable;
            DBDesign = design;
            ColorProfile = colorProfile;
        }

        public ImageSource ImageSource
        {
            // Recomputed on every read by asking the design record for its image under the stored
            // profile; nothing is cached in this class.
            get { return DBDesign.GetColorProfiledDesignImage(ColorProfile); }
        }

        public ImageSource ColorWheelImage
        {
            get
            {
                // Only encoding type 1 gets the color wheel badge; any other type returns null,
                // which leaves the bound Image empty.
                if (DBDesign.DesignEncodingType == 1)
                {
                    return ImageSource.FromFile("color_wheel.png");
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Shows "Device" when a file table entry exists, otherwise "Cloud"; Deletable follows the
        /// same test.
        /// </summary>
        public String Location
        {
            get
            {
                if (FileTableInfo != null)
                {
                    return "Device";
                }

                return "Cloud";
            }
        }

        public Boolean Deletable
        {
            get
            {
                if (FileTableInfo != null)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        public String GroupName
        {
            get
            {
                return DBDesign.DesignName;
            }
        }
    }


    public class DesignPageViewCell : ListViewTemplateCell
    {
        public DesignPageViewCell()
        {
            Image designImage = new Image
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
            };

            // With AbsoluteLayoutFlags.All every bound is a proportion of the layout: the design
            // image spans the left quarter at full height, and y 0.5 centres it vertically.
            AbsoluteLayout.SetLayoutBounds(designImage, new Rectangle(0.0, 0.5, 0.25, 1));
            AbsoluteLayout.SetLayoutFlags(designImage, AbsoluteLayoutFlags.All);
            designImage.SetBinding(Image.SourceProperty, "ImageSource");

            Image colorWheelImage = new Image()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
            };

            // Proportional x places the child at x times the spare width, so 0.2 × (1 − 0.2) puts
            // the badge's left edge at 16% of the width, overlapping the design image's 0–25%
            // span; y 1 pins its half-height box to the bottom.
            AbsoluteLayout.SetLayoutBounds(colorWheelImage, new Rectangle(0.2, 1, 0.2, 0.5));
            AbsoluteLayout.SetLayoutFlags(colorWheelImage, AbsoluteLayoutFlags.All);
            colorWheelImage.SetBinding(Image.SourceProperty, "ColorWheelImage");

            var locationLabel = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                TextColor = (Color)App.ResourceDictionary["text_color"],
            };
            locationLabel.SetBinding(Label.TextProperty, "Location");

            // x 1 right-aligns the quarter-width label column.
            AbsoluteLayout.SetLayoutBounds(locationLabel, new Rectangle(1, 0.5, 0.25, 1));
            AbsoluteLayout.SetLayoutFlags(locationLabel, AbsoluteLayoutFlags.All);

            View = new AbsoluteLayout
            {
                BackgroundColor = (Color)App.ResourceDictionary["background_color"],
                Padding = new Thickness(40, 10, 10, 10),
                Children = { designImage, colorWheelImage, locationLabel }
            };

        }



    }





}
