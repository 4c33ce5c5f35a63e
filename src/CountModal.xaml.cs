/*
 * Shows one cycle-count line at one location and lets the user set found and damaged quantities,
 * with lot, serial and expiry fields for unexpected items. The constructor snapshots the line,
 * then builds grids, labels, tracking rows, steppers, entries and buttons before AddChildren lays
 * them out; AddChildren runs again when another unexpected item is picked and refills the same
 * grids. ccItemMaster, the Rest count line, is what the page edits, while itemMaster, the
 * Core.Data record, supplies the perishable, serialized and tracklot flags that decide what shows
 * and what Save requires. Save writes the counts and, for unexpected items, adds the line to
 * ccItemsLoadable; Cancel restores the snapshot.
 */
using Core.Data;
using Core.Elements;
using Core.Helpers;
using Core.Lang;
using Core.Views;
using Core.Views.Elements;
using Core.Views.Elements.DataLists.Cells;
using System.ComponentModel;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using LayoutOptions = Microsoft.Maui.Controls.LayoutOptions;
using Grid = Microsoft.Maui.Controls.Grid;
using Label = Microsoft.Maui.Controls.Label;
using ColumnDefinition = Microsoft.Maui.Controls.ColumnDefinition;
using RowDefinition = Microsoft.Maui.Controls.RowDefinition;
using Editor = Microsoft.Maui.Controls.Editor;
using Button = Microsoft.Maui.Controls.Button;
using Entry = Microsoft.Maui.Controls.Entry;

namespace Core;

/// <summary>
/// Two item types are in play: itemMaster is the Core.Data record loaded by id, whose flags are
/// tested against 1, and ccItemMaster is the Rest count line that the controls edit and that Save
/// or Cancel settles.
/// </summary>
class CountModal : ContentPage, INotifyPropertyChanged
{
	private ItemMaster itemMaster;
	private int locationId;
	/// <summary>
	/// Receives the count line on Save, and only for unexpected items.
	/// </summary>
	private CycleItemListLoadable ccItemsLoadable;

	/// <summary>
	/// Made by GridSetup and kept: AddChildren clears and refills detailContent and editorContent
	/// instead of making new ones. The SAYTGrid field is read by SAYTVisibility; AddChildren uses a
	/// local grid of the same name.
	/// </summary>
	Grid detailContent, editorContent, SAYTGrid, lotOrSerialGrid, dateGrid, locationLabelGrid;
	Entry foundEntry, damagedEntry ;
	ZenSearchBar lotOrSerialEntry;
    Stepper foundStepper, damagedStepper;
	Label skuLabel, expectedLabel, foundLabel, damagedLabel, lotLabel, expiryLabel, editorLabel, header, locationLabel;

	/// <summary>
	/// The class lists INotifyPropertyChanged again, so the bindings set up in this page subscribe
	/// to this event, which OnPropertyChanged raises, rather than to the base page's notification.
	/// </summary>
	public new event PropertyChangedEventHandler PropertyChanged;
	/// <summary>
	/// Bindings in LabelSetup, LotOrSerialSetup and ButtonSetup match on these exact name strings,
	/// so renaming a property means changing its string too.
	/// </summary>
	protected void OnPropertyChanged(string propertyName)
	{
		PropertyChangedEventHandler handler = PropertyChanged;
		if (handler != null)
			handler(this, new PropertyChangedEventArgs(propertyName));
	}

	/// <summary>
	/// Requests camera access only when the current status is not Granted and returns the status
	/// after any request, so a caller checks the result instead of assuming a grant.
	/// </summary>
	public async Task<PermissionStatus> CameraPermissionAtRuntime()
	{
		var status = await Permissions.CheckStatusAsync<Permissions.Camera>();

		if (status != PermissionStatus.Granted)
			status = await Permissions.RequestAsync<Permissions.Camera>();

		return status;
	}

	/// <summary>
	/// Starts empty so the bound expiry label shows nothing until a perishable item sets it.
	/// </summary>
	private string expiryString = "";
	/// <summary>
	/// Setting the record also sets SaveBtnEnabled, to which the Submit button's IsEnabled is
	/// bound: a null record disables Save, any other enables it.
	/// </summary>
	public ItemMaster DataItemMaster
	{
		get { return itemMaster;}
		set 
		{ 
			itemMaster = value;
			if (itemMaster != null)
			{
				SaveBtnEnabled = true;
			}
			else
			{
				SaveBtnEnabled = false;
			}
			OnPropertyChanged($"DataItemMaster");
		}
	}

	private string expectedLotOrSerialString = "";
	/// <summary>
	/// Text of the lot/serial label, built as the serial or lot field name, a colon and the value;
	/// an item that tracks neither gets an empty string. With serialized 1 and value A7 the label
	/// reads the serial field name, a colon and A7; an empty value leaves the name and colon alone.
	/// </summary>
	public string ExpectedLotOrSerial
	{
		get { return expectedLotOrSerialString; }
		set
		{
			// The flags are re-read by the Rest item's IMasterId on every set. Serialized is
			// checked first, as the callers do.
			ItemMaster im = ItemMasterDataAccess.GetItemMasterById(ItemMaster.IMasterId);
			// ccItemMaster must be assigned before the first set, because the lookup reads its
			// IMasterId through the ItemMaster property.
			if(im.serialized == 1)
			{
				expectedLotOrSerialString = $"{Lexicon.GetField("ITEMMASTER", "IMFSERIALNO", true)}: {value}";
			}
			else if(im.tracklot == 1)
			{
				expectedLotOrSerialString = $"{Lexicon.GetField("ITEMMASTER", "IMFLOTNO", true)}: {value}";
			}
			else
			{
				expectedLotOrSerialString = "";
			}
			
			OnPropertyChanged($"ExpectedLotOrSerial");
		}
	}
	
	/// <summary>
	/// Values for which StringHelper.StringContainsText is false are stored bare; anything else
	/// gets the perish-date field name and a colon in front, so a yyyy-MM-dd date shows as that
	/// name, colon and date.
	/// </summary>
	public string ExpiryString
	{
		get { return expiryString; }
		set
		{
			if (!StringHelper.StringContainsText(value))
				expiryString = value;
			else
				expiryString = $"{Lexicon.GetField("ITEMMASTER", "IMFPERISHDATE", true)}: {value}";

			OnPropertyChanged($"ExpiryString");
		}
	}

	/// <summary>
	/// Placeholder for the lot/serial entry, rebuilt in AddChildren from the serial or lot field
	/// name.
	/// </summary>
	private string mLotOrSerialPlaceholder = "";
	string mDamaged, mSku, mFound, mNotes, mOk, mFailedToScan;
	string lotNoStr;
	string mEnterCount;
	/// <summary>
	/// Either unexpected flag switches the page to unexpected mode: tracking rows can show, Found
	/// starts at 1 and Save adds the line to the list. Only unexpectedFromButton builds the item
	/// combo box.
	/// </summary>
	private bool unexpectedFromSearch;
	private bool saytVisibility;
	private bool unexpectedFromButton;
	private Rest.ItemMaster ccItemMaster;
	/// <summary>
	/// Every record from GetItemMasters, loaded once for the combo box; searches filter this list
	/// in memory.
	/// </summary>
	List<Data.ItemMaster> comboBoxItemMasterData;
	/// <summary>
	/// Compared with the bare prefix, the lot or serial field name followed by a colon and a space:
	/// equal means no value is held, so the entry is enabled and the remove icon hidden; any other
	/// text, such as that prefix plus a scanned value, locks the entry and shows the icon. The
	/// value must not be null, and lotOrSerialEntry must exist, so LotOrSerialSetup has to run
	/// before the first set.
	/// </summary>
	public string LotOrSerialStr
	{
		get { return lotNoStr; }
		set 
		{
			lotNoStr = value;
			if (lotNoStr.Equals($"{Lexicon.GetField("ITEMMASTER", "IMFLOTNO", true)}: ") || lotNoStr.Equals($"{Lexicon.GetField("ITEMMASTER", "IMFSERIALNO", true)}: ")) 
			{
				lotOrSerialEntry.IsEnabled = true;
                removeLotOrSerial.IsVisible = false;
            }
			else
			{
				lotOrSerialEntry.IsEnabled = false;
                removeLotOrSerial.IsVisible = true;

            }
			OnPropertyChanged($"LotOrSerialStr");
		}

	}

	/// <summary>
	/// A field initializer runs before the constructor body, so the icon exists for any
	/// LotOrSerialStr set; LotOrSerialSetup sizes it and wires its tap.
	/// </summary>
	Image removeLotOrSerial = new Image() { Source = "redx.png" };
	private InvLocation selectedLocation;
	/// <summary>
	/// Set in LabelSetup from locationId; its ilname fills the location label.
	/// </summary>
	public InvLocation Location
	{
		get { return selectedLocation; }
		set
		{
			selectedLocation = value;
			OnPropertyChanged($"Location");
		}
	}

	/// <summary>
	/// Switches row 1 of the SAYTGrid field between a fixed 110 units and a star row taking the
	/// remaining space; that grid must be assigned with at least two rows before this is set.
	/// </summary>
	public bool SAYTVisibility
	{
		get { return saytVisibility; }
		set
		{
			saytVisibility = value;
			if (value)
				SAYTGrid.RowDefinitions[1].Height = new GridLength(110);
			else
				SAYTGrid.RowDefinitions[1].Height = new GridLength(1, GridUnitType.Star);

			OnPropertyChanged($"SAYTVisibility");
		}
	}

	List<InvLocation> saytLocs;
	public List<InvLocation> SaytLocs 
	{ 
		get => saytLocs; 
		set 
		{ 
			saytLocs = value; 
			OnPropertyChanged("SaytLocs"); 
		} 
	}

	/// <summary>
	/// Exposes the Rest count line being edited, not the Core.Data record held in itemMaster; the
	/// ExpectedLotOrSerial setter reads its IMasterId.
	/// </summary>
	public Rest.ItemMaster ItemMaster
	{
		get { return ccItemMaster; }
	}

	Microsoft.Maui.Controls.Image barcode;
	Microsoft.Maui.Controls.Image ItemImage;
	DatePicker datePicker;
	ComboBox<ComboBoxListData> itemSearchBar;
	/// <summary>
	/// Unfiltered combo rows, one per record, with the SKU as text and the record id as Id.
	/// </summary>
	List<ComboBoxListData> comboData;
	/// <summary>
	/// Handles both text changes and loss of focus in the item combo box: while the search is
	/// focused it filters, and once focus leaves it looks for an exact match and, on a hit, makes
	/// that record the current unexpected item.
	/// </summary>
	private void ItemMasterComboBox_TextChanged(object sender, EventArgs e)
	{
		ZenSearchEntry entry = (ZenSearchEntry)sender;
		// The list shows only while the search entry has focus, so the lost-focus call hides it.
		itemSearchBar.DropDown.IsVisible = entry.IsFocused ? true : false;
		if (string.IsNullOrWhiteSpace(entry.Text))
		{
			itemSearchBar.DropDown.ItemsSource = comboData;
			// Height is RowHeight times the row count, capped at three rows: 2 rows give 2 row
			// heights, 10 rows give 3 and the rest scroll.
			itemSearchBar.DropDown.HeightRequest = comboData.Count < 3 ? itemSearchBar.DropDown.RowHeight * comboData.Count : itemSearchBar.DropDown.RowHeight * 3;
			return;
		}

		// A scanned IM+ code followed by a record id is replaced by that record's SKU: IM+42 looks
		// up id 42. A non-numeric id or a failed lookup is swallowed and the text stays as
		// scanned.
		if (entry.Text.StartsWith("IM+"))
		{
			string imasterid = entry.Text.Substring(3, entry.Text.Length - 3);
			try
			{
				ItemMaster item = ItemMasterDataAccess.GetItemMasterById(Convert.ToInt32(imasterid));
				entry.Text = item.imastersku;
			}
			catch (Exception)
			{
			}

		}
		else
		{
			// Lowering the text and each field makes matching ignore case; SKU, UPC and the five
			// user fields are all searched.
			string textToLower = entry.Text.ToLower();

			if (entry.IsFocused)
			{
				// Focused: a substring match, so typing ab finds any record with ab anywhere in
				// one of those fields; the list is rebuilt from the hits and scrolled back to the
				// first.
				List<ItemMaster> filteredItemMasterData = comboBoxItemMasterData.FindAll(im => im.imastersku.ToLower().Contains(textToLower)
					|| im.imasterupc.ToLower().Contains(textToLower)
					|| im.userfield1.ToLower().Contains(textToLower)
					|| im.userfield2.ToLower().Contains(textToLower)
					|| im.userfield3.ToLower().Contains(textToLower)
					|| im.userfield4.ToLower().Contains(textToLower)
					|| im.userfield5.ToLower().Contains(textToLower));

				List<ComboBoxListData> itemsList = new List<ComboBoxListData>();

				foreach (ItemMaster i in filteredItemMasterData)
				{
					itemsList.Add(new ComboBoxListData() { RowText = i.imastersku, Id = i.imasterid });
				}
				itemSearchBar.DropDown.ItemsSource = itemsList;
				itemSearchBar.DropDown.HeightRequest = filteredItemMasterData.Count < 3 ? itemSearchBar.DropDown.RowHeight * filteredItemMasterData.Count : itemSearchBar.DropDown.RowHeight * 3;

				if (itemsList.Count > 0)
					itemSearchBar.DropDown.ScrollTo(itemsList[0], position: ScrollToPosition.Start, animated: false);

			}
			else
			{
				// Unfocused: only an exact match counts, and Find takes the first matching record.
				// The loop finds that same instance, copies its description, id, UOM and SKU into
				// the count line with Expected 0 and Found 1, and AddChildren reloads the record
				// through DataItemMaster by that id, which also updates SaveBtnEnabled.
				ItemMaster im = comboBoxItemMasterData.Find(im => im.imastersku.ToLower().Equals(textToLower)
					|| im.imasterupc.ToLower().Equals(textToLower)
					|| im.userfield1.ToLower().Equals(textToLower)
					|| im.userfield2.ToLower().Equals(textToLower)
					|| im.userfield3.ToLower().Equals(textToLower)
					|| im.userfield4.ToLower().Equals(textToLower)
					|| im.userfield5.ToLower().Equals(textToLower));

				if (im != null)
				{
					foreach (ItemMaster i in comboBoxItemMasterData)
					{
						if(i == im)
						{
							itemMaster = i;
							ccItemMaster.Description = i.imasterdesc;
							ccItemMaster.IMasterId = i.imasterid;
							ccItemMaster.UOM = i.imasteruom;
							ccItemMaster.SKU = i.imastersku;
							ccItemMaster.Expected = 0;
							ccItemMaster.Found = 1;
                            AddChildren();
							return;
						}
					}
				}
			}

		}
	}

	/// <summary>
	/// Clears any selected row when the search gains focus. With empty or whitespace text it
	/// unfocuses the combo and its list and focuses the search bar again, queued on the main thread
	/// instead of run inside this focus event.
	/// </summary>
	private void ItemMasterComboBox_GainedFocus(object sender, EventArgs e)
	{
		if(itemSearchBar.DropDown.SelectedItem != null)
		{
			itemSearchBar.DropDown.SelectedItem = null;
		}

		ZenSearchEntry entry = (ZenSearchEntry)sender;
		if (string.IsNullOrEmpty(entry.Text) || string.IsNullOrWhiteSpace(entry.Text))
		{
			MainThread.BeginInvokeOnMainThread(async () =>
			{
				itemSearchBar.Unfocus();
				itemSearchBar.DropDown.Unfocus();
				itemSearchBar.SearchBar.Focus();
			});
		}
	}

	/// <summary>
	/// Loads the chosen row's record by its Id and fills the count line as the exact-match path
	/// does, then empties the search text and hides the list. A null SelectedItem casts to null and
	/// reading its Id throws, and the catch leaves the count line as it was.
	/// </summary>
	private void ItemMasterComboBox_ItemSelected(object sender, EventArgs e)
	{
		try
		{
			ComboBoxListData comboBoxListData = (ComboBoxListData)itemSearchBar.DropDown.SelectedItem;
			itemMaster = ItemMasterDataAccess.GetItemMasterById(comboBoxListData.Id);
			ccItemMaster.Description = itemMaster.imasterdesc;
			ccItemMaster.IMasterId = itemMaster.imasterid;
			ccItemMaster.UOM = itemMaster.imasteruom;
			ccItemMaster.SKU = itemMaster.imastersku;
			ccItemMaster.Expected = 0;
			ccItemMaster.Found = 1;
			AddChildren();
			itemSearchBar.SearchBar.Text = string.Empty;
			MainThread.BeginInvokeOnMainThread(() =>
			{
				itemSearchBar.SearchBar.Unfocus();
				itemSearchBar.DropDown.IsVisible = false;
			});
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// Returns a new Command on each read; LotOrSerialSetup reads it once for the icon's tap.
	/// Running it resets the label to the bare prefix, which through LotOrSerialStr unlocks the
	/// entry and hides the icon, empties the entry, shrinks the expected label to the field name
	/// and clears the line's Serial or LotNumber. itemMaster must be non-null.
	/// </summary>
	public Command RemoveLotOrSerial
	{
		get
		{
			return new Command(() =>
			{
				lotOrSerialEntry.IsEnabled = true;
				LotOrSerialStr = $"{Lexicon.GetField("ITEMMASTER",itemMaster.serialized == 1 ? "IMFSERIALNO" : "IMFLOTNO", true)}: ";
				lotOrSerialEntry.Entry.Text = string.Empty;
				ExpectedLotOrSerial = string.Empty;
				if (itemMaster.serialized == 1)
				{
					ccItemMaster.Serial = "";
				}
				else
				{
					ccItemMaster.LotNumber = "";
				}
			});
		}
	}

	/// <summary>
	/// Bound to the Submit button's IsEnabled in ButtonSetup and kept in step with itemMaster by
	/// the DataItemMaster setter.
	/// </summary>
	private bool saveBtnEnabled;
	public bool SaveBtnEnabled
	{
		get { return saveBtnEnabled; }
		set 
		{ 
			saveBtnEnabled = value;
			OnPropertyChanged($"SaveBtnEnabled");
		}

	}

	Microsoft.Maui.ApplicationModel.PermissionStatus camAccess; 

	/// <summary>
	/// The setup order matters: InitLexicon fills the strings LabelSetup uses, LotOrSerialSetup
	/// must create the entry before AddChildren sets LotOrSerialStr, StepperSetup must make the
	/// steppers EntrySetup binds to, and ButtonSetup must make the buttons AddChildren places.
	/// </summary>
	public CountModal(ref Rest.ItemMaster im, int locationId, ref CycleItemListLoadable ccItemsLoadable, bool unexpectedFromSearch = false, bool unexpectedFromButton = false)
	{
		// Tapping outside an input closes the on-screen keyboard.
		HideSoftInputOnTapped = true;
		ccItemMaster = im;
		try
		{
			// The date shown is the first space-separated part of the nullable date's ToString, so
			// its format follows the current culture, and a null date gives an empty string. Any
			// failure in this block is swallowed and leaves the strings as they were.
			DataItemMaster = ItemMasterDataAccess.GetItemMasterById(ccItemMaster.IMasterId);
			if (itemMaster.perishable == 1)
			{
				ExpiryString = ccItemMaster.ExpirationDate.ToString().Split(" ")[0];
			}
			if(itemMaster.serialized == 1)
			{
				ExpectedLotOrSerial = ccItemMaster.Serial;
			}
			else if(itemMaster.tracklot == 1)
			{
				ExpectedLotOrSerial = ccItemMaster.LotNumber;
			}
		 }
		catch (Exception)
		{

		}
		this.ccItemsLoadable = ccItemsLoadable;
		this.locationId = locationId;
		

		// Snapshot of the editable fields, taken before PerishableSetup and AddChildren can write
		// to the line, so Cancel can put them back.
		oldFound = im.Found;
		oldDamaged = im.Damaged;
		oldDate = im.ExpirationDate;
		oldSerial = im.Serial;
		oldLotNo = im.LotNumber;
		// A 60 by 60 image; AddChildren sets its source and places it across rows 0 and 1 of the
		// second column.
		ItemImage = new Image()
		{
			HorizontalOptions = LayoutOptions.End,
			WidthRequest = 60,
			HeightRequest = 60
		};
		this.unexpectedFromSearch = unexpectedFromSearch;
		this.unexpectedFromButton = unexpectedFromButton;
		InitLexicon();
		GridSetup();
		LabelSetup();
		LotOrSerialSetup();
		PerishableSetup();
		// The steppers read itemMaster.serialized; the catch lets construction go on if that setup
		// throws.
		try
		{
			StepperSetup();
		}
		catch (Exception)
		{

		}

		EntrySetup();
		ButtonSetup();
		AddChildren();

     }

	
	/// <summary>
	/// Found, Damaged, ExpirationDate, Serial and LotNumber as the line arrived, restored by
	/// CancelBtn_Pressed.
	/// </summary>
	int oldFound, oldDamaged;
	DateTime? oldDate;
	string oldSerial, oldLotNo;

	/// <summary>
	/// Field names end in a colon, and the SKU one in a colon and space because LabelSetup appends
	/// the SKU to it.
	/// </summary>
	void InitLexicon()
	{
		mDamaged = $"{Lexicon.GetField("CYCLECOUNT", "CCFDAMAGED")}:";
		mFound = $"{Lexicon.GetField("CYCLECOUNT", "CCFFOUND")}:";
		mSku = $"{Lexicon.GetField("ITEMMASTER", "IMFSKU")}: ";
		mNotes = ZenLocalization.ZenStrings.NotesWithColon;
		mOk = ZenLocalization.ZenStrings.Ok;
		mEnterCount = ZenLocalization.ZenStrings.CycleCountEnterCount;
		mFailedToScan = ZenLocalization.ZenStrings.FailedToScan;
	}

	/// <summary>
	/// Creates every label. It runs at construction and again for each new unexpected item, so each
	/// run replaces the label objects and AddChildren places the new ones.
	/// </summary>
	void LabelSetup()
	{
		header = new Label() { Text = mEnterCount, FontSize = 25, VerticalTextAlignment = TextAlignment.Center, HorizontalTextAlignment = TextAlignment.Start, FontAttributes = FontAttributes.Bold };
		header.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);

		skuLabel = new Label
		{
			Text = mSku + ccItemMaster.SKU,
		};
		skuLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
		skuLabel.FontSize = 16;
		skuLabel.FontAttributes = FontAttributes.Bold;
		skuLabel.LineBreakMode = LineBreakMode.MiddleTruncation;
		skuLabel.HorizontalOptions = LayoutOptions.Fill;

		// Unexpected items picked from the combo show 0 here, as their Expected is set to 0.
		expectedLabel = new Label()
		{
			Text = $"{Lexicon.GetField("CYCLECOUNT", "CCFEXPECTED")}: {ccItemMaster.Expected}"
		};
		expectedLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
		expectedLabel.FontSize = 16;
		expectedLabel.FontAttributes = FontAttributes.Bold;
		expectedLabel.HorizontalOptions = LayoutOptions.End;

		locationLabelGrid = new Grid()
		{
			ColumnDefinitions = new ColumnDefinitionCollection
			{
				new ColumnDefinition{ Width = 25 },
				new ColumnDefinition()
			}
		};
		

		// The icon sits in a 25-unit first column and the name fills the rest; HeadTruncation cuts
		// the start of a long name so its end stays visible on one line.
		Image image = new Image { Source = "locationicon.png", Scale = .5, VerticalOptions = LayoutOptions.Start };
		locationLabel = new Label();
		// Fetched again on every run; the lookup must find locationId for ilname to be read.
		Location = LocationDataAccess.GetInvLocation(locationId);
		locationLabel.Text = Location.ilname;
		locationLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
		locationLabel.FontSize = 16;
		locationLabel.MaxLines = 1;
		locationLabel.LineBreakMode = LineBreakMode.HeadTruncation;
		locationLabel.FontAttributes = FontAttributes.Bold;
		locationLabelGrid.Add(image, 0, 0);
		locationLabelGrid.Add(locationLabel, 1, 0);



		// These two labels take their text from the page's own properties, so they update whenever
		// ExpectedLotOrSerial or ExpiryString is set.
		lotLabel = new Label()
		{
			BindingContext = this
		};
		lotLabel.SetBinding(Label.TextProperty, "ExpectedLotOrSerial");

		lotLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
		lotLabel.FontSize = 16;
		lotLabel.FontAttributes = FontAttributes.Bold;


		expiryLabel = new Label()
		{
			BindingContext = this
		};
		expiryLabel.SetBinding(Label.TextProperty, "ExpiryString");
		expiryLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
		expiryLabel.FontSize = 16;
		expiryLabel.FontAttributes = FontAttributes.Bold;
		expiryLabel.HorizontalOptions = LayoutOptions.End;



		foundLabel = new Label()
		{
			Text = mFound,
		};
		foundLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
		foundLabel.FontSize = 20;

		damagedLabel = new Label()
		{
			Text = mDamaged,
		};
		damagedLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
		damagedLabel.FontSize = 20;

		editorLabel = new Label()
		{
			Text = mNotes
		};
		editorLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
		editorLabel.FontSize = 20;

		
	}

	/// <summary>
	/// Found starts at 1 for an unexpected item; otherwise at Found when above 0, else at Expected,
	/// so a line with Found 0 and Expected 12 opens at 12 and one counted at 5 opens at 5. A
	/// serialized item has Maximum 1. Damaged's Maximum is the found value, or 1 when found is 0.
	/// </summary>
	void StepperSetup()
	{

        double foundVal = unexpectedFromSearch || unexpectedFromButton ? 1 : ccItemMaster.Found > 0 ? Convert.ToDouble(ccItemMaster.Found) : Convert.ToDouble(ccItemMaster.Expected);
		double damagedVal = Convert.ToDouble(ccItemMaster.Damaged);

        foundStepper = new Stepper
		{
			AutomationId = "foundStepper",
			Maximum = itemMaster.serialized == 1 ? 1 : 10000000,
			Minimum = 0,
			Value = foundVal,
			HorizontalOptions = LayoutOptions.End,
			
		};

		// Maximum is assigned before Value in the initializer, so the stepper's range check
		// applies to the stored damaged count: found 2 with damaged 3 opens damaged at 2.
		damagedStepper = new Stepper
		{
			AutomationId = "damagedStepper",
			Maximum = foundStepper.Value > 0 ? foundStepper.Value : 1,
			Minimum = 0,
			Value = damagedVal,
			HorizontalOptions = LayoutOptions.End,
		};

		// Both steppers share one handler, which tells them apart by AutomationId.
		foundStepper.ValueChanged += Stepper_ValueChanged;
		damagedStepper.ValueChanged += Stepper_ValueChanged;



	}
	private void Stepper_ValueChanged(object sender, ValueChangedEventArgs e)
	{
		Stepper s = (Stepper)sender;

		//change max values of damage stepper as we go
		//if the user has set a found value of zero, then they cannot set a value for damaged.
		if (s.AutomationId == "foundStepper")
		{
			// Found 4 lets Damaged range from 0 to 4. This branch touches damagedEntry, so
			// EntrySetup must have run before any found value changes; nothing changes the
			// steppers between StepperSetup and EntrySetup.
			if (s.Value > 0)
			{
				damagedStepper.Maximum = s.Value;
				damagedStepper.IsEnabled = true;
				damagedEntry.IsEnabled = true;
			}
			else
			{
				damagedStepper.Value = 0;
				damagedStepper.IsEnabled = false;
				damagedEntry.IsEnabled = false;
			}
		}
		else 
		{   //make sure that we don't set the stepper to a higher value than found.
			// Writing back the previous value undoes a damaged count above Found and raises this
			// handler once more with that value.
			if(s.Value > foundStepper.Value)
			{
                s.Value = e.OldValue;
			}
		
		}
    }

	/// <summary>
	/// Builds the expiry row, hidden by AddChildren unless an unexpected perishable item is shown.
	/// Rows are 50 for the label and picker, a star spacer, an auto row, a 15-unit gap and a
	/// 0.1-unit row holding the divider, which spans both columns.
	/// </summary>
	void PerishableSetup()
	{
        dateGrid = new Grid()
        {
            ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new ColumnDefinition(),
                    new ColumnDefinition()
                },
            RowDefinitions = new RowDefinitionCollection
                {
                    new RowDefinition { Height = new GridLength(50, GridUnitType.Absolute) },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }, //left for empty space
					new RowDefinition(),
					new RowDefinition { Height = new GridLength(15, GridUnitType.Absolute) }, //left for empty space
					new RowDefinition { Height = new GridLength(.1, GridUnitType.Absolute) }  //left for bottom divider
                }
        };
        dateGrid.SetAppThemeColor(VisualElement.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

        datePicker = new DatePicker();
		datePicker.SetAppThemeColor(DatePicker.TextColorProperty, Colors.Black, Colors.White);
		datePicker.SetAppThemeColor(VisualElement.BackgroundColorProperty, ZenColor.EntryBackground, ZenColor.EntryBackgroundDark);

		Label doeLabel = new Label
		{
			Text = $"{Lexicon.GetField("ITEMMASTER", "IMFPERISHDATE")}: ",
			HorizontalTextAlignment = TextAlignment.Start,
			VerticalTextAlignment = TextAlignment.Center,
			FontSize = 20,

		};

		doeLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);

		BoxView bottomLine = new BoxView() { Color = ZenColor.PopupLineSeperator, HeightRequest = 1, WidthRequest = 800 };
		bottomLine.VerticalOptions = LayoutOptions.Start;


		dateGrid.Add(doeLabel, 0, 0);
		dateGrid.Add(datePicker, 1, 0);
		dateGrid.Add(bottomLine, 0, 4);
		Microsoft.Maui.Controls.Grid.SetColumnSpan(bottomLine, 2);


        // The handler is attached before the picker gets the line's date, so a date differing from
        // the picker's current one is also written back through DatePicker_DateSelected and shown
        // in yyyy-MM-dd form.
        datePicker.DateSelected += DatePicker_DateSelected;

		// The flag comes from a fresh lookup; a line with IMasterId 0 skips it and keeps the
		// picker's default date.
		if(ccItemMaster != null && ccItemMaster.IMasterId != 0)
		{
			ItemMaster im = ItemMasterDataAccess.GetItemMasterById(ccItemMaster.IMasterId);

            if (im.perishable == 1)
            {
                if (ccItemMaster.ExpirationDate.HasValue)
                    datePicker.Date = ccItemMaster.ExpirationDate.Value;
            }
        }

	}

	/// <summary>
	/// Stores the picked date on the count line and shows its date part. The u format gives date, a
	/// space and the time with a Z, so the part before the first space is yyyy-MM-dd whatever the
	/// culture.
	/// </summary>
	private void DatePicker_DateSelected(object sender, DateChangedEventArgs e)
	{
		ccItemMaster.ExpirationDate = datePicker.Date;
		ExpiryString = datePicker.Date.Value.ToString("u").Split(" ")[0];
	}

	/// <summary>
	/// Row 0 holds the tracked-item label and the remove icon, row 1 the entry spanning both
	/// columns, then a 15-unit gap and a 1-unit divider row. A value is committed when the entry
	/// loses focus, not on each keystroke.
	/// </summary>
	void LotOrSerialSetup()
	{
		lotOrSerialGrid = new Grid()
		{
			ColumnDefinitions = new ColumnDefinitionCollection
				{
					new ColumnDefinition(),
					new ColumnDefinition()
				},
			RowDefinitions = new RowDefinitionCollection
				{
					new RowDefinition { Height = new GridLength(50, GridUnitType.Absolute) },
					new RowDefinition { Height = new GridLength(50, GridUnitType.Absolute) },
					new RowDefinition{ Height = new GridLength(15, GridUnitType.Absolute)},
					new RowDefinition{ Height = new GridLength(1, GridUnitType.Absolute) }, //divider line
				}
		};
		lotOrSerialGrid.SetAppThemeColor(VisualElement.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);


		lotOrSerialEntry = new ZenSearchBar("", true);
		lotOrSerialEntry.Entry.AutomationId = "lotOrSerialEntry";
		lotOrSerialEntry.Entry.SetAppThemeColor(Entry.TextColorProperty, ZenColor.SearchBarText, ZenColor.SearchBarTextDark);
		lotOrSerialEntry.Entry.SetAppThemeColor(VisualElement.BackgroundColorProperty, ZenColor.EntryBackground, ZenColor.EntryBackgroundDark);
		lotOrSerialEntry.Entry.SetAppThemeColor(Entry.PlaceholderColorProperty, ZenColor.SearchBarPlaceholder, ZenColor.SearchBarPlaceholderDark);
		lotOrSerialEntry.Entry.Unfocused += UnfocusEvents;

		Label trackedItem = new Label
		{
			BindingContext = this
		}; 
		trackedItem.SetBinding(Label.TextProperty, "LotOrSerialStr");
		trackedItem.HorizontalTextAlignment = TextAlignment.Start;
		trackedItem.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
		trackedItem.VerticalTextAlignment = TextAlignment.Center;

		BoxView bottomLine = new BoxView() { Color = ZenColor.PopupLineSeperator, HeightRequest = 1, WidthRequest = 800 };
		bottomLine.VerticalOptions = LayoutOptions.Start;

		removeLotOrSerial.HeightRequest = 25;
		removeLotOrSerial.WidthRequest = 25;
		removeLotOrSerial.HorizontalOptions = LayoutOptions.End;
		removeLotOrSerial.VerticalOptions = LayoutOptions.Center;
		removeLotOrSerial.GestureRecognizers.Add(new TapGestureRecognizer { Command = RemoveLotOrSerial });


		lotOrSerialGrid.Add(trackedItem, 0, 0);
		lotOrSerialGrid.Add(removeLotOrSerial, 1, 0);
		lotOrSerialGrid.Add(lotOrSerialEntry, 0, 1);
		lotOrSerialGrid.Add(bottomLine, 0, 3);
		Microsoft.Maui.Controls.Grid.SetColumnSpan(lotOrSerialEntry, 2);
		Microsoft.Maui.Controls.Grid.SetColumnSpan(bottomLine, 2);
    }

	/// <summary>
	/// Commits the lot/serial entry when it loses focus. Blank or whitespace text is cleared and
	/// nothing is stored.
	/// </summary>
	private void UnfocusEvents(Object sender, FocusEventArgs e)
	{
		VisualElement element = e.VisualElement;
		if(element.AutomationId == "lotOrSerialEntry")
		{
			if (string.IsNullOrEmpty(lotOrSerialEntry.Entry.Text) || string.IsNullOrWhiteSpace(lotOrSerialEntry.Entry.Text))
			{
				lotOrSerialEntry.Entry.Text = string.Empty;
				return;
			}
			else
			{
				// The label becomes the field name, colon and value, which locks the entry and
				// shows the remove icon; the value goes into Serial for a serialized item,
				// otherwise LotNumber, and feeds the expected label, then the entry is emptied for
				// the next scan.
				LotOrSerialStr = $"{Lexicon.GetField("ITEMMASTER", itemMaster.serialized == 1 ? "IMFSERIALNO" : "IMFLOTNO", true)}: {lotOrSerialEntry.Entry.Text}";
				if (itemMaster.serialized == 1)
				{
					ccItemMaster.Serial = lotOrSerialEntry.Entry.Text;
					ExpectedLotOrSerial = ccItemMaster.Serial;
				}
				else
				{
					ccItemMaster.LotNumber = lotOrSerialEntry.Entry.Text;
					ExpectedLotOrSerial = ccItemMaster.LotNumber;
				}
				lotOrSerialEntry.Entry.Text = string.Empty;
			}
		}
	}

	/// <summary>
	/// Each entry's BindingContext is its stepper and its Text binds to Value, so typing and
	/// stepping show the same number.
	/// </summary>
	void EntrySetup()
	{
		foundEntry = new Entry
		{
			AutomationId = "foundEntry",
			BindingContext = foundStepper,
			HorizontalTextAlignment = TextAlignment.Center
		};
		foundEntry.SetAppThemeColor(Entry.TextColorProperty, Colors.Black, Colors.White);
		foundEntry.SetAppThemeColor(VisualElement.BackgroundColorProperty, ZenColor.EntryBackground, ZenColor.EntryBackgroundDark);
		foundEntry.SetBinding(Entry.TextProperty, "Value");

		damagedEntry = new Entry
		{
			AutomationId = "damagedEntry",
			BindingContext = damagedStepper,
			HorizontalTextAlignment = TextAlignment.Center
		};
		damagedEntry.SetAppThemeColor(Entry.TextColorProperty, Colors.Black, Colors.White);
		damagedEntry.SetAppThemeColor(VisualElement.BackgroundColorProperty, ZenColor.EntryBackground, ZenColor.EntryBackgroundDark);
		damagedEntry.SetBinding(Entry.TextProperty, "Value");

		// Notes are capped at 500 characters.
		noteEditor = new Editor { MaxLength = 500 };
		noteEditor.SetAppThemeColor(Editor.TextColorProperty, Colors.Black, Colors.White);
		noteEditor.SetAppThemeColor(VisualElement.BackgroundColorProperty, ZenColor.EntryBackground, ZenColor.EntryBackgroundDark);




		// Built once: AddChildren runs this again after a pick, and the combo shown stays the first.
		if (unexpectedFromButton && itemSearchBar == null)
		{
			comboBoxItemMasterData = ItemMasterDataAccess.GetItemMasters();
			comboData = [];
			foreach (ItemMaster im in comboBoxItemMasterData)
			{
				comboData.Add(new ComboBoxListData() { RowText = im.imastersku, Id = im.imasterid });
			}
			ComboBoxActions comboBoxActions = new ComboBoxActions()
			{
				TextChanged = ItemMasterComboBox_TextChanged,
				SearchLostFocus = ItemMasterComboBox_TextChanged,
				SearchGainedFocus = ItemMasterComboBox_GainedFocus,
				ItemSelected = ItemMasterComboBox_ItemSelected,
			};
			itemSearchBar = new ComboBox<ComboBoxListData>(comboData, comboBoxActions, true);
			itemSearchBar.HorizontalOptions = LayoutOptions.Fill;
			itemSearchBar.VerticalOptions = LayoutOptions.Fill;
			itemSearchBar.SearchBar.Placeholder = ZenLocalization.ZenStrings.ScanOrSearchItems;
		}

		// Each run makes new entries, so their handlers are attached to the fresh objects here.
		foundEntry.TextChanged += StepperEntry_TextChanged;
		damagedEntry.TextChanged += StepperEntry_TextChanged;
	   
	}

	/// <summary>
	/// Blank text sets the matching stepper to 0. The text is then parsed as a whole number: above
	/// that stepper's Maximum it is replaced by the maximum, so typing 5 for a serialized item
	/// (Maximum 1) shows 1. Text that fails to parse, such as 2.5, letters or an empty string, is
	/// replaced by the stepper's current value.
	/// </summary>
	private void StepperEntry_TextChanged(object sender, TextChangedEventArgs e)
	{
        Entry entry = (Entry)sender;
        if (string.IsNullOrEmpty(entry.Text) || string.IsNullOrWhiteSpace(entry.Text))
        {
           if(entry.AutomationId == "foundEntry")
			{
				foundStepper.Value = 0;
			}
			else
			{
                damagedStepper.Value = 0;
            }
        }
        try
        {
            int i = Convert.ToInt32(entry.Text);
			if(entry.AutomationId == "foundEntry")
			{
                if (i > foundStepper.Maximum)
                {
                    entry.Text = foundStepper.Maximum.ToString();
                }

            }
			else
			{
                if (i > damagedStepper.Maximum)
                {
                    entry.Text = damagedStepper.Maximum.ToString();
                }
            }
        }
        catch (Exception)
        {
            entry.Text = entry.AutomationId == "foundEntry" ? foundStepper.Value.ToString() : damagedStepper.Value.ToString();
        }
    }
	Editor noteEditor;
	EnhancedButton saveBtn, cancelBtn;
	
	/// <summary>
	/// Submit's IsEnabled is bound to SaveBtnEnabled, so it follows whether a record is loaded.
	/// </summary>
	void ButtonSetup()
	{
		saveBtn = new EnhancedButton { Text = ZenLocalization.ZenStrings.Submit, BackgroundColor = ZenColor.SaveButtonBackground };
		saveBtn.SetAppThemeColor(Button.TextColorProperty, Colors.Black, Colors.White);
		saveBtn.BindingContext = this;
		saveBtn.SetBinding(EnhancedButton.IsEnabledProperty, "SaveBtnEnabled");

		cancelBtn = new EnhancedButton { Text = ZenLocalization.ZenStrings.Cancel };
		cancelBtn.SetAppThemeColor(Button.TextColorProperty, Colors.Black, Colors.White);
		cancelBtn.SetAppThemeColor(VisualElement.BackgroundColorProperty, ZenColor.PopupCancelBackground, ZenColor.PopupCancelBackgroundDark);

		cancelBtn.Pressed += CancelBtn_Pressed;
		saveBtn.Pressed += SaveBtn_Pressed;
		
	}

    /// <summary>
    /// Counts are written from the steppers before validation; the double values are cast to int,
    /// dropping any fraction.
    /// </summary>
    private async void SaveBtn_Pressed(object sender, EventArgs e)
    {
	    ccItemMaster.Found = (int)foundStepper.Value;
	    ccItemMaster.Damaged = (int)damagedStepper.Value;


			
			// For unexpected items, each tracking flag set on the record needs its value on the
			// line, and any missing one blocks the save.
			if (unexpectedFromButton || unexpectedFromSearch)
			{
				// Check for required Serial and Dated items
				List<string> errorMsgs = [];

                if (!ccItemMaster.ExpirationDate.HasValue && itemMaster.perishable == 1)
                {
                    errorMsgs.Add("Date");
                }
                if (string.IsNullOrEmpty(ccItemMaster.Serial) && itemMaster.serialized == 1)
                {
                    errorMsgs.Add("Serial Number");
                }
                if (string.IsNullOrEmpty(ccItemMaster.LotNumber) && itemMaster.tracklot == 1)
                {
                    errorMsgs.Add("Lot Number");
                }

				if(errorMsgs.Count > 0)
				{
                    string body = ZenLocalization.ZenStrings.MissingFieldsBody;
                    // Names are joined with a comma and a space, none after the last: Date and Lot
                    // Number missing give the body text followed by Date, Lot Number.
                    for (int i = 0; i < errorMsgs.Count; i++)
                    {
                        if (errorMsgs.Count - i == 1)  
                             body += errorMsgs[i];
                        else
                             body += errorMsgs[i] + ", ";
                    }

                    ZenAlert errorBox = new ZenAlert(ZenLocalization.ZenStrings.MissingFieldsHeader, body, mOk);
                    await errorBox.DisplayZenAlert();
					// Returning keeps the modal open; Found and Damaged already hold the stepper
					// values.
					return;
					
                }
            }

            // Both modes mark the line counted and copy Found into FoundString.
            ccItemMaster.AccountedForInCycleCount = true;
            ccItemMaster.FoundString = ccItemMaster.Found.ToString();


            if (unexpectedFromButton || unexpectedFromSearch)
            {
                //only add items if they are unexpected.   User should not be able to add an expected item to the list.
                ccItemsLoadable.AddItem(ccItemMaster);
            }
            await Navigation.PopModalAsync();
    }

	/// <summary>
	/// Puts the snapshot back on the count line, undoing changes made by the steppers, picker and
	/// entry since the page opened, then closes the modal. For an item picked from the combo, the
	/// description, id, UOM, SKU and Expected it copied are not in the snapshot.
	/// </summary>
	private async void CancelBtn_Pressed(object sender, EventArgs e)
	{
		ccItemMaster.Found = oldFound;
		ccItemMaster.Damaged = oldDamaged;
		ccItemMaster.ExpirationDate = oldDate;
		ccItemMaster.Serial = oldSerial;
		ccItemMaster.LotNumber = oldLotNo;
		await Navigation.PopModalAsync();
	}

	/// <summary>
	/// Lays out the page. The first call builds the ScrollView; later calls refill detailContent
	/// and editorContent, which are already inside it, and drop the StackLayout and search grid
	/// they build at the Content check.
	/// </summary>
	private void AddChildren()
	{
        
        if(unexpectedFromButton || unexpectedFromSearch)
        {
            try
            {
                // Picking a different unexpected item rebuilds the labels, steppers and entries
                // for its tracking flags.
                DataItemMaster = ItemMasterDataAccess.GetItemMasterById(ccItemMaster.IMasterId);
                if(itemMaster.perishable == 1)
                {
                    ExpiryString = ccItemMaster.ExpirationDate.ToString().Split(" ")[0];
                }
                if (itemMaster.serialized == 1)
                {
                    ExpectedLotOrSerial = ccItemMaster.Serial;
                }
                else if (itemMaster.tracklot == 1)
                {
                    ExpectedLotOrSerial = ccItemMaster.LotNumber;
                }
                LabelSetup();
                StepperSetup();
                EntrySetup();
            }
            catch (Exception)
            {

            }
        }

		// detailContent rows: 0 header, 1 SKU, 2 location and expected, 3 lot/serial and expiry, 4
		// divider, 5 to 8 the found and damaged labels, entries and steppers, 9 bottom divider.
		detailContent.Children.Clear();
		

        detailContent.Add(header, 0, 0);
        Microsoft.Maui.Controls.Grid.SetColumnSpan(header, 1);

        detailContent.Add(skuLabel, 0, 1);

		detailContent.Add(locationLabelGrid, 0, 2);
		detailContent.Add(expectedLabel, 1, 2);

		detailContent.Add(lotLabel, 0, 3);
		detailContent.Add(expiryLabel, 1, 3);

        BoxView bottomLine = new BoxView() { Color = ZenColor.PopupLineSeperator, HeightRequest = 1, WidthRequest = 800 };
        bottomLine.VerticalOptions = LayoutOptions.Start;
        BoxView bottomLine2 = new BoxView() { Color = ZenColor.PopupLineSeperator, HeightRequest = 1, WidthRequest = 800 };
        BoxView bottomLine3 = new BoxView() { Color = ZenColor.PopupLineSeperator, HeightRequest = 1, WidthRequest = 800 };

        // Dividers lie at the top of row 2, through VerticalOptions Start, and in the 1-unit rows
        // 4 and 9, each spanning both columns.
        detailContent.Add(bottomLine, 0, 2);
        detailContent.Add(bottomLine2, 0, 4);
        detailContent.Add(bottomLine3, 0, 9);
        Microsoft.Maui.Controls.Grid.SetColumnSpan(bottomLine, 2);
        Microsoft.Maui.Controls.Grid.SetColumnSpan(bottomLine2, 2);
        Microsoft.Maui.Controls.Grid.SetColumnSpan(bottomLine3, 2);

        // Without a record the image and count rows are left out.
        if (itemMaster != null)
		{
			var itemImageSource = ItemMasterDataAccess.GetItemImageById(itemMaster.imasterid);
			// The URL is the web service address, then customer, the last company id, images/items
			// and the name returned for the item.
			ItemImage.Source = $"{App.Settings.webserviceurl}/customer/{App.Settings.lastcompanyid}/images/items/{itemImageSource}";
			// Left 1, right 2, top 0, bottom 2 put the image in column 1 across rows 0 and 1;
			// those rows are 40 and 20 units, matching its 60-unit height, with 10 of row spacing
			// added in the expected layout.
			detailContent.Add(ItemImage, 1, 2, 0, 2);

			detailContent.Add(foundLabel, 0, 5);
			detailContent.Add(foundEntry, 0, 6);
			detailContent.Add(foundStepper, 1, 6);
			detailContent.Add(damagedLabel, 0, 7);
			detailContent.Add(damagedEntry, 0, 8);
			detailContent.Add(damagedStepper, 1, 8);
		}

        editorContent.Clear();
		editorContent.Add(cancelBtn, 0, 2);
		editorContent.Add(saveBtn, 1, 2);

		StackLayout content = new StackLayout() { Spacing = 10 };

		if (unexpectedFromButton || unexpectedFromSearch)
		{
			// This local grid shadows the SAYTGrid field and holds the item combo box above the
			// detail grid.
			ZenGrid SAYTGrid = new ZenGrid(false)
			{
				HorizontalOptions = LayoutOptions.Fill,
				VerticalOptions = LayoutOptions.Fill,
				RowDefinitions = new RowDefinitionCollection {
					new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
				}
			};
			SAYTGrid.Add(itemSearchBar);
			content.Children.Add(SAYTGrid);

		}

		if(unexpectedFromButton || unexpectedFromSearch)
		{
            try
            {
                // Serialized or lot-tracked: the entry placeholder comes from EnterOrScan with the
                // matching field name, and the label resets to the bare prefix, which unlocks the
                // entry.
                if (itemMaster.serialized == 1 || itemMaster.tracklot == 1)
                {
                    mLotOrSerialPlaceholder = string.Format(ZenLocalization.ZenStrings.EnterOrScan, itemMaster.serialized == 1 ? Lexicon.GetField("ITEMMASTER", "IMFSERIALNO", true) : Lexicon.GetField("ITEMMASTER", "IMFLOTNO", true));
                    lotOrSerialEntry.Entry.Placeholder = mLotOrSerialPlaceholder;
                    LotOrSerialStr = $"{Lexicon.GetField("ITEMMASTER", itemMaster.serialized == 1 ? "IMFSERIALNO" : "IMFLOTNO", true)}: ";
                    lotOrSerialGrid.IsVisible = true;
                }

                if (itemMaster.perishable == 1)
                {
                    // The label shows the picker's current date, and it is stored too, since
                    // DateSelected fires only when another date is picked.
                    ccItemMaster.ExpirationDate = datePicker.Date;
                    ExpiryString = datePicker.Date.Value.ToString("u").Split(" ")[0];
                    dateGrid.IsVisible = true;
                }

                // Neither flag: the row is hidden and any lot or serial left from an earlier item
                // is cleared. Splitting on a space keeps the text up to the first space and adds
                // one back, so Name: A1 becomes Name: followed by a space.
                if(itemMaster.serialized != 1 && itemMaster.tracklot != 1)
				{
                    lotOrSerialGrid.IsVisible = false;
					if (LotOrSerialStr != null)
						LotOrSerialStr = LotOrSerialStr.Split(" ")[0] + " ";
					ccItemMaster.LotNumber = "";
					ccItemMaster.Serial = "";
					ExpectedLotOrSerial = "";
                }
				// Not perishable: the date row is hidden and any date from an earlier item is
				// cleared.
				if(itemMaster.perishable != 1)
				{
                    dateGrid.IsVisible = false;
					ExpiryString = "";
					ccItemMaster.ExpirationDate = null;
                }
           }
            catch (Exception)
            {
                // Any failure, such as reading flags from a null record, hides both tracking rows.
                lotOrSerialGrid.IsVisible = false;
                dateGrid.IsVisible = false;
            }
		}
		else
		{
			// Expected items never show the lot/serial or date rows; their values appear only in
			// the labels.
			lotOrSerialGrid.IsVisible = false;
			dateGrid.IsVisible = false;
		}
		
		
		
		// After the first call the page already has content; returning keeps the existing
		// ScrollView, whose grids were refilled above.
		if (Content != null)
			return;
		

		content.Children.Add(detailContent);
		content.Children.Add(lotOrSerialGrid);
		content.Children.Add(dateGrid);
        content.Children.Add(editorContent);

        var scroll = new ScrollView { Content = content, Padding = new Thickness(10) };

		this.SetAppThemeColor(VisualElement.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);
		Content = scroll;

	}

	/// <summary>
	/// The two layouts differ only in row 3 and spacing: unexpected items get a 20-unit row 3 and
	/// no row spacing, expected items a 50-unit row 3 with 10 between rows. Row order must match
	/// the row indices AddChildren uses.
	/// </summary>
	void GridSetup()
	{
		if(unexpectedFromSearch || unexpectedFromButton)
		{
            detailContent = new Grid()
            {
                ColumnDefinitions = new ColumnDefinitionCollection
	                {
		                new ColumnDefinition(),
		                new ColumnDefinition()
	                },
                RowDefinitions = new RowDefinitionCollection
	                {
		                new RowDefinition { Height = new GridLength(40, GridUnitType.Absolute) },
		                new RowDefinition { Height = new GridLength(20, GridUnitType.Absolute) },
		                new RowDefinition { Height = new GridLength(40, GridUnitType.Absolute) }, //row 3
		                new RowDefinition { Height = new GridLength(20, GridUnitType.Absolute) },
		                new RowDefinition { Height = new GridLength(1, GridUnitType.Absolute) }, //divider
		                new RowDefinition { Height = new GridLength(30, GridUnitType.Absolute) }, //found label
		                new RowDefinition { Height = new GridLength(50, GridUnitType.Absolute) }, //found entry+stepper
		                new RowDefinition { Height = new GridLength(30, GridUnitType.Absolute) },
		                new RowDefinition { Height = new GridLength(50, GridUnitType.Absolute) },
		                new RowDefinition { Height = new GridLength(1, GridUnitType.Absolute) }

	                }
            };
			detailContent.SetAppThemeColor(VisualElement.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

        }
		else
		{
            detailContent = new Grid()
			{ RowSpacing = 10,
				ColumnDefinitions = new ColumnDefinitionCollection
	                {
		                new ColumnDefinition(),
		                new ColumnDefinition()
	                },
                RowDefinitions = new RowDefinitionCollection
	                {
		                new RowDefinition { Height = new GridLength(40, GridUnitType.Absolute) },
		                new RowDefinition { Height = new GridLength(20, GridUnitType.Absolute) },
		                new RowDefinition { Height = new GridLength(40, GridUnitType.Absolute) }, //row 3
		                new RowDefinition { Height = new GridLength(50, GridUnitType.Absolute) },
		                new RowDefinition { Height = new GridLength(1, GridUnitType.Absolute) }, //divider
		                new RowDefinition { Height = new GridLength(30, GridUnitType.Absolute) }, //found label
		                new RowDefinition { Height = new GridLength(50, GridUnitType.Absolute) }, //found entry+stepper
		                new RowDefinition { Height = new GridLength(30, GridUnitType.Absolute) },
		                new RowDefinition { Height = new GridLength(50, GridUnitType.Absolute) },
		                new RowDefinition { Height = new GridLength(1, GridUnitType.Absolute) }
	                }
            };
            detailContent.SetAppThemeColor(VisualElement.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);
        }


		// Three star rows of 0.3, 0.5 and 0.5 share the height; AddChildren puts Cancel and Submit
		// side by side in row 2.
		editorContent = new Grid()
		{
			RowSpacing = 10,
			ColumnDefinitions = new ColumnDefinitionCollection
			{
				new ColumnDefinition(),
				new ColumnDefinition()
			},
			RowDefinitions = new RowDefinitionCollection
			{
				new RowDefinition { Height = new GridLength(.3, GridUnitType.Star) },
				new RowDefinition { Height = new GridLength(.5, GridUnitType.Star) },
				new RowDefinition { Height = new GridLength(.5, GridUnitType.Star) }
			}
		};
		editorContent.SetAppThemeColor(VisualElement.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);
	}

}
