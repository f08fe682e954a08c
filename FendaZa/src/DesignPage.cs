/*
 * Lists the designs stored for a BLE device, grouped by the GroupName property of each row, so
 * that tapping a row plays that design and swiping a deletable row removes it. LoadAllDesigns
 * fills the row collection and pairs each design with the device's file table entry whose FileId
 * equals its DesignKey. FileSystemUpdateEvent keeps those pairings current as the device's file
 * table changes. Group headers get their image from a converter filled with primary design images
 * during loading. The swipe view sends its button's FileTableInfo to DeleteCell_Clicked. Dispose
 * detaches the device event handler.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Telerik.XamarinForms.DataControls;
using Telerik.XamarinForms.DataControls.ListView;
using Acr.UserDialogs;
using Xamarin.Forms;
using Plugin.BLE.Abstractions;

namespace FendaZa
{
	/// <summary>
	/// Group header with three parts: a primary image in the left quarter, the group key text in
	/// the middle and an expand/collapse icon at the right edge.
	/// </summary>
	public class DesignPageHeaderView : AbsoluteLayout
	{
		public DesignPageHeaderView (DesignNameToPrimaryImageSourceConverter primaryImageConverter) : base ()
		{
			var image = new Image () {
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand
			};
			// Binding "." hands the header's whole binding context to the converter, which looks
			// it up by its ToString() text. A key with no registered primary image gives a null
			// source and leaves the image empty.
			image.SetBinding (Image.SourceProperty, new Binding (".") {
				Converter = primaryImageConverter,
			});

            var label = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                TextColor = (Color)App.ResourceDictionary["text_color"],
            };
			label.SetBinding (Label.TextProperty, ".");

			var collapseImage = new Image {
				VerticalOptions = LayoutOptions.Center,
				HorizontalOptions = LayoutOptions.Center,
			};
			// True selects collapse.png and false selects expand.png, so the icon changes when the
			// header's IsExpanded value changes.
			collapseImage.SetBinding (Image.SourceProperty, new Binding ("IsExpanded") {
				Converter = new DesignIsCollapsedImageSourceConverter (),
			});

			// With AbsoluteLayoutFlags.All the bounds are fractions of the header. The image fills
			// the left 25% at full height, the label is centred at half width, and the icon sits
			// at the right edge at 10% width and 25% height.
			SetLayoutBounds (image, new Rectangle (0, 0.5, 0.25, 1));
			SetLayoutFlags (image, AbsoluteLayoutFlags.All);
			SetLayoutBounds (label, new Rectangle (0.5, 0.5, 0.5, 1));
			SetLayoutFlags (label, AbsoluteLayoutFlags.All);
			SetLayoutBounds (collapseImage, new Rectangle (1, 0.5, 0.1, 0.25));
			SetLayoutFlags (collapseImage, AbsoluteLayoutFlags.All);

            HorizontalOptions = LayoutOptions.FillAndExpand;
            VerticalOptions = LayoutOptions.FillAndExpand;
			BackgroundColor = (Color)App.ResourceDictionary["header_background_color"];
			Padding = new Thickness (10, 10);
			Children.Add (image);
			Children.Add (label);
			Children.Add (collapseImage);
		}
	}

	/// <summary>
	/// Content revealed under a row while it is swiped: a red strip holding a Remove button.
	/// </summary>
	public class DesignPageSwipeView : AbsoluteLayout
	{
		public DesignPageSwipeView (DesignPage parent) : base ()
		{
			var deleteCell = new Button () {
				Text = "Remove",
				VerticalOptions = LayoutOptions.Center, 
				HorizontalOptions = LayoutOptions.Center, 
			};
			// The row's FileTableInfo becomes the button's CommandParameter, which
			// DeleteCell_Clicked casts to FileTableEntry.
			deleteCell.SetBinding (Button.CommandParameterProperty, new Binding ("FileTableInfo"));
			deleteCell.Clicked += parent.DeleteCell_Clicked;
			var deleteCellView = new StackLayout {
				Orientation = StackOrientation.Horizontal,
				VerticalOptions = LayoutOptions.CenterAndExpand, 
				HorizontalOptions = LayoutOptions.CenterAndExpand, 
			};
			deleteCellView.Children.Add (deleteCell);
			// Only position and height are proportional. The width of 100 is in device units,
			// matching the list's 100-unit right SwipeOffset, so the button fills exactly the
			// uncovered strip.
			SetLayoutBounds (deleteCellView, new Rectangle (1, 0, 100, 1));
			SetLayoutFlags (deleteCellView, AbsoluteLayoutFlags.PositionProportional | AbsoluteLayoutFlags.HeightProportional);
			BackgroundColor = Color.Red;
			Children.Add (deleteCellView);
		}
	}

	public class DesignNameToPrimaryImageSourceConverter : IValueConverter
	{
		/// <summary>
		/// Keyed by design name. AddPrimaryImage uses Dictionary.Add, so registering the same name
		/// twice throws ArgumentException.
		/// </summary>
		Dictionary<String, ImageSource> _ourImageSources = new Dictionary<String, ImageSource>();

		public void AddPrimaryImage(String designName, ImageSource image) {
			_ourImageSources.Add (designName, image);
		}

		public object Convert (object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// Unknown or null values return null. The converter only works one way, since
			// ConvertBack throws.
			if (value != null && _ourImageSources.ContainsKey (value.ToString ()))
				return _ourImageSources [value.ToString ()];
			return null;
		}
		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{            
			throw new NotSupportedException();            
		}
	}

	public class DesignIsCollapsedImageSourceConverter : IValueConverter
	{
		/// <summary>
		/// Each converter instance loads both images once and reuses them. Every header view gets
		/// its own converter.
		/// </summary>
		ImageSource collapse = ImageSource.FromFile ("collapse.png");
		ImageSource expand = ImageSource.FromFile ("expand.png");

		public object Convert (object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (value == null)
				return null;
			return ((bool)value) ? collapse : expand;
		}
		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{            
			throw new NotSupportedException();            
		}
	}

	public class DesignPage : ContentPage
	{
		BLEDevice _bleDevice;
		RadListView _designListView;

		/// <summary>
		/// One entry per list row. A design with encoding type 0 contributes four rows here, for
		/// colour profiles 0 through 3.
		/// </summary>
		ObservableCollection<DesignPageDesignData> _designList = new ObservableCollection<DesignPageDesignData> ();
		DesignNameToPrimaryImageSourceConverter _designListDesignNameToPrimaryImageConverter = new DesignNameToPrimaryImageSourceConverter ();

		public DesignPage (BLEDevice device) : base ()
		{
			_bleDevice = device;
			BackgroundColor = (Color)App.ResourceDictionary ["background_color"];
			LoadAllDesigns ();

			_designListView = new RadListView {
				BackgroundColor = (Color)App.ResourceDictionary ["background_color"],
				LayoutDefinition = new ListViewLinearLayout {
					ItemLength = 80.0,
					GroupHeaderLength = 60.0,
				},
				ItemSwipeContentTemplate = new DataTemplate (() => {return new DesignPageSwipeView(this);}),
				IsItemSwipeEnabled = true,
				SwipeThreshold = 10.0,
				SwipeOffset = new Thickness(0, 0, 100, 0),
				GroupDescriptors = { 
					new PropertyGroupDescriptor 
                    { 
                        PropertyName = "GroupName"
                    }
				},
				GroupHeaderTemplate = new DataTemplate (() => {return new DesignPageHeaderView(_designListDesignNameToPrimaryImageConverter);}),
				ItemTemplate = new DataTemplate (() => {return new DesignPageViewCell();}),
				ItemsSource = _designList,
			};

			AbsoluteLayout.SetLayoutBounds (_designListView, new Rectangle (0, 0, 1, 1));
			AbsoluteLayout.SetLayoutFlags(_designListView, AbsoluteLayoutFlags.All);
			_designListView.GetDataView ();

			var layout = new AbsoluteLayout {Padding = 20};
			layout.Children.Add (_designListView);

			Content = layout;
			Title = "Design Shop";
			var settingsButton = new ToolbarItem {
				Text = "Device Settings",
				Icon = (FileImageSource)ImageSource.FromFile ("settings.png"),
			};
			ToolbarItems.Add (settingsButton);

			_designListView.ItemTapped += DesignListView_ItemTapped;
            _designListView.ItemSwipeStarting += DesignListView_ItemSwipeStarting;
			_designListView.NativeControlLoaded += _designListView_NativeControlLoaded;
			_designListView.GroupHeaderTapped += _designListView_GroupHeaderTapped;

			settingsButton.Clicked += Settings_Clicked;

			_bleDevice.FileSystemUpdate += FileSystemUpdateEvent;
		}

		public void Dispose() {
			if (_bleDevice != null) {
				_bleDevice.FileSystemUpdate -= FileSystemUpdateEvent;
				_bleDevice = null;
			}
		}

		void FileSystemUpdateEvent (object sender, FileSystemUpdateArgs e) {
			// Only changes to the file table matter here. Each row's entry is looked up again by
			// DesignKey, and a new entry is assigned only when it differs from the current one.
			if (e.FileTableChanged) {
				Trace.Message ("DesignPage FileSystemUpdateEvent " + e);
				// Loop through the current list and update fileinfo
				foreach (DesignPageDesignData data in _designList) {
					FileTableEntry f = _bleDevice.GetFileTableEntryList().Find (x => (x.FileId == data.DBDesign.DesignKey));
					if (data.FileTableInfo != f){
						data.FileTableInfo = f;
					}
				}
			}
		}

		void _designListView_GroupHeaderTapped (object sender, GroupHeaderTapEventArgs e)
		{
			if (e.IsExpanded) {
				// Scrolls the first item of a newly expanded group into view, so its rows are
				// visible below the header.
				_designListView.ScrollItemIntoView (e.Items.First ());
			}
		}

		void _designListView_NativeControlLoaded (object sender, EventArgs e)
		{
			// Once the native control exists, all groups are collapsed, so the page opens showing
			// only headers.
			_designListView.GetDataView ().CollapseAll ();
		}

        void DesignListView_ItemSwipeStarting (object sender, ItemSwipeStartingEventArgs e)
        {
			// Cancelling here stops the swipe content from appearing for rows that are not
			// Deletable.
			if (!((DesignPageDesignData)(e.Item)).Deletable)
				e.Cancel = true;
		}

		async void Settings_Clicked (object sender, EventArgs e)
		{
			DeviceSettingsPage deviceSettingsPage = new DeviceSettingsPage (_bleDevice);
			await Navigation.PushAsync(deviceSettingsPage);
		}

		async public void DeleteCell_Clicked(object sender, EventArgs e) {
			var fileTableEntry = (FileTableEntry)((Button)sender).CommandParameter;
			var deleteFromPlaylist = false;
			// If any playlist entry uses this file, the user must confirm. Choosing Cancel returns
			// before anything on the device changes.
			if (_bleDevice.GetPlaylistTableEntryList().Where(x => x.FileId == fileTableEntry.FileId).Count() > 0) {
				deleteFromPlaylist = await UserDialogs.Instance.ConfirmAsync ("This design is used in your playlist.  Do you to remove it from your playlist?", "Remove from Playlist?", "Remove", "Cancel");
				if (!deleteFromPlaylist)
					return;
			}
			try {
				using (var progress = UserDialogs.Instance.Progress ()) {
					if (deleteFromPlaylist) {
						progress.Title = "Removing from Playlist";
						// Matching playlist entries are removed before the file itself. Both steps
						// report to the same progress dialog.
						await _bleDevice.DeletePlaylistTableEntriesMatchingIdThrows (fileTableEntry.FileId, progress);
					}
					progress.Title = "Removing File";
					await _bleDevice.DeleteFileThrows (fileTableEntry.FileId, progress);
				}
			} catch (Exception ex) {
				// The using block has already closed the progress dialog when any failure is shown
				// here.
				await UserDialogs.Instance.AlertAsync ("If problem persists, go back to 'Devices' page and reconnect. (" + ex.Message + ")", "Operation Failed!");
			}
		}

		async private void DesignListView_ItemTapped (object sender, ItemTapEventArgs e)
		{
			((RadListView)sender).SelectedItem = null;
			DesignPageDesignData selectedDesignData = (DesignPageDesignData)e.Item;
			DesignInfo design = selectedDesignData.DBDesign;
			FileTableEntry file = selectedDesignData.FileTableInfo;

			try {
				using (var progress = UserDialogs.Instance.Progress ()) {
					// Playback is stopped before any write to the device.
					await _bleDevice.StopPlayingAllAsyncThrows ();
					// The design is uploaded only when no file table entry was paired with the
					// row. DesignKey and DesignEncodingType are narrowed to ushort for the device
					// call.
					if (file == null) {
						await _bleDevice.WriteLargeFileThrows (design.DesignData, (ushort)design.DesignKey, (ushort)design.DesignEncodingType, progress);
					} 
					// ColorProfile, the 0–3 index assigned in LoadAllDesigns, is narrowed to a
					// byte and becomes the entry's ColorModifier.
					PlaylistTableEntry playlistTableEntry = new PlaylistTableEntry (
						(ushort)design.DesignKey) {
						ColorModifier = (byte)(selectedDesignData.ColorProfile) }; 
					await _bleDevice.AddPlaylistTableEntryThrows (playlistTableEntry, progress);
					// Playback starts at the last playlist index, which is the entry just
					// appended. For example, three entries give index 2.
					await _bleDevice.StartPlayingPlaylistAsyncThrows (_bleDevice.GetPlaylistTableEntryList().Count - 1);
				}
			} catch (OperationCanceledException) {
				// progress.IsCanceled is true here if they user cancels the dialog, so we can ignore this exception
			} catch (Exception ex) {
				await UserDialogs.Instance.AlertAsync ("If problem persists, go back to 'Devices' page and reconnect. (" + ex.Message + ")", "Download Failed!");
			}
			Trace.Message ("Popping DesignPage finished with add");
			// Whether the work succeeded or failed, the page is popped, but only while the device
			// is still connected.
			if (_bleDevice.Connected) {
				await Navigation.PopAsync ();
			}
		}

		public void LoadAllDesigns() {
			// The collection is cleared and rebuilt. The list's ItemsSource refers to this same
			// collection.
			_designList.Clear ();

			List<DesignInfo> designs = DesignInfo.GetDesignsForDevice (_bleDevice.DBDevice);
			// Rows are ordered by design name using string.Compare, which is culture-sensitive.
			designs.Sort ((x, y) => string.Compare (x.DesignName, y.DesignName));
			foreach (DesignInfo design in designs) {
				// Only primary designs register a header image, keyed by DesignName.
				if (design.DesignPrimary)
					_designListDesignNameToPrimaryImageConverter.AddPrimaryImage (design.DesignName, design.GetDesignImage ());
				// The file entry is matched by FileId equal to DesignKey. All rows built from this
				// design share the same entry.
				FileTableEntry f = _bleDevice.GetFileTableEntryList().Find (x => (x.FileId == design.DesignKey));
				DesignPageDesignData d = new DesignPageDesignData (f, design, 0, false);
				_designList.Add (d);
				// Encoding type 0 gets three extra rows with profiles 1, 2 and 3. So one type-0
				// design yields four rows, and a design of any other type yields one.
				if (design.DesignEncodingType == 0) {
					for (int i=1; i < 4; i++) {
						d = new DesignPageDesignData (f, design, i, false);
						_designList.Add (d);
					}
				}
			}
		}
	}
}
