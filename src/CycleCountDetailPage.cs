/*
 * Shows the items expected at one cycle count location, lets the user count them through
 * CountModal dialogs opened from row taps, searches or scans, and then finalizes or removes the
 * location. CycleItemListLoadable holds the rows in GroupedItems, and each CountModal receives
 * that list and the chosen item by ref. ProcessCycleCountLocation later copies every row into the
 * static ItemsToSave list and sends it through RestManager. When a REST call throws
 * OfflineException, the same outcome is written to local storage through
 * CycleCountLocationCountDataAccess instead. The savePressed flag is shared by the Save button,
 * the Complete and Remove menu entries and their icons, so that once one finalize or remove has
 * started, the others do nothing until an error or a declined confirmation clears the flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using Core.Elements;
using Core.Helpers;
using Core.Rest;
using Core.Views;
using Core.Views.Elements;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Core
{
    /// <summary>
    /// Most of its state is held in fields rather than locals because the constructor's lambdas,
    /// the search handlers and OnAppearing all reach the same views, lists and guard flags.
    /// </summary>
    public class CycleCountDetailPage : ContentPage
    {
        /// <summary>
        /// Rows of this location live in its GroupedItems. The field itself is passed by ref into
        /// every CountModal, so dialogs and this page work on the same list object.
        /// </summary>
        CycleItemListLoadable CycleCountItemList;
        
        /// <summary>
        /// Location being counted. Its ids feed every REST and offline data call, and its
        /// Location.Id is handed to each CountModal.
        /// </summary>
        CycleCountLocation CycleCountLocation;
        
        EnhancedButton cancelButton;
        
        EnhancedButton saveButton;
        
        /// <summary>
        /// Set on the first Cancel press so that repeated taps cannot queue several PopAsync calls.
        /// Once set, the Cancel command does nothing further on this page instance.
        /// </summary>
        bool cancelPressed;
        
        /// <summary>
        /// True while the shared email entry has been placed inside the current confirmation alert.
        /// It decides whether the notify email is sent and whether the activity indicator spins,
        /// and the handlers reset it when they finish.
        /// </summary>
        bool notifyEmailAdded = false;

        /// <summary>
        /// Guard against running finalize or remove twice. It is set before the REST work starts,
        /// and cleared only after the connection error alert closes or when a finalize confirmation
        /// is declined.
        /// </summary>
        bool savePressed = false;
        
        /// <summary>
        /// Guard for ItemMasterComboBox_ItemSelected, so one selection is handled at a time.
        /// ItemMasterComboBox_GainedFocus clears it again.
        /// </summary>
        bool comboBoxPressed = false;
        
        string mCancel;
        
        string mSave;
        
        string mSKU;
        
        string mDescription;

        string mLot;
        
        string mExpiration;
        
        string mSerial;
        
        string mFound;

        string mDamaged;

        string mDone;

        string mComplete;

        string mAdd;

        string mRemove;

        string mRemoveLocationConfirmTitle;

        string mRemoveLocationConfirmMessage;

        string mCompleteLocationConfirmTitle;

        string mCompleteLocationConfirmMessage;

        string mYes;

        string mNo;

        string mOk;

        string mError;

        string mConnectionError;

        string mConfirmAllItemsTitle;

        string mConfirmAllItemsMessage;

        string mFailedToScan;

        /// <summary>
        /// Popup layout built in the constructor and themed for light and dark modes.
        /// </summary>
        XLabs.Forms.Controls.PopupLayout Popup;

        DialogButton CancelInsideButton;

        DialogButton CancelMenuButton;

        DialogButton DoneInsideButton;

        /// <summary>
        /// Header labels for the item detail fields, each set to a localized caption in bold.
        /// </summary>
        DataListCellLabel SkuHeader;

        DataListCellLabel DescriptionHeader;

        DataListCellLabel LotHeader;

        DataListCellLabel ExpirationHeader;

        DataListCellLabel SerialHeader;

        DataListCellLabel FoundHeader;

        DataListCellLabel DamagedHeader;

        /// <summary>
        /// Value cells for the selected item. Sku.Text also supplies the suffix of the checkbox
        /// message names sent by the dialog buttons.
        /// </summary>
        DataListCellLabel Sku;

        DataListCellLabel Description;

        DataListCellLabel Lot;

        DataListCellLabel Expiration;

        DataListCellLabel Serial;
        
        /// <summary>
        /// Numeric entries read by the Done button. Text that does not parse is saved as zero.
        /// </summary>
        DataListCellEntry Found;
        
        DataListCellEntry Damaged;

        /// <summary>
        /// Item master id of the item picked through ItemMasterComboBox_ItemSelected.
        /// </summary>
        int ItemIMasterId;

        int ItemExpected;
        
        DateTime? ExpirationValue;

        ContentView RowZeroWrapper;

        ContentView RowOneWrapper;

        ContentView RowSixWrapper;

        ContentView RowSevenWrapper;
        
        /// <summary>
        /// Static, so the pending counts can be reached outside this instance. The constructor
        /// replaces it with an empty list, and ProcessCycleCountLocation rebuilds it from
        /// GroupedItems before sending, so entries the Done button added are replaced at that
        /// point.
        /// </summary>
        public static List<CycleCountItemCount> ItemsToSave;

        /// <summary>
        /// Cleared by the inner Cancel button together with selectedDialogItem.
        /// </summary>
        List<CycleCountItemCount> ItemsChangedToSave;
        
        /// <summary>
        /// Item whose counts the Done button copies into ItemsToSave. A null value makes Done save
        /// nothing.
        /// </summary>
        ItemMaster selectedDialogItem;
        
        CycleItemListMiniLoadable SKUItemDetailsListLoadable;
        
        /// <summary>
        /// Static selection, reset to null by the constructor and by the Done button.
        /// </summary>
        public static ItemMaster SelectedItemStatic;
        
        /// <summary>
        /// Set to the current Sku.Text by the inner Cancel and Done buttons just before they send
        /// their SKU-specific messages, so that receivers can read which SKU the message concerns.
        /// </summary>
        public static string currentMessageSKU = "";

        public static string LastCompletedSku = "";

        public static string LastCancelledSku = "";

        List<ItemMaster> unexpectedSkuItems;
        
        /// <summary>
        /// Blank or prefilled item handed by ref to a CountModal when an item is added that the
        /// location did not expect. Expected starts at zero.
        /// </summary>
        ItemMaster unexpectedItem;

        /// <summary>
        /// Static and replaced on every OnAppearing. The search handlers clear their text through
        /// this field, so they act on the bar most recently built.
        /// </summary>
        public static ZenSearchBar itemSearchBar;

        /// <summary>
        /// Menu popup pushed by the toolbar command. CloseDialog treats a non-null value as
        /// permission to pop a modal.
        /// </summary>
        PopupElement popupElement;

        StackLayout pop;

        InputGrid lotGrid;

        InputGrid expiryGrid;

        InputGrid serialGrid;
        
        /// <summary>
        /// When true, ItemMasterComboBox_ItemSelected fills a fresh unexpectedItem with Found set
        /// to 1.
        /// </summary>
        bool unexpectedOpen;

        /// <summary>
        /// Row tapped before a CountModal opens. OnAppearing scrolls back to it once the modal
        /// closes, then clears it.
        /// </summary>
        ItemMaster itemToScrollTo;

        /// <summary>
        /// One entry instance, reused in whichever confirmation alert asks for a notification
        /// email, so text typed in an earlier alert is still in it the next time.
        /// </summary>
        Entry emailNotificationEntry;

        /// <summary>
        /// Spinner overlaid on the page. It runs during a save or remove only when the email entry
        /// was offered.
        /// </summary>
        ActivityIndicator activityIndicator;

        Label Complete;
        
        Label Add;
        
        Label Remove;
        
        Image GreenCheck;
        
        Image BluePlus;
        
        Image RedX;

        /// <summary>
        /// Builds every view and handler once. Layout is assembled in OnAppearing, and ccl must
        /// carry a Location because row taps and CountModal use CycleCountLocation.Location.Id.
        /// </summary>
        public CycleCountDetailPage(CycleCountLocation ccl)
        {
            // Tapping outside an input dismisses the keyboard.
            HideSoftInputOnTapped = true;

            // Localized texts are captured once here, so a language change after the page is built
            // does not reach its labels and alerts.
            mCancel = ZenLocalization.ZenStrings.Cancel;
            mSave = ZenLocalization.ZenStrings.SaveMyEdits;
            mSKU = ZenLocalization.ZenStrings.SKU;
            mDescription = ZenLocalization.ZenStrings.Description;
            mLot = ZenLocalization.ZenStrings.LotNumber;
            mExpiration = ZenLocalization.ZenStrings.Exp;
            mSerial = ZenLocalization.ZenStrings.SerialNumber;
            mFound = ZenLocalization.ZenStrings.Found;
            mDamaged = ZenLocalization.ZenStrings.Damaged;
            mDone = ZenLocalization.ZenStrings.Done;
            mComplete = ZenLocalization.ZenStrings.CompleteLocation;
            mAdd = ZenLocalization.ZenStrings.AddUnexpectedItem;
            mRemove = ZenLocalization.ZenStrings.RemoveLocation;
            mRemoveLocationConfirmTitle = ZenLocalization.ZenStrings.RemoveLocationConfirmTitle;
            mRemoveLocationConfirmMessage = ZenLocalization.ZenStrings.RemoveLocationConfirmMessage;
            mCompleteLocationConfirmTitle = ZenLocalization.ZenStrings.CompleteLocationConfirmTitle;
            mCompleteLocationConfirmMessage = ZenLocalization.ZenStrings.CompleteLocationConfirmMessage;
            mYes = ZenLocalization.ZenStrings.Yes;
            mNo = ZenLocalization.ZenStrings.No;
            mOk = ZenLocalization.ZenStrings.Ok;
            mError = ZenLocalization.ZenStrings.Error;
            mConnectionError = ZenLocalization.ZenStrings.ConnectionError;
            mConfirmAllItemsTitle = ZenLocalization.ZenStrings.ConfirmItems;
            // The lowercased lexicon concept for "LOCATION" is inserted into the localized message
            // format.
            mConfirmAllItemsMessage = String.Format(ZenLocalization.ZenStrings.ConfirmItemsMessage,
                Lang.Lexicon.GetConcept("LOCATION").ToLower());

            // Applies safe-area insets and adds the settings toolbar before the page's own toolbar
            // items.
            IPhoneManager.SetSafeZoneArea(this);
            var settingsMenu = new SettingsToolBarMenu();
            settingsMenu.AddSettingsToolBar(this);

            // ItemsToSave is static, so building a new page drops pending counts left by an
            // earlier instance.
            ItemsToSave = new List<CycleCountItemCount>();
            ItemsChangedToSave = new List<CycleCountItemCount>();

            SelectedItemStatic = null;


            this.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

            // Scaled to a quarter of its size. Its color matches the save button background.
            activityIndicator = new ActivityIndicator
            {
                Color = ZenColor.SaveButtonBackground,
                Scale = 0.25
            };

            // At most 80 characters. It is left empty when placed in an alert, and an empty value
            // skips the email update.
            emailNotificationEntry = new Entry
            {
                Placeholder = "Add Notification Email (Optional)",
                Keyboard = Keyboard.Email,

                ClearButtonVisibility = ClearButtonVisibility.WhileEditing,
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                MaxLength = 80

            };

            emailNotificationEntry.SetAppThemeColor(
                Entry.BackgroundColorProperty,
                ZenColor.EntryBackground,
                ZenColor.EntryBackgroundDark);

            emailNotificationEntry.SetAppThemeColor(
                Entry.TextColorProperty,
                Colors.Black,
                Colors.White);

            emailNotificationEntry.SetAppThemeColor(
                Entry.PlaceholderColorProperty,
                ZenColor.SearchBarPlaceholder,
                ZenColor.SearchBarPlaceholderDark);

            // Horizontal margins of 20 on each side inset the entry inside the alert.
            emailNotificationEntry.Margin = new Thickness(
                20, 0, 20, 0);


            // ClassId repeats the localized text, so lookups by ClassId depend on the current
            // language.
            this.Complete = new Label
            {
                Text = mComplete,
                VerticalTextAlignment = TextAlignment.Center,
                ClassId = mComplete
            };

            this.Complete.SetAppThemeColor(
                Label.TextColorProperty,
                ZenColor.LabelText,
                ZenColor.LabelTextDark);

            this.Complete.SetAppThemeColor(
                Label.BackgroundColorProperty,
                Colors.White,
                ZenColor.ListCellBackgroundEvenDark);

            this.Add = new Label
            {
                Text = mAdd,
                VerticalTextAlignment = TextAlignment.Center,
                ClassId = mAdd
            };

            this.Add.SetAppThemeColor(
                Label.TextColorProperty,
                ZenColor.LabelText,
                ZenColor.LabelTextDark);

            this.Add.SetAppThemeColor(
                Label.BackgroundColorProperty,
                Colors.White,
                ZenColor.ListCellBackgroundEvenDark);

            this.Remove = new Label
            {
                Text = mRemove,
                VerticalTextAlignment = TextAlignment.Center,
                ClassId = mRemove
            };

            this.Remove.SetAppThemeColor(
                Label.TextColorProperty,
                ZenColor.LabelText,
                ZenColor.LabelTextDark);

            this.Remove.SetAppThemeColor(
                Label.BackgroundColorProperty,
                Colors.White,
                ZenColor.ListCellBackgroundEvenDark);

            // Icons of width 30 sit in the narrow first column of the menu grid, next to their
            // labels. Tapping an icon does the same as tapping its label.
            this.GreenCheck = new Image
            {
                Source = "greencheckmark.png",
                WidthRequest = 30
            };
            
            this.GreenCheck.SetAppThemeColor(
                Image.BackgroundColorProperty,
                Colors.White,
                ZenColor.ListCellBackgroundEvenDark);

            this.BluePlus = new Image
            {
                Source = "blueplussign.png",
                WidthRequest = 30,
            };

            this.BluePlus.SetAppThemeColor(
                Image.BackgroundColorProperty,
                Colors.White,
                ZenColor.ListCellBackgroundEvenDark);

            this.RedX = new Image
            {
                Source = "redx.png",
                WidthRequest = 30,
            };
            
            this.RedX.SetAppThemeColor(
                Image.BackgroundColorProperty,
                Colors.White,
                ZenColor.ListCellBackgroundEvenDark);

            // Closes the menu popup without acting.
            CancelMenuButton = new DialogButton(mCancel)
            {
                BackgroundColor = ZenColor.ZenCharcoalGray,
                TextColor = Colors.White,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.End
            };

            // CloseDialog pops a modal only once the menu has been opened at least once, because
            // popupElement is set there.
            CancelMenuButton.Clicked += async (object sender, EventArgs e) =>
            {
                CloseDialog();
            };
            
            // Finalizes the location from the menu label, the same way as the Save button.
            Complete.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                NumberOfTapsRequired = 1,
                Command = new Command(async () => {
                    // The flag is set before the stack check. If this page is no longer on the
                    // navigation stack, nothing runs and the flag stays set.
                    if (!savePressed)
                    {
                        savePressed = true;
                        if(Navigation.NavigationStack.Contains(this))
                            await ProcessCycleCountLocation();
                    }
                    }),
            });
            

            // Same finalize path as the Complete label, for the icon beside it.
            GreenCheck.GestureRecognizers.Add(
                new TapGestureRecognizer()
                {
                    NumberOfTapsRequired = 1,
                    Command = new Command(async () =>
                    {
                        if (!savePressed)
                        {
                            savePressed = true;
                            if(Navigation.NavigationStack.Contains(this))
                                await ProcessCycleCountLocation();
                        }
                    }),
                });

            
            // Both the label and the plus icon open the blank unexpected-item modal. No
            // savePressed guard applies here.
            Add.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command( () => { UnexpectedItemPopup(); }),
            });
            BluePlus.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command( () => { UnexpectedItemPopup(); }),
            });
            // Removes this location from the cycle count after confirmation, online when possible
            // and into offline storage otherwise.
            Remove.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                NumberOfTapsRequired = 1,
                Command = new Command(async () => {
                    // Ignored while a finalize or remove is already running.
                    if (!savePressed)
                    {
                        // Placeholder id, replaced only when the email entry is added. Otherwise
                        // the later lookup uses this random id, and the result is read only when
                        // notifyEmailAdded is true.
                        Guid idForNotifyEmail = Guid.NewGuid();

                        var answer =
                            new ZenAlert(mRemoveLocationConfirmTitle, mRemoveLocationConfirmMessage,
                                mYes, mNo,
                                true, false);

                        // For the last location of the cycle count, the alert body is replaced by
                        // the email entry, so the user can name who gets notified.
                        if (Data.CycleCountLocationCountDataAccess.LastLocationInCycleCount(
                                ccl.CycleCountId, ccl.OfflineCycleCountId))
                        {
                            answer.RemoveBody();
                            idForNotifyEmail = answer.AddView(emailNotificationEntry, 75, GridUnitType.Star);
                            notifyEmailAdded = true;
                        }

                        // answer.Result is true for Yes. A No leaves savePressed untouched, so the
                        // page stays usable.
                        await answer.DisplayZenAlert();

                        if (answer.Result)
                        {

                            // The spinner runs only when the email entry was offered.
                            activityIndicator.IsRunning = notifyEmailAdded;

                            // Set after confirmation, so declining the alert never blocks later
                            // actions.
                            savePressed = true;
                            bool error = false;

                            // Cast to Entry. It is only dereferenced when notifyEmailAdded is
                            // true, the one case where the id names the added entry.
                            Entry foundView =
                                (Entry)answer.GetElementById(idForNotifyEmail);

                            // The removal request is started before the email update is awaited,
                            // so both run at once. Failures of the removal surface at the later
                            // await.
                            var newCycleCountIdTask = RestManager.RemoveCycleCountLocationAsync(
                                ccl.CycleCountId, ccl.CycleCountLocationId);

                            try
                            {
                                // The email is sent only when one was typed. An empty entry skips
                                // the call.
                                if (notifyEmailAdded && !String.IsNullOrEmpty(foundView.Text))
                                {
                                    
                                    await RestManager.UpdateNotifyEmailAsync(
                                        ccl.CycleCountId,
                                        foundView.Text);
                                }
                                
                                // Only after the removal completes is any claimed offline record
                                // cleaned up.
                                await newCycleCountIdTask;

                                // A claimed copy stored with offline location id 0 is removed once
                                // the server has accepted the removal.
                                if (Data.CycleCountLocationCountDataAccess.IsCycleCountLocationSavedOffline(
                                        ccl.CycleCountLocationId, 0))
                                {
                                    Data.CycleCountLocationCountDataAccess.DeleteClaimedCycleCountLocationOfflineById(
                                        ccl.CycleCountId, ccl.CycleCountLocationId, 0, 0);
                                }
                            }
                            catch (OfflineException exception)
                            {
                                // Offline: queue the removal locally, drop the claimed copy under
                                // its offline ids and store the email against the offline cycle
                                // count id. If no offline cycle count is found, that id is 0.
                                Data.CycleCountLocationCountDataAccess.AddRemoveCycleCountLocation(
                                    ccl.CycleCountId, ccl.CycleCountLocationId,
                                    ccl.OfflineCycleCountId, ccl.OfflineCycleCountLocationId);

                                // Here both the online and the offline location ids are used to
                                // find the claimed copy.
                                if (
                                    Data.CycleCountLocationCountDataAccess
                                        .IsCycleCountLocationSavedOffline(
                                            ccl.CycleCountLocationId,
                                            ccl.OfflineCycleCountLocationId))
                                {
                                    Data.CycleCountLocationCountDataAccess
                                        .DeleteClaimedCycleCountLocationOfflineById(
                                            ccl.CycleCountId,
                                            ccl.CycleCountLocationId,
                                            ccl.OfflineCycleCountId, ccl.OfflineCycleCountLocationId);
                                }


                                // Same email rule as online: stored only when text was entered.
                                if (notifyEmailAdded && !String.IsNullOrEmpty(foundView.Text))
                                {
                                    Data.CycleCountLocationCountDataAccess.UpdateNotifyEmail(
                                        foundView.Text,
                                        Data.CycleCountLocationCountDataAccess.GetOfflineCycleCount(
                                            ccl.CycleCountId, ccl.OfflineCycleCountId)?.offlinecyclecountid ?? 0);
                                }

                            }
                            catch (Exception exception)
                            {
                                // couldn't end location - possibly a bad internet connection
                                error = true;
                                // Any other failure is reported and marks the attempt as failed,
                                // so the page stays open.
                                App.ReportException(exception);
                            }

                            // On success the menu closes, cycle count totals are refreshed,
                            // listeners get the reload message, and this page is popped.
                            if (!error)
                            {
                                // The spinner is stopped before the UI work is queued on the main
                                // thread.
                                activityIndicator.IsRunning = false;
                                MainThread.BeginInvokeOnMainThread(async () =>
                                {
                                    CloseDialog();
                                    await RestManager.GetCycleCountsCountAsync();
                                    WeakReferenceMessenger.Default
                                        .Send(new MessageHelper<SimpleMessage>(
                                            new SimpleMessage("CycleDataListReload")));
                                    await Navigation.PopAsync();
                                });
                            }
                            else
                            {

                                // On failure the user sees a connection error. Only after it is
                                // dismissed is savePressed cleared, allowing a retry.
                                activityIndicator.IsRunning = false;
                                MainThread.BeginInvokeOnMainThread(async () =>
                                {
                                    await new ZenAlert(mError, mConnectionError, mOk, "", true, false).DisplayZenAlert();
                                    savePressed = false;
                                });
                            }

                            // Sent whether the removal succeeded or failed.
                            MessagingCenter.Send(this, "updateLocationList");

                            foundView = null;
                            newCycleCountIdTask = null;
                        }

                        answer = null;

                    }

                    // Reset on every path, including a declined alert or a press that was ignored.
                    notifyEmailAdded = false;
    
                }),

            });

            // Removes the location from the RedX icon. It differs from the Remove label in that it
            // does not refresh cycle count totals on success and does not delete a claimed offline
            // copy after an online removal.
            RedX.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                NumberOfTapsRequired = 1,
                Command = new Command(async () => {
                    // Same flow as the Remove label.
                    Guid idForNotifyEmail = Guid.NewGuid();

                    // Same guard as the Remove label.
                    if (!savePressed)
                    {
                        var answer =
                            new ZenAlert(mRemoveLocationConfirmTitle, mRemoveLocationConfirmMessage,
                                mYes, mNo,
                                true, false);

                        if (Data.CycleCountLocationCountDataAccess.LastLocationInCycleCount(
                                ccl.CycleCountId, ccl.OfflineCycleCountId))
                        {
                            answer.RemoveBody();
                            idForNotifyEmail = answer.AddView(emailNotificationEntry, 75, GridUnitType.Star);
                            notifyEmailAdded = true;
                        }

                        await answer.DisplayZenAlert();

                        // A Yes answer starts the removal. A No leaves the page unchanged.
                        if (answer.Result)
                        {
                            // The spinner shows only when the email entry was offered.
                            activityIndicator.IsRunning = notifyEmailAdded;

                            savePressed = true;
                            bool error = false;

                            // Started before the email update, so both requests run at the same
                            // time.
                            var removeLocationTask = RestManager.RemoveCycleCountLocationAsync(
                                ccl.CycleCountId, ccl.CycleCountLocationId);

                            Entry foundView =
                                (Entry)answer.GetElementById(idForNotifyEmail);

                            // Errors from either request are caught below, including those raised
                            // by awaiting removeLocationTask.
                            try
                            {
                                if (notifyEmailAdded && !String.IsNullOrEmpty(foundView.Text))
                                {
                                    await RestManager.UpdateNotifyEmailAsync(
                                        ccl.CycleCountId,
                                        foundView.Text);
                                }

                                // Awaiting here is where an OfflineException from the removal is
                                // raised.
                                await removeLocationTask;
                            }
                            catch (OfflineException exception)
                            {
                                // Offline: the removal is queued locally and the claimed copy is
                                // dropped.
                                Data.CycleCountLocationCountDataAccess.AddRemoveCycleCountLocation(
                                    ccl.CycleCountId, ccl.CycleCountLocationId,
                                    ccl.OfflineCycleCountId, ccl.OfflineCycleCountLocationId);

                                if (Data.CycleCountLocationCountDataAccess.IsCycleCountLocationSavedOffline(
                                        ccl.CycleCountLocationId,
                                        ccl.OfflineCycleCountLocationId))
                                {
                                    Data.CycleCountLocationCountDataAccess.DeleteClaimedCycleCountLocationOfflineById(
                                        ccl.CycleCountId,
                                        ccl.CycleCountLocationId,
                                        ccl.OfflineCycleCountId, ccl.OfflineCycleCountLocationId);
                                }

                                // The email is stored against the offline cycle count id, or 0
                                // when none is found.
                                if (notifyEmailAdded && !String.IsNullOrEmpty(foundView.Text))
                                {
                                    Data.CycleCountLocationCountDataAccess.UpdateNotifyEmail(
                                        foundView.Text,
                                        Data.CycleCountLocationCountDataAccess.GetOfflineCycleCount(
                                            ccl.CycleCountId, ccl.OfflineCycleCountId)?.offlinecyclecountid ?? 0);
                                }
                            }
                            catch (Exception exception)
                            {
                                error = true;
                                App.ReportException(exception);
                            }

                            // Success closes the menu, sends the reload message and pops the page.
                            if (!error)
                            {
                                activityIndicator.IsRunning = false;
                                MainThread.BeginInvokeOnMainThread(async () =>
                                {
                                    CloseDialog();
                                    WeakReferenceMessenger.Default
                                        .Send(new MessageHelper<SimpleMessage>(
                                            new SimpleMessage("CycleDataListReload")));
                                    await Navigation.PopAsync();
                                });
                            }
                            else
                            {
                                activityIndicator.IsRunning = false;
                                MainThread.BeginInvokeOnMainThread(async () =>
                                {
                                    await new ZenAlert(mError, mConnectionError, mOk, "", true, false).DisplayZenAlert();
                                    savePressed = false;
                                });
                            }

                            // Sent on both success and failure.
                            MessagingCenter.Send(this, "updateLocationList");

                            removeLocationTask = null;
                            foundView = null;
                        }

                        answer = null;
                    }

                    // Cleared however the handler ended.
                    notifyEmailAdded = false;
                }),
            });

            // Opens the action menu. Each call builds a new layout but reuses the same label and
            // icon views, and stores the popup in popupElement so CloseDialog can pop it.
            Command<Type> MenuCommand = new Command<Type>(async (Type pageType) =>
            {
                // Layout and modal push are queued on the main thread.
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    // The container is white in light theme and uses the even list cell color in
                    // dark theme.
                    StackLayout stackLayout = new StackLayout
                    {
                        BackgroundColor = Colors.White
                    };

                    stackLayout.SetAppThemeColor(
                        VisualElement.BackgroundColorProperty,
                        Colors.White,
                        ZenColor.ListCellBackgroundEvenDark);

                    DataListCellGrid grid = new DataListCellGrid
                    {
                        BackgroundColor = Colors.White
                    };

                    grid.SetAppThemeColor(
                        Grid.BackgroundColorProperty,
                        Colors.White,
                        ZenColor.ListCellBackgroundEvenDark);
                    // Icon column takes one part and label column three, so with width 400 they
                    // get 100 and 300.
                    grid.ColumnDefinitions = new ColumnDefinitionCollection
                    {
                        new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)},
                        new ColumnDefinition {Width = new GridLength(3, GridUnitType.Star)},
                    };
                    // Three equal rows: Complete, Add and Remove.
                    grid.RowDefinitions = new RowDefinitionCollection
                    {
                        new RowDefinition {Height = new GridLength(1, GridUnitType.Star)},
                        new RowDefinition {Height = new GridLength(1, GridUnitType.Star)},
                        new RowDefinition {Height = new GridLength(1, GridUnitType.Star)}
                    };


                    // Icons go in column 0 and labels in column 1, in the order Complete, Add,
                    // Remove.
                    grid.Add(GreenCheck, 0, 0);
                    grid.Add(Complete, 1, 0);
                    grid.Add(BluePlus, 0, 1);
                    grid.Add(Add, 1, 1);
                    grid.Add(RedX, 0, 2);
                    grid.Add(Remove, 1, 2);
                    grid.ColumnSpacing = 0;
                    // A row spacing of 75 keeps the three tap targets far apart.
                    grid.RowSpacing = 75;
                    grid.Padding = 10;

                    stackLayout.Children.Add(grid);
                    CancelMenuButton.Padding = 10;
                    stackLayout.Children.Add(CancelMenuButton);
                    stackLayout.Spacing = 30;

                    // The two boolean flags are passed to PopupElement as given.
                    popupElement = new PopupElement(null, stackLayout, true, true);

                    // Pushed modally, so the next PopModalAsync in CloseDialog removes it.
                    await Navigation.PushModalAsync(popupElement);
                });
            });

            // Toolbar entry that runs MenuCommand. Its parameter is typeof(HomePage).
            ToolbarItems.Add(new ToolbarItem
            {
                ClassId = "Menu",
                IconImageSource = "menuiconsmall.png",
                Command = MenuCommand,
                CommandParameter = typeof(HomePage),
                Text = ZenLocalization.ZenStrings.Menu
            });

            // Title comes from the location name only when ccl and its Location are set.
            CycleCountLocation = ccl;
            if (ccl != null && ccl.Location != null) Title = ccl.Location.Name;

            // Goes back to the previous page once per page instance.
            Command<Type> CancelCommand = new Command<Type>(async (Type pageType) =>
            {
                if (!cancelPressed)
                {
                    cancelPressed = true;
                    // PopAsync is queued on the main thread and not awaited.
                    MainThread.BeginInvokeOnMainThread(()=>
                    {
                        Navigation.PopAsync();
                    });
                }


            });

            // Bottom Save button. Same guard and finalize path as the Complete menu entry.
            Command<Type> SaveCommand = new Command<Type>(async (Type pageType) =>
            {
                // A second tap while a save or remove is running returns at once.
                if(savePressed)
                    return;
                savePressed = true;

                // The navigation stack check keeps the page from finalizing after it has left the
                // stack.
                if (Navigation.NavigationStack.Contains(this))
                {
                    await ProcessCycleCountLocation();
                }
            });

            // The colors given in the initializer are overwritten by the two lines that follow.
            cancelButton = new EnhancedButton
            {
                Text = mCancel,
                BackgroundColor = ZenColor.ZenCharcoalGray,
                TextColor = ZenColor.ButtonText,
                
                HorizontalOptions = LayoutOptions.Fill
            };

            cancelButton.BackgroundColor = ZenColor.ZenCharcoalGray;
            cancelButton.TextColor = Colors.White;
            
            cancelButton.Command = CancelCommand;


            // Its text is the "complete location" string, not mSave.
            saveButton = new EnhancedButton
            {
                Text = mComplete,
                BackgroundColor = ZenColor.PickerLabelBackground,
                TextColor = ZenColor.ButtonText,
                HorizontalOptions = LayoutOptions.Fill
            };

            saveButton.Command = SaveCommand;
            // Built from the location. Its rows become GroupedItems, the source for search,
            // counting and saving.
            CycleCountItemList = new CycleItemListLoadable(CycleCountLocation);

            // Tapping a row opens a CountModal for it. The row is remembered so OnAppearing can
            // scroll back to it.
            CycleCountItemList.Table.ItemSelected += async (sender, e) =>
            {
                // Clearing SelectedItem after the modal opens raises this event again with null.
                // This check ignores that second event.
                if (CycleCountItemList.Table.SelectedItem != null)
                {
                    itemToScrollTo = (ItemMaster)e.SelectedItem;
                    MainThread.BeginInvokeOnMainThread(async () =>
                    {
                        // The item and the list are passed by ref. The two false flags mark an
                        // expected row, unlike the true values used for unexpected items.
                        await Navigation.PushModalAsync(
                            new CountModal(ref itemToScrollTo, CycleCountLocation.Location.Id, ref CycleCountItemList, false, false));
                        // Deselecting lets the same row be tapped again.
                        CycleCountItemList.Table.SelectedItem = null;
                    });
                }
            };

            // The true argument is passed to the popup layout constructor as given.
            Popup = new XLabs.Forms.Controls.PopupLayout(true);
            Popup.SetAppThemeColor(
                VisualElement.BackgroundColorProperty,
                Colors.White,
                ZenColor.ListCellBackgroundEvenDark);

        

            // Header captions are bold, and only Found and Damaged are centered over their
            // entries.
            SkuHeader = new DataListCellLabel()
            {

            };

            SkuHeader.SetAppThemeColor(
                VisualElement.BackgroundColorProperty,
                ZenColor.PageBackground,
                ZenColor.ListCellBackgroundEvenDark);

            SkuHeader.Text = mSKU;
            SkuHeader.FontAttributes = FontAttributes.Bold;

            DescriptionHeader = new DataListCellLabel();

            DescriptionHeader.SetAppThemeColor(
                VisualElement.BackgroundColorProperty,
                ZenColor.PageBackground,
                ZenColor.ListCellBackgroundEvenDark);

            DescriptionHeader.Text = mDescription;
            DescriptionHeader.FontAttributes = FontAttributes.Bold;

            LotHeader = new DataListCellLabel();
            LotHeader.Text = mLot;

            LotHeader.SetAppThemeColor(
                VisualElement.BackgroundColorProperty,
                ZenColor.PageBackground,
                ZenColor.ListCellBackgroundEvenDark);
            LotHeader.FontAttributes = FontAttributes.Bold;

            ExpirationHeader = new DataListCellLabel();
            ExpirationHeader.Text = mExpiration;

            ExpirationHeader.SetAppThemeColor(
                VisualElement.BackgroundColorProperty,
                ZenColor.PageBackground,
                ZenColor.ListCellBackgroundEvenDark);
            ExpirationHeader.FontAttributes = FontAttributes.Bold;


            SerialHeader = new DataListCellLabel();
            SerialHeader.Text = mSerial;

            SerialHeader.SetAppThemeColor(
                VisualElement.BackgroundColorProperty,
                ZenColor.PageBackground,
                ZenColor.ListCellBackgroundEvenDark);
            SerialHeader.FontAttributes = FontAttributes.Bold;

            FoundHeader = new DataListCellLabel();
            FoundHeader.Text = mFound;

            
            
            FoundHeader.SetAppThemeColor(
                VisualElement.BackgroundColorProperty,
                ZenColor.PageBackground,
                ZenColor.ListCellBackgroundEvenDark);
            // Centered to line up with the 60-wide Found entry below it.
            FoundHeader.HorizontalOptions = LayoutOptions.Center;
            FoundHeader.FontAttributes = FontAttributes.Bold;

            DamagedHeader = new DataListCellLabel();
            DamagedHeader.Text = mDamaged;

            DamagedHeader.SetAppThemeColor(
                VisualElement.BackgroundColorProperty,
                ZenColor.PageBackground,
                ZenColor.ListCellBackgroundEvenDark);
            DamagedHeader.HorizontalOptions = LayoutOptions.Center;
            DamagedHeader.FontAttributes = FontAttributes.Bold;

            Sku = new DataListCellLabel();

            Sku.SetAppThemeColor(
                VisualElement.BackgroundColorProperty,
                ZenColor.PageBackground,
                ZenColor.ListCellBackgroundEvenDark);

            Description = new DataListCellLabel();
            
            Description.SetAppThemeColor(
                VisualElement.BackgroundColorProperty,
                ZenColor.PageBackground,
                ZenColor.ListCellBackgroundEvenDark);
            
            Lot = new DataListCellLabel();
            
            Lot.SetAppThemeColor(
                VisualElement.BackgroundColorProperty,
                ZenColor.PageBackground,
                ZenColor.ListCellBackgroundEvenDark);

            Expiration = new DataListCellLabel();
            
            Expiration.SetAppThemeColor(
                VisualElement.BackgroundColorProperty,
                ZenColor.PageBackground,
                ZenColor.ListCellBackgroundEvenDark);

            Serial = new DataListCellLabel();
            
            Serial.SetAppThemeColor(
                VisualElement.BackgroundColorProperty,
                ZenColor.PageBackground,
                ZenColor.ListCellBackgroundEvenDark);

            // ClassId values "FoundEntry" and "DamagedEntry" name the entries for lookup.
            Found = new DataListCellEntry() { ClassId = "FoundEntry"};

            Found.Keyboard = Keyboard.Numeric;
            
            Found.SetAppThemeColor(
                VisualElement.BackgroundColorProperty,
                ZenColor.EntryBackground,
                ZenColor.ListCellBackgroundOddDark);
            Found.HorizontalOptions = LayoutOptions.Center;
            // Found and Damaged entries are fixed at 60 wide and centered under their headers.
            Found.WidthRequest = 60;

            Damaged = new DataListCellEntry() { ClassId = "DamagedEntry" };

            Damaged.Keyboard = Keyboard.Numeric;
            
            Damaged.SetAppThemeColor(
                VisualElement.BackgroundColorProperty,
                ZenColor.EntryBackground,
                ZenColor.ListCellBackgroundOddDark);
            Damaged.HorizontalOptions = LayoutOptions.Center;
            Damaged.WidthRequest = 60;

            
            
            // Cancel inside the item dialog. It discards that item's pending counts.
            CancelInsideButton = new DialogButton(mCancel)
            {
                BackgroundColor = ZenColor.ZenCharcoalGray,
                TextColor = Colors.White,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.End

            };

            // Uses the first row of SKUItemDetailsListLoadable to identify the item, and removes
            // every pending ItemsToSave entry with that IMasterId.
            CancelInsideButton.Clicked += async (object sender, EventArgs e) =>
            {
                // The cast expects ItemsSource to be a List of ItemMaster.
                var detailItems = (List<ItemMaster>) SKUItemDetailsListLoadable.Table.ItemsSource;
                if (detailItems.Count > 0)
                {
                    int tempIMasterId = detailItems[0].IMasterId;

                    // All lot, serial and expiry variants of that item are removed, since only
                    // IMasterId is compared.
                    ItemsToSave.RemoveAll(item => item.IMasterId == tempIMasterId);
                }

                // Clears the selection so a later Done saves nothing for this item.
                selectedDialogItem = null;
                ItemsChangedToSave.Clear();

                // Set before the message is sent so receivers can read the SKU.
                currentMessageSKU = Sku.Text;
                LastCancelledSku = Sku.Text;
                // The message name carries the SKU, so for SKU "A100" receivers must subscribe to
                // "CycleDataHideCheckboxA100".
                MessagingCenter.Send(this, "CycleDataHideCheckbox" + Sku.Text);
                CloseDialog();
            };

            DoneInsideButton = new DialogButton(mDone)
            {
                BackgroundColor = ZenColor.PopupSaveBackground,
                TextColor = ZenColor.ButtonText,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.End

            };

            // Copies the dialog's Found and Damaged values into a pending count for
            // selectedDialogItem, then closes the dialog.
            DoneInsideButton.Clicked += async (object sender, EventArgs e) =>
            {
                bool quantityChanged = false;
                bool skuChanged = false;

                // Nothing is saved when no dialog item is selected. The checkbox message is still
                // sent.
                if (selectedDialogItem != null)
                {
                    CycleCountItemCount itemChangedToSave = new CycleCountItemCount();
                    try
                    {
                        // Damaged parses as a double. For "3.7" the pending count keeps 3.7 while
                        // the item gets 3 after the int cast.
                        itemChangedToSave.Damaged = Convert.ToDouble(Damaged.Text);
                        selectedDialogItem.Damaged = (int) itemChangedToSave.Damaged;
                    }
                    catch (FormatException exception)
                    {
                        // Text that does not parse, including an empty box, saves 0 and leaves the
                        // item's own Damaged value unchanged.
                        itemChangedToSave.Damaged = 0;
                    }

                    try
                    {
                        // Found follows the same rule: "5" gives 5 on both, and non-numeric text
                        // gives 0 on the pending count only.
                        itemChangedToSave.Found = Convert.ToDouble(Found.Text);
                        selectedDialogItem.Found = (int) itemChangedToSave.Found;
                    }
                    catch (FormatException exception)
                    {
                        itemChangedToSave.Found = 0;
                    }

                    // Identity fields come from the selected item and are used to match existing
                    // pending entries.
                    itemChangedToSave.ExpirationDate = selectedDialogItem.ExpirationDate;
                    itemChangedToSave.IMasterId = selectedDialogItem.IMasterId;
                    itemChangedToSave.Expected = selectedDialogItem.Expected;
                    itemChangedToSave.LotNumber = selectedDialogItem.LotNumber;
                    itemChangedToSave.Serial = selectedDialogItem.Serial;

                    if (!skuChanged || !quantityChanged)
                    {
                        if (ItemsToSave.Count > 0)
                        {
                            // A pending entry is the same line when IMasterId, ExpirationDate,
                            // LotNumber and Serial all match. It is then replaced, keeping one
                            // entry per line.
                            int replaceIndex = ItemsToSave.FindIndex(item =>
                                item.IMasterId == itemChangedToSave.IMasterId &&
                                item.ExpirationDate == itemChangedToSave.ExpirationDate &&
                                item.LotNumber == itemChangedToSave.LotNumber &&
                                item.Serial == itemChangedToSave.Serial);

                            // FindIndex returns -1 for no match, and the count is appended
                            // instead.
                            if (replaceIndex != -1)
                            {
                                ItemsToSave[replaceIndex] = itemChangedToSave;
                            }
                            else
                            {
                                ItemsToSave.Add(itemChangedToSave);
                            }
                        }
                        else
                        {
                            ItemsToSave.Add(itemChangedToSave);
                        }
                    }
                }

                // Both the local and the static selection are cleared after saving.
                selectedDialogItem = null;
                SelectedItemStatic = null;

                // Updated before sending so receivers can tell which SKU was completed.
                currentMessageSKU = Sku.Text;
                LastCompletedSku = Sku.Text;

                // The message name ends with the SKU, as in the Cancel handler.
                MessagingCenter.Send(this, "CycleDataShowCheckbox" + Sku.Text);

                CloseDialog();
            };

            // Stops any refresh indicator left running on the list.
            CycleCountItemList.Table.EndRefresh();
        }

        /// <summary>
        /// Adds nothing beyond the base layout pass.
        /// </summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

        }

        /// <summary>
        /// Opens a CountModal for a blank item, with the flags false then true that only this path
        /// uses.
        /// </summary>
        async void UnexpectedItemPopup()
        {
            // A new ItemMaster is created on each call, so a previous unexpected item is not
            // reused.
            unexpectedItem = new ItemMaster();
            // Both the new item and the list are passed by ref so the modal can fill them.
            CountModal UnexpectedItemPopup = new CountModal(ref unexpectedItem, CycleCountLocation.Location.Id, ref CycleCountItemList, false, true);
            // The menu is closed first, so the modal is pushed over the page.
            CloseDialog();
            await Navigation.PushModalAsync(UnexpectedItemPopup);
        }
        
        /// <summary>
        /// Handles both TextChanged and Unfocused of the search entry. Empty text restores the full
        /// list, an "IM+" code looks up an item by id, and other text is searched among the items.
        /// </summary>
        async void ItemMasterComboBox_TextChanged(object sender, EventArgs e)
        {
            ZenSearchEntry bar = (ZenSearchEntry) sender;

            // Whitespace-only text counts as empty and shows every row again.
            if (String.IsNullOrWhiteSpace(bar.Text))
            {
                CycleCountItemList.Table.ItemsSource = CycleCountItemList.GroupedItems;

            }
            else if (bar.Text.StartsWith("IM+"))
            {
                // A scan prefixed with "IM+" carries an item master id. For example, "IM+42" looks
                // up id 42. A non-numeric remainder or an unknown id sets results to 1. It acts once
                // the whole code is in, when the bar is not focused.
                if (bar.IsFocused)
                    return;
                // Everything after the three-character prefix is parsed as an integer id.
                var text = bar.Text.Substring(3, bar.Text.Length - 3);
                int results = 0;
                Data.ItemMaster im = null;
                ItemMaster ItemToPass = null;
                try
                {
                    // Convert.ToInt32 throws on non-numeric text, and the catch below turns that
                    // into the not-found alert.
                    im = Data.ItemMasterDataAccess.GetItemMasterById(Convert.ToInt32(text));
                    if(im != null)
                    {
                        ItemToPass = null;
                        var ItemList = CycleCountItemList.GroupedItems;
                        var ItemFoundInList = false;
                        // The whole list is scanned, so with duplicate ids the last matching row
                        // wins.
                        foreach (var item in ItemList)
                        {
                            if (item.IMasterId == im.imasterid)
                            {
                                ItemToPass = item;
                                ItemFoundInList = true;
                            }
                        }

                        // Items missing from the location, or tracked by serial, lot or expiry,
                        // open the unexpected-item modal so a new line is recorded. Other items
                        // open the count modal for their existing row.
                        if(!ItemFoundInList || im.serialized == 1 || im.tracklot == 1 || im.perishable == 1)
                        {
                            unexpectedItem = new ItemMaster();
                            unexpectedItem.Description = im.imasterdesc;
                            unexpectedItem.IMasterId = im.imasterid;
                            unexpectedItem.UOM = im.imasteruom;
                            unexpectedItem.SKU = im.imastersku;
                            unexpectedItem.Expected = 0; //unexpected start at zero

                            CountModal addUnexpectedItem = new CountModal(ref unexpectedItem, CycleCountLocation.Location.Id, ref CycleCountItemList, true, false);
                            await Navigation.PushModalAsync(addUnexpectedItem);
                        }
                        else
                        {
                            // Same ref-passing CountModal call as a row tap. The search text is
                            // then cleared.
                            CountModal updateItem = new CountModal(ref ItemToPass, CycleCountLocation.Location.Id, ref CycleCountItemList, false, false);
                            await Navigation.PushModalAsync(updateItem);
                            // Clearing the text raises TextChanged with empty text, which restores
                            // the full list.
                            itemSearchBar.Entry.Text = "";
                        }
                        
                    }
                    else
                        results = 1;
                }
                catch(Exception ex)
                {
                    results = 1;
                }

                
                // The alert shows only once the entry has lost focus.
                if(results == 1 && !bar.IsFocused)
                {
                    await new ZenAlert("", String.Format(ZenLocalization.ZenStrings.SerialNotFound,
                            ZenLocalization.ZenStrings.SKU), mOk, "", true, false)
                        .DisplayZenAlert();
                    itemSearchBar.Entry.Text = "";
                }
            } else {
                // Matching is case-insensitive, since all fields below are lowercased as well.
                string textToLower = bar.Text.ToLower();
                // Filters SKUItemDetailsList if items are expected, otherwise filters the ItemMasterList
                if (bar.IsFocused)
                {
                    // While typing, each row is looked up by id and kept when its SKU, UPC or any
                    // of the five user fields contains the text. "ab" keeps SKU "XAB1".
                    var filteredList = CycleCountItemList.GroupedItems.FindAll(im =>
                    {
                        Data.ItemMaster localIM = Data.ItemMasterDataAccess.GetItemMasterById(im.IMasterId);

                        // A substring match on any one field is enough to keep the row.
                        return localIM.imastersku.ToLower().Contains(textToLower) ||
                               localIM.imasterupc.ToLower().Contains(textToLower) ||
                               localIM.userfield1.ToLower().Contains(textToLower) ||
                               localIM.userfield2.ToLower().Contains(textToLower) ||
                               localIM.userfield3.ToLower().Contains(textToLower) ||
                               localIM.userfield4.ToLower().Contains(textToLower) ||
                               localIM.userfield5.ToLower().Contains(textToLower);
                    });
                    // The list shows only the filtered rows until the text is cleared.
                    CycleCountItemList.Table.ItemsSource = filteredList;
                    // The view scrolls to the first match without animation.
                    if (filteredList.Count > 0)
                    {
                        CycleCountItemList.Table.ScrollTo(filteredList[0], ScrollToPosition.Start, false);
                    }
                }
                else
                {
                    // After focus is lost, a scan or typed code must equal one of the fields
                    // exactly. The location's own items are searched first.
                    ZenObservableCollection<Rest.ItemMaster> CCLocationItemList = CycleCountItemList.GroupedItems;
                    List<Data.ItemMaster> SKUItemDetailsList = new List<Data.ItemMaster>();
                    foreach (var item in CCLocationItemList)
                    {
                        // One item master lookup per row, in list order, so Find returns the first
                        // matching row.
                        SKUItemDetailsList.Add(Data.ItemMasterDataAccess.GetItemMasterById(item.IMasterId));
                    }

                    // "ABC" matches a SKU of "abc" but not "abcd", because Equals is used here
                    // instead of Contains.
                    var masterItemResult = SKUItemDetailsList.Find(im =>
                                im.imastersku.ToLower().Equals(textToLower)
                                || im.imasterupc.ToLower().Equals(textToLower)
                                || im.userfield1.ToLower().Equals(textToLower)
                                || im.userfield2.ToLower().Equals(textToLower)
                                || im.userfield3.ToLower().Equals(textToLower)
                                || im.userfield4.ToLower().Equals(textToLower)
                                || im.userfield5.ToLower().Equals(textToLower));

                    //if result is null, search item master list
                    if (masterItemResult == null || masterItemResult.serialized == 1 || masterItemResult.tracklot == 1 || masterItemResult.perishable == 1)
                    {
                        // No local match, or a tracked item: all item masters are searched. A
                        // match opens the unexpected-item modal; no match does nothing.
                        Data.ItemMaster unexpectedSingleSKUItemFound = Data.ItemMasterDataAccess.GetItemMasters().Find(im =>
                                im.imastersku.ToLower().Equals(textToLower)
                                || im.imasterupc.ToLower().Equals(textToLower)
                                || im.userfield1.ToLower().Equals(textToLower)
                                || im.userfield2.ToLower().Equals(textToLower)
                                || im.userfield3.ToLower().Equals(textToLower)
                                || im.userfield4.ToLower().Equals(textToLower)
                                || im.userfield5.ToLower().Equals(textToLower));
                        // Fields are copied from the master record, and Expected starts at zero.
                        if (unexpectedSingleSKUItemFound != null)
                        {
                            unexpectedItem = new ItemMaster();
                            unexpectedItem.Description = unexpectedSingleSKUItemFound.imasterdesc;
                            unexpectedItem.IMasterId = unexpectedSingleSKUItemFound.imasterid;
                            unexpectedItem.UOM = unexpectedSingleSKUItemFound.imasteruom;
                            unexpectedItem.SKU = unexpectedSingleSKUItemFound.imastersku;
                            unexpectedItem.Expected = 0; //unexpected start at zero

                            CountModal addUnexpectedItem = new CountModal(ref unexpectedItem, CycleCountLocation.Location.Id, ref CycleCountItemList, true, false);
                            await Navigation.PushModalAsync(addUnexpectedItem);

                        }

                    }
                    else if (masterItemResult != null)
                    {
                        // The row with the matched id is passed to the count modal, so counts
                        // update that row.
                        ItemMaster foundIM = CCLocationItemList.Find(im => im.IMasterId == masterItemResult.imasterid);

                        CountModal updateItem = new CountModal(ref foundIM, CycleCountLocation.Location.Id, ref CycleCountItemList, false, false);
                        await Navigation.PushModalAsync(updateItem);

                    }
                }
            }
        }

        /// <summary>
        /// Resets the selection guard and disables the list while the search entry has focus.
        /// </summary>
        void ItemMasterComboBox_GainedFocus(object sender, EventArgs e)
        {
            
            comboBoxPressed = false;

            // The list stays disabled until ItemMasterComboBox_ItemSelected enables it again.
            CycleCountItemList.IsEnabled = false;
            
            ZenSearchEntry bar = (ZenSearchEntry) sender;
            
            // With empty text the bar is unfocused and refocused on the main thread.
            if( String.IsNullOrEmpty(bar.Text) ||  String.IsNullOrWhiteSpace(bar.Text)) {

                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    itemSearchBar.Unfocus();
                    itemSearchBar.Focus();
                });
                
             }
        }
        /// <summary>
        /// Handles a pick from the search entry. The comboBoxPressed guard lets only one pick run
        /// until focus is gained again.
        /// </summary>
        async void ItemMasterComboBox_ItemSelected(object sender, EventArgs e)
        {
            // Later calls return at once while the guard is set.
            if (!comboBoxPressed)
            {
                comboBoxPressed = true;
                try
                {
                    Data.ItemMaster im = null; 

                    ItemMaster foundIM = null;
                    if (im != null)
                    {
                        var ItemList = (List<ItemMaster>) CycleCountItemList.Table.ItemsSource;
                        var foundItem = false;
                        foreach (var item in ItemList)
                        {
                            if (item.IMasterId == im.imasterid)
                            {
                                foundIM = item;
                                foundItem = true;
                            }
                        }

                        if (!foundItem || im.serialized == 1)
                        {
                            if (unexpectedOpen)
                            {
                                unexpectedItem = new ItemMaster();
                                unexpectedItem.Description = im.imasterdesc;
                                unexpectedItem.IMasterId = im.imasterid;
                                unexpectedItem.UOM = im.imasteruom;
                                unexpectedItem.SKU = im.imastersku;
                                unexpectedItem.Expected = 0; //unexpected start at zero
                                unexpectedItem.Found = 1;
                            }

                            Description.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
                            ItemIMasterId = im.imasterid;
                            Sku.Text = im.imastersku;
                            Sku.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
                        }
                        else
                        {
                            CountModal updateItem = new CountModal(ref foundIM, CycleCountLocation.Location.Id, ref CycleCountItemList, false, false);
                            await Navigation.PushModalAsync(updateItem);
                            itemSearchBar.Entry.Text = "";
                        }
        
                    }
                    else
                    {
                        await new ZenAlert("", String.Format(ZenLocalization.ZenStrings.SerialNotFound,
                                ZenLocalization.ZenStrings.SKU), mOk, "", true, false)
                            .DisplayZenAlert();
                        itemSearchBar.Entry.Text = "";
                    }

                    // Whatever the outcome, the search text is cleared, focus is dropped on the
                    // main thread and the list is enabled again.
                    itemSearchBar.Entry.Text = string.Empty;
                    MainThread.BeginInvokeOnMainThread(()=>{
                        itemSearchBar.Entry.Unfocus();}); 
                    // Undoes the disabling done in ItemMasterComboBox_GainedFocus.
                    CycleCountItemList.IsEnabled = true;

                }
                catch (Exception ex)
                {
                }
            }
        }
        
        /// <summary>
        /// Rebuilds the page layout on every appearance, including after each CountModal closes.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            
            // A new search bar is made each time and stored in the static field.
            itemSearchBar = 
                new ZenSearchBar(ZenLocalization.ZenStrings.ScanOrSearchItems, true);

            // The same handler serves typing and losing focus. The IsFocused checks inside tell
            // the two apart.
            itemSearchBar.Entry.TextChanged += ItemMasterComboBox_TextChanged;

            // Losing focus runs the exact-match branch of the search handler.
            itemSearchBar.Entry.Unfocused += ItemMasterComboBox_TextChanged;
            

            // Cancel and Save share the bottom row in two equal columns.
            var buttonGrid = new Grid
            {
                HorizontalOptions = LayoutOptions.Fill,

                VerticalOptions = LayoutOptions.Center,
                
               ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)},
                    new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)}
                },
                
            };

            buttonGrid.Add(cancelButton, 0, 0);
            buttonGrid.Add(saveButton, 1, 0);


            // Rows are 50 for the search bar, the rest for the list, and 50 for the buttons.
            var grid = new Grid
            {
                RowDefinitions = new RowDefinitionCollection
                {
                    new RowDefinition {Height = new GridLength(50, GridUnitType.Absolute)},
                    new RowDefinition {Height = new GridLength(1, GridUnitType.Star)},
                    new RowDefinition {Height = new GridLength(50, GridUnitType.Absolute)}

                },
                Padding = 10,
                RowSpacing = 10
            };


            // Search bar, list and buttons fill rows 0, 1 and 2.
            grid.Add(itemSearchBar, 0, 0);

            grid.Add(CycleCountItemList, 0, 1);

            grid.Add(buttonGrid, 0, 2);

            // The spinner spans all three rows, so it sits centered over the whole page.
            grid.AddWithSpan(activityIndicator, 0, 0, 3, 1);

            // Every appearance shows the new grid, so the search bar shown is the one in itemSearchBar.
            Content = grid;

            // Scrolls back to the row opened before the modal. With no stored row the call may
            // fail, and the exception is ignored.
            try
            {
                // The scroll happens without animation, and the stored row is then cleared.
                CycleCountItemList.Table.ScrollTo(itemToScrollTo, ScrollToPosition.Start, false);
                itemToScrollTo = null;
            }
            catch (Exception ex)
            {
            }
        }
        
        /// <summary>
        /// Asks for confirmation, then sends every row's counts for this location, storing them
        /// offline when the server cannot be reached.
        /// </summary>
        async Task ProcessCycleCountLocation()
{
    // ItemsToSave is rebuilt from the current rows, so each row's Expected, Found and Damaged are
    // sent, including rows never opened.
    ItemsToSave = new List<CycleCountItemCount>();
    
    foreach (var groupItem in CycleCountItemList.GroupedItems)
    {
        CycleCountItemCount itemCount = new CycleCountItemCount();
        itemCount.Serial = groupItem.Serial;
        itemCount.IMasterId = groupItem.IMasterId;
        itemCount.ExpirationDate = groupItem.ExpirationDate;
        itemCount.LotNumber = groupItem.LotNumber;
        itemCount.Expected = groupItem.Expected;
        itemCount.Found = groupItem.Found;
        itemCount.Damaged = groupItem.Damaged;
        ItemsToSave.Add(itemCount);
    }

    var confirmed = false;
    // Missing rows are those not counted (FoundString "-"), expected above zero and with Anomaly
    // 0.
    var missingItemsList = CycleCountItemList.GroupedItems.FindAll(groupItem =>
        groupItem.FoundString == "-" && groupItem.Expected > 0 && groupItem.Anomaly == 0);
    // Scanned rows are those counted with an expected quantity.
    var scannedItemsList = CycleCountItemList.GroupedItems.FindAll(groupItem =>
        groupItem.FoundString != "-" && groupItem.Expected > 0);
    // Unexpected rows are those counted with Expected 0.
    var unexpectedItemsList = CycleCountItemList.GroupedItems.FindAll(groupItem =>
        groupItem.FoundString != "-" && groupItem.Expected == 0);
    
    // Default alert, with Finalize and Back. It is shown only when every expected row has a count.
    var answer = new ZenAlert(mCompleteLocationConfirmTitle, mCompleteLocationConfirmMessage,
        "Finalize", "Back",
        true, false);

    // Stays random unless the email entry is added to the alert, in which case it names the entry.
    Guid idForNotifyEmail = Guid.NewGuid();
    
    ZenAlert noItemsSavedAlert;
    // If nothing was counted, the user confirms all items first. If 3 rows are expected and 2 are
    // counted, the missing-items alert is shown instead. The email entry is offered only in the
    // last branch.
    if (scannedItemsList.Count + unexpectedItemsList.Count == 0)
    {
        noItemsSavedAlert = new ZenAlert(mConfirmAllItemsTitle, mConfirmAllItemsMessage,
            mOk ,mCancel,
            true, false);
        await noItemsSavedAlert.DisplayZenAlert();
        confirmed = noItemsSavedAlert.Result;
    }
    else if (missingItemsList.Count > 0)
    {
        // The missing-items message is formatted with the lowercased "CYCLECOUNT" concept.
        noItemsSavedAlert = new ZenAlert(mConfirmAllItemsTitle,
            string.Format( ZenLocalization.ZenStrings.MissingItemsConfirmation, Lang.Lexicon.GetConcept("CYCLECOUNT").ToLower() ),
            mOk ,mCancel,
            true, false);
        await noItemsSavedAlert.DisplayZenAlert();
        confirmed = noItemsSavedAlert.Result;
    }
    else
    {
        // Only the last location of the cycle count gets the email entry in place of the body.
        if (Data.CycleCountLocationCountDataAccess.LastLocationInCycleCount(CycleCountLocation.CycleCountId, CycleCountLocation.OfflineCycleCountId))
        {
            answer.RemoveBody();

            idForNotifyEmail = answer.AddView(emailNotificationEntry, 75, GridUnitType.Star);
            
            notifyEmailAdded = true;
        }
        // confirmed takes the result of the Finalize alert.
        await answer.DisplayZenAlert();
        confirmed = answer.Result;
    }

    // "confirmed" holds whether the user confirmed whichever alert was shown.
    // False takes the user back to the page with the save guard cleared.
    if (confirmed)
    {
        // The spinner is shown only when an email entry was offered.
        activityIndicator.IsRunning = notifyEmailAdded;
        
        // Saved requests are processed before this location's requests are sent.
        RestRecoveryManager.ProcessSavedRequests();
        bool error = false;

        // The entry is read only when notifyEmailAdded is true.
        Entry foundView = (Entry) answer.GetElementById(idForNotifyEmail);
            
        try
        {
            // notify email 
            if (notifyEmailAdded && !String.IsNullOrEmpty(foundView.Text))
            {
                await RestManager.UpdateNotifyEmailAsync(
                    CycleCountLocation.CycleCountId,
                    foundView.Text);
            }
            // save
            await RestManager.ProcessCycleCountLocationAsync(CycleCountLocation.CycleCountId,
                CycleCountLocation.CycleCountLocationId,
                
                ItemsToSave);

            // After the server accepts the counts, a claimed copy stored with offline location id
            // 0 is deleted.
            if (Data.CycleCountLocationCountDataAccess.IsCycleCountLocationSavedOffline(
                    CycleCountLocation.CycleCountLocationId, 0))
            {
                Data.CycleCountLocationCountDataAccess.DeleteClaimedCycleCountLocationOfflineById(
                    CycleCountLocation.CycleCountId, CycleCountLocation.CycleCountLocationId, 0, 0);
            }
        }
        catch (OfflineException offlineException)
        {
            // Offline: the counts are saved locally for this location.
            Data.CycleCountLocationCountDataAccess.SaveCycleCountLocationCountFromRest(CycleCountLocation,
                ItemsToSave);

            // The offline cycle count is fetched by both online and offline ids.
            Core.Data.OfflineCycleCount offlineCycleCount =
                Data.CycleCountLocationCountDataAccess.GetOfflineCycleCount(
                    CycleCountLocation.CycleCountId,
                    CycleCountLocation.OfflineCycleCountId);
            
            // Completed locations go up by one, for example from 4 to 5.
            offlineCycleCount.CompletedLocationCount++;
            
            // The updated count is written back offline.
            OfflineManager.UpdateCycleCount(offlineCycleCount);
            
            // The email is stored offline only when one was typed.
            if (notifyEmailAdded && !String.IsNullOrEmpty(foundView.Text))
            {
                Data.CycleCountLocationCountDataAccess.UpdateNotifyEmail(
                    foundView.Text, offlineCycleCount.offlinecyclecountid);
            }
            

            // The claimed copy under the offline ids is removed, as in the online case.
            if (Data.CycleCountLocationCountDataAccess.IsCycleCountLocationSavedOffline(
                    CycleCountLocation.CycleCountLocationId,
                    CycleCountLocation.OfflineCycleCountLocationId))
            {
                Data.CycleCountLocationCountDataAccess.DeleteClaimedCycleCountLocationOfflineById(
                    CycleCountLocation.CycleCountId, CycleCountLocation.CycleCountLocationId,
                    CycleCountLocation.OfflineCycleCountId, CycleCountLocation.OfflineCycleCountLocationId);
            }
        }
        catch (Exception exception)
        {
            // couldn't send location - possibly a bad internet connection
            error = true;
        }

        // Same ending as a removal: close the menu, refresh totals, send the reload message and
        // pop the page.
        if (!error)
        {
            // The spinner is stopped before queuing the UI work.
            activityIndicator.IsRunning = false;
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                CloseDialog();
                await RestManager.GetCycleCountsCountAsync();

                WeakReferenceMessenger.Default
                    .Send(new MessageHelper<SimpleMessage>(new SimpleMessage("CycleDataListReload")));
                await Navigation.PopAsync();
            });
        }
        else
        {

            // On failure a connection error is shown, and the save guard is cleared after it is
            // dismissed.
            activityIndicator.IsRunning = false;
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                await new ZenAlert(mError, mConnectionError, mOk, "", true, false).DisplayZenAlert();
                savePressed = false;
            });
        }
    }
    else
    {
        // Declined alerts clear the guard and return, leaving the page open for more counting.
        savePressed = false;
        return;
    }
    // Reached only after a confirmed attempt.
    notifyEmailAdded= false;
}

        /// <summary>
        /// Pops the top modal on the main thread once the menu popup has been created. It does not
        /// check which modal is on top.
        /// </summary>
        void CloseDialog()
        {
            // Until the menu has been opened, popupElement is null and nothing happens.
            if (popupElement != null)
            {
                // PopModalAsync is queued on the main thread and not awaited.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    Navigation.PopModalAsync();
                });
            }
        }
    }
}
