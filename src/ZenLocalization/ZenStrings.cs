namespace Core.ZenLocalization
{
    /// <summary>
    /// Fixed English texts of the app. Texts with {0}, {1}, {2} are format strings; the callers
    /// fill them with Lexicon words or values.
    /// </summary>
    public static class ZenStrings
    {
        public static string ActiveRequests => "Active Requests";
        public static string AddUnexpectedItem => "Add Unexpected Item";
        public static string AdjustExpectedValueForSku => "Adjust expected value for {0}";
        public static string AlreadyClaimedMessageCO => "This {0} is already claimed by another user.";
        public static string AlreadyCompletedMessage => "This {0} has already been completed.";
        public static string Auto => "Auto";
        public static string CameraOptional => "The camera is optional: you can still type values in.";
        public static string CameraPermissionBody => "Camera access was denied. Allow it in the device settings to scan.";
        public static string Cancel => "Cancel";
        public static string CancelWarehouseTransferRequestBody => "Do you want to cancel this request?";
        public static string CancelWarehouseTransferRequestHeader => "Cancel {0} Request";
        public static string CompleteLocation => "Complete Location";
        public static string CompleteLocationConfirmMessage => "Do you want to complete this location?";
        public static string CompleteLocationConfirmTitle => "Complete Location";
        public static string ConfirmItems => "Confirm Items";
        public static string ConfirmItemsMessage => "No items were counted in this {0}. Confirm that it is empty?";
        public static string ConnectionError => "Could not connect to the server. Please try again.";
        public static string CycleCountEnterCount => "Enter Count";
        public static string CycleCountHadNoLocationsWithItems => "This {0} has no {1} with {2}.";
        public static string Damaged => "Damaged";
        public static string Description => "Description";
        public static string DisableBarcodeScanner => "Disable Barcode Scanner";
        public static string DisableOneToOneScanning => "Disable One-to-One Scanning";
        public static string Done => "Done";
        public static string Edit => "Edit";
        public static string EnableBarcodeScanner => "Enable Barcode Scanner";
        public static string EnableOneToOneScanning => "Enable One-to-One Scanning";
        public static string EnterOrScan => "Enter or scan {0}";
        public static string Error => "Error";
        public static string ErrorDownloadCoreDatabase => "Error downloading the core database.";
        public static string ErrorDownloadInventoryDatabase => "Error downloading the inventory database.";
        public static string ErrorDownloadRefernceDatabase => "Error downloading the reference database.";
        public static string ErrorProcessInventoryData => "Error processing the inventory data.";
        public static string Exp => "Exp";
        public static string ExpiresWithColonAndTrailingSpace => "Expires: ";
        public static string FailedToScan => "Failed to scan. Please try again.";
        public static string Found => "Found";
        public static string Inventory => "Inventory";
        public static string Location => "Location";
        public static string LocationInActiveCycleCount => "This {0} is in an active {1}.";
        public static string LotNoWithColonAndTrailingSpace => "Lot No: ";
        public static string LotNumber => "Lot Number";
        public static string Manually => "Manually";
        public static string Menu => "Menu";
        public static string MissingFieldsBody => "Please fill in: ";
        public static string MissingFieldsHeader => "Missing Fields";
        public static string MissingItemsConfirmation => "Some expected items in this {0} were not counted. Continue?";
        public static string MoveAll => "Move All";
        public static string No => "No";
        public static string NoTransfersInProgress => "No transfers in progress";
        public static string NotesWithColon => "Notes:";
        public static string OfflineCurrentPageToRootBody => "The network connection was lost. Returning to the home page.";
        public static string OfflineCurrentPageToRootHeader => "Offline";
        public static string Ok => "OK";
        public static string OrderUnallocatedBody => "This order has no allocated items to pick.";
        public static string OrderUnallocatedTitle => "Order Unallocated";
        public static string Origin => "Origin";
        public static string PartialOrderCompletedMessage => "This order was partially completed.";
        public static string Pelviria => "Warehouse";
        public static string PermissionDenied => "Permission Denied";
        public static string PermissionDeniedHeader => "Permission Denied";
        public static string Picking => "{0} Picking";
        public static string QTY => "QTY";
        public static string Remove => "Remove";
        public static string RemoveLocation => "Remove Location";
        public static string RemoveLocationConfirmMessage => "Do you want to remove this location?";
        public static string RemoveLocationConfirmTitle => "Remove Location";
        public static string Request => "Request";
        public static string RequestTransfer => "Request Transfer";
        public static string RequestWarehouseTransfer => "Request {0}";
        public static string RequiredBy => "Required By";
        public static string SKU => "SKU";
        public static string Save => "Save";
        public static string SaveMyEdits => "Save My Edits";
        public static string ScanOrSearchItems => "Scan or search items";
        public static string ScanOrSearchLocation => "Scan or search location";
        public static string ScanSerial => "Scan {0}";
        public static string SearchBy => "Search By";
        public static string SearchInventoryPlaceholder => "Search inventory";
        public static string SelectOneValidLocationForCycleCount => "Select at least one valid {0} for the {1}.";
        public static string SelectReplenishmentOption => "Select Replenishment Option";
        public static string SelectWarehouse => "Select {0}";
        public static string SerialNoWithColonAndTrailingSpace => "Serial No: ";
        public static string SerialNotFound => "{0} not found.";
        public static string SerialNumber => "Serial Number";
        public static string StockAdjustmentError => "The stock adjustment could not be saved.";
        public static string Submit => "Submit";
        public static string SyncDatabase => "Sync Database";
        public static string TransferOrderRequestErrorBody => "The {0} request could not be sent.";
        public static string TransferOrderRequestErrorHeader => "{0} Request Error";
        public static string WebServerURL => "Web Server URL";
        public static string Yes => "Yes";
    }
}
