/*
 * Wraps a server's REST interface for a MAUI app in one static class. The static constructor picks
 * the base URL from stored device settings. Each call builds a path and, where needed, a JSON
 * body, then goes through RequestAsync to ActualRequestAsync and is deserialized with
 * Newtonsoft.Json. ActualRequestAsync chooses a path prefix and header scheme from the useNewApi
 * and usePublicApi flags and the shared oldApiPublic field. Network failures become
 * OfflineException, which some count methods catch to fall back to OfflineManager. Several
 * downloads also write into local data-access tables, so those calls change offline state as well
 * as returning data.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Core.Data;
using System.Threading;
using System.Net;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.IO.Compression;
using Microsoft.Maui.Controls.PlatformConfiguration.WindowsSpecific;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Platform;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Authentication;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Controls.PlatformConfiguration.TizenSpecific;
using Microsoft.Maui.Dispatching;

namespace Core.Rest
{
    public static class RestManager
    {
        /// <summary>
        /// Set by the static constructor; because it is public and writable and ActualRequestAsync
        /// reads it on every call, a change takes effect on the next request.
        /// </summary>
        public static String ServiceUrl;

		/// <summary>
		/// Created in the static constructor and touched only by FlushCache in this class; no
		/// request here reads from or writes to it.
		/// </summary>
		static RestCache Cache;

        /// <summary>
        /// Applied to each fresh HttpClient, so every request gets its own 32-second limit rather
        /// than sharing one across calls.
        /// </summary>
        static int TimeOutSeconds = 32;
		/// <summary>
		/// One-shot switch read only by the public branch of ActualRequestAsync: when true, that
		/// branch uses the "services/rest" prefix and a session header instead of an empty
		/// SecureKey. It is cleared after the public branch runs and on the no-network exit, but it
		/// stays set if the next request takes the new or old API branch.
		/// </summary>
		static bool oldApiPublic = false;

        /// <summary>
        /// Runs once, before RestManager is first used, so device settings must be readable by
        /// then. Three cases are handled: a stored non-empty URL, a settings row with no URL, and
        /// no settings row at all.
        /// </summary>
        static RestManager()
        {
			var setting = DeviceSettingsDataAccess.GetDeviceSettings();
			// Default plain and secure hosts; App.QuaralixMode swaps both for a second pair before
			// any comparison is made.
			string frostIndexUrl = "http://app.pelviria.com";
			string frostIndexUrlSecure = "https://app.pelviria.com";

			if (App.QuaralixMode)
			{
				frostIndexUrl = "http://app.quaralix.com";
				frostIndexUrlSecure = "https://app.quaralix.com";
			}

			// A stored URL is kept unless it exactly equals the plain-http default, which is
			// upgraded to its https twin and saved. For example, the stored plain default becomes
			// the secure default in both the settings row and ServiceUrl, while any other http URL
			// is used unchanged.
			if (setting != null && setting.webserviceurl != null && setting.webserviceurl != "")
			{
				// Equals is an exact, case-sensitive comparison, so a trailing slash or different
				// casing does not match and that URL is kept as stored.
				if(setting.webserviceurl.Equals(frostIndexUrl))
				{
					setting.webserviceurl = frostIndexUrlSecure;
					DeviceSettingsDataAccess.UpdateSettings(setting);
				}
				ServiceUrl = setting.webserviceurl;
			}
			else if (setting != null)
			{
				setting.webserviceurl = frostIndexUrlSecure;
				ServiceUrl = setting.webserviceurl;
				DeviceSettingsDataAccess.UpdateSettings (setting);
			} else
            {
				// No settings row: the secure default is used in memory only and nothing is saved.
				ServiceUrl = frostIndexUrlSecure;
            }

			Cache = new RestCache();
        }

		public static void FlushCache()
		{
			Cache.Flush();
		}

		#region RequestAsync Methods
		/// <summary>
		/// Socket (also when HttpClient wraps it), web, cancellation and offline failures are all rethrown as a fresh
		/// OfflineException. A timeout after TimeOutSeconds arrives as OperationCanceledException
		/// and so also counts as offline. Other exceptions pass through unchanged, including
		/// HttpRequestException from EnsureSuccessStatusCode and JSON errors raised later by
		/// callers.
		/// </summary>
		static async Task<String> RequestAsync(String endPoint, HttpMethodType methodtype, bool expectedStatusCode = false, bool useNewApi = false, String content = "", bool usePublicApi = false)
        {
			try
			{
				return await ActualRequestAsync(endPoint, methodtype, content, expectedStatusCode, useNewApi, usePublicApi);
			}
			catch (System.Net.Sockets.SocketException)
			{
				throw new OfflineException();
			}
			catch (HttpRequestException e) when (e.InnerException is System.Net.Sockets.SocketException)
			{
				throw new OfflineException();
			}
			catch (WebException)
			{
				throw new OfflineException();
			}
			catch (OperationCanceledException)
			{
				throw new OfflineException();
			}
			catch (OfflineException)
			{
				throw new OfflineException();
			}

        }

		static async Task<String> ActualRequestAsync(String endPoint, HttpMethodType methodtype, String content, bool expectedStatusCode = false, bool useNewApi = false, bool usePublicApi = false)
		{
			// Checked before any header is built, so an offline device fails without needing a
			// logged-in user. The flag is cleared here so a pending public-session request does
			// not leak into the next call.
			if (Connectivity.NetworkAccess == NetworkAccess.None)
			{
				oldApiPublic = false;
				throw new OfflineException();
			}

			using (var client = new HttpClient())
			{
				client.BaseAddress = new Uri(ServiceUrl + "/");

				var urlversion = "services/rest";

				HttpResponseMessage response;

				// If new api is used
				if (useNewApi)
				{
					urlversion = "rest";

					// The Basic credential is the Base64 of the UTF-8 text
					// "securekey:mobiletoken". It is computed even when GainAccessToRest is set,
					// so App.LoggedInUser must be non-null on this branch.
					string authKey = Convert.ToBase64String(Encoding.UTF8.GetBytes(App.LoggedInUser.securekey + ":" + App.LoggedInUser.mobiletoken)); // Use securekey and mobile token to access new API
					// A GainAccessToRest value is sent as-is after "Basic ", without Base64
					// encoding.
					var token = App.GainAccessToRest ?? authKey; // If set, use the session id from auth instead

					client.DefaultRequestHeaders.Add("Authorization", "Basic " + token);
					client.DefaultRequestHeaders.Add("X-ZenMobileAuth", "1");
				}
				else if (!useNewApi && !usePublicApi)
				{
					client.DefaultRequestHeaders.Add("SecureKey", App.GainAccessToRest ?? App.LoggedInUser.securekey);
				}
				else
				{
					// Reached only when usePublicApi is true and useNewApi is false; if both flags
					// are true, the new API branch wins. Without the flag, the prefix is empty, so
					// the endpoint resolves at the host root.
					urlversion = oldApiPublic ? "services/rest" : "";

					// Is using old api but with no securekey
					if (oldApiPublic)
					{
						// Requires App.restfulSession to be non-null.
						client.DefaultRequestHeaders.Add("Auth0Session", App.restfulSession.id);
					}
					else
					{
						client.DefaultRequestHeaders.Add("SecureKey", "");
					}
					oldApiPublic = false;
				}


				// Every branch asks for JSON responses.
				client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
				client.Timeout = TimeSpan.FromSeconds(TimeOutSeconds);


				// Only Put, Delete and Post have their own cases; Get and every other enum value,
				// including Head, Options and Trace, are sent as a GET.
				switch (methodtype)
				{
					case HttpMethodType.Put:
						// With the default empty content, the request carries an empty body that
						// is still labelled application/json.
						var httpcontent = new StringContent(content, Encoding.UTF8, "application/json");

						response = await client.PutAsync(urlversion + endPoint, httpcontent)
							.ConfigureAwait(false);
						// When expectedStatusCode is true, error statuses do not throw, and the
						// error body is returned as text for the caller to inspect. The
						// transfer-order request methods and GetCycleCountsAsync rely on this.
						if (expectedStatusCode == false)
						{
							response.EnsureSuccessStatusCode();
						}
						break;
					case HttpMethodType.Delete:

						response = await client.DeleteAsync(urlversion + endPoint)
							   .ConfigureAwait(false);
						if (expectedStatusCode == false)
						{
							response.EnsureSuccessStatusCode();
						}

						break;
					case HttpMethodType.Post:
						var httpcontentPost = new StringContent(content, Encoding.UTF8, "application/json");

						response = await client.PostAsync(urlversion + endPoint, httpcontentPost)
							  .ConfigureAwait(false);
						if (expectedStatusCode == false)
						{
							response.EnsureSuccessStatusCode();
						}
						break;
					default:
						response = await client.GetAsync(urlversion + endPoint)
							 .ConfigureAwait(false);
						if (expectedStatusCode == false)
						{
							response.EnsureSuccessStatusCode();
						}
						break;
				}

				// The body is read inside the using block, before the client is disposed, and is
				// returned whatever the status code when the success check was skipped.
				return await response.Content.ReadAsStringAsync()
							 .ConfigureAwait(false);
			}
		}
        #endregion

        /// <summary>
        /// Posts the serialized adjustment to the new API and returns the raw response text; a
        /// non-success status throws HttpRequestException.
        /// </summary>
        public static async Task<String> UpdateStockLevelsAsync(StockAdjustment sai)
        {
			var stockAdjustJSON = JsonConvert.SerializeObject(sai);
			return await RequestAsync("/cycle-counts/adjustments/", HttpMethodType.Post, useNewApi:true, content:stockAdjustJSON)
						 .ConfigureAwait(false);
        }

		public static async Task<Object> MoveInventoryAsync(MoveInventoryModel moveInventoryModel)
		{
			var moveInvJSON = JsonConvert.SerializeObject(moveInventoryModel);

			// The positional arguments set expectedStatusCode and useNewApi to true, so error
			// statuses return their body rather than throwing. The raw string is returned typed as
			// Object.
			return await RequestAsync("/inventory/move", HttpMethodType.Put, true, true, moveInvJSON)
						 .ConfigureAwait(false);
		}

		/// <summary>
		/// Requests the first page at 100 per page only to read meta.totalPages, which is returned
		/// as the server reports it.
		/// </summary>
		static async Task<int> GetInventoryPageCount(int invLocationId, int warehouseId)
		{
			var jsonObj = Newtonsoft.Json.JsonConvert.DeserializeObject(await RequestAsync($"/inventory/items?perPage=100&warehouseId={warehouseId}&locationId={invLocationId}", HttpMethodType.Get, useNewApi:true)
						 .ConfigureAwait(false)) as JObject;

			return jsonObj["meta"]["totalPages"].Value<int>();
		}

    
		/// <summary>
		/// Clears the beta stock table, then downloads each warehouse's full inventory from the old
		/// API one warehouse at a time. If a later warehouse fails, warehouses already saved stay
		/// in the table.
		/// </summary>
		public static async Task GetInventoryOld()
		{
			List<Core.Data.Warehouse> warehouses = Core.Data.WarehouseDataAccess.GetWarehouses();
			try
			{
				// Clearing first keeps rows from earlier downloads out of the new set; any failure
				// here is swallowed, so the download still runs over whatever rows remain.
				Core.Data.StockInvItemsDataAccess.DeleteStockItemsBeta();
			}
			catch(Exception)
			{
				
			}

			foreach (Core.Data.Warehouse warehouse in warehouses)
			{
				OfflineManager.SaveStockInvItemsOfflineBeta(JsonConvert.DeserializeObject<List<InventoryItem>>(await RequestAsync(String.Format("/inventory?warehouse_id=" + warehouse.whid + "&view_mode=all"), HttpMethodType.Get).ConfigureAwait(false)), warehouse.whid);
			}
		}

		/// <summary>
		/// Issues one serial request per location of every warehouse, one after another. For
		/// example, 2 warehouses with 10 locations each means 20 sequential requests, each saved as
		/// it arrives.
		/// </summary>
		public static async Task GetInventory()
		{
			List<Core.Data.Warehouse> warehouses = Core.Data.WarehouseDataAccess.GetWarehouses();
			int totalLocations = LocationDataAccess.TotalLocations(); // Gets all total Locations in db

			foreach (Core.Data.Warehouse warehouse in warehouses)
			{
				List<InvLocation> locations = Core.Data.LocationDataAccess.GetLocationsForWarehouse(warehouse.whid);

				foreach(var location in locations)
				{				
					// Serial inventory
					await GetSerialInventory(location.ilid, warehouse.whid).ConfigureAwait(false);
				}
			}
		}

		/// <summary>
		/// The public entry point runs only the older per-warehouse download; the per-location
		/// serial download in GetInventory is not called from here.
		/// </summary>
		public static async Task GetInventoryAsync()
		{
			await GetInventoryOld();
		}

		/// <summary>
		/// Fetches one location's serials from the new API and saves them keyed by location and
		/// warehouse.
		/// </summary>
		static async Task GetSerialInventory(int invLocationId, int warehouseId)
		{
			var invItem = JsonConvert.DeserializeObject<InvItemsRestObjectList>(await RequestAsync(String.Format("/inventory/serials?warehouseId=" + warehouseId + "&locationId=" + invLocationId), HttpMethodType.Get, useNewApi:true).ConfigureAwait(false));
			
			OfflineManager.SaveInvItemSerialsOffline(invItem.inventory, invLocationId, warehouseId);
		}

		/// <summary>
		/// Downloads the stock and the serials held at one location into the offline tables
		/// (InvItemsRestObject, SimpleSerialObject): the origin of a move.
		/// </summary>
		public static async Task GetLocationInventory(int invLocationId, int warehouseId)
		{
			// Stock is gathered across pages 1 through pages before a single save. For example,
			// pages = 3 means one count request, three page requests and then one serial request.
			// If pages is 0, the loop is skipped and an empty list is saved.
			List<InvItemsRestObject> stock = new List<InvItemsRestObject>();
			int pages = await GetInventoryPageCount(invLocationId, warehouseId).ConfigureAwait(false);
			for (int page = 1; page <= pages; page++)
			{
				stock.AddRange(JsonConvert.DeserializeObject<InvItemsRestObjectList>(await RequestAsync($"/inventory/items?perPage=100&page={page}&warehouseId={warehouseId}&locationId={invLocationId}", HttpMethodType.Get, useNewApi:true).ConfigureAwait(false)).inventory);
			}
			OfflineManager.SaveStockInvItemsOffline(stock, invLocationId, warehouseId);
			// Serials are fetched only after the stock save, so a serial failure leaves the stock
			// rows already written.
			await GetSerialInventory(invLocationId, warehouseId).ConfigureAwait(false);
		}

		#region Customer Orders


		/// <summary>
		/// The bool flags are formatted by ToString as "True" or "False", and status is
		/// concatenated into the query without escaping.
		/// </summary>
		public static async Task<List<CustomerOrder>> GetCustomerOrdersAsync(string status, bool includeAllocation=false, bool includeItems=false, bool includeAllWarehouses = false)
        {
			return JsonConvert.DeserializeObject<List<CustomerOrder>>(await RequestAsync("/customerorders?status=" + status + "&includeAllocation=" + includeAllocation.ToString() + "&includeItems=" + includeItems.ToString()+"&includeAllWarehouses="+includeAllWarehouses.ToString(), HttpMethodType.Get)
				 .ConfigureAwait(false));
		}
		/// <summary>
		/// Returns only the Count field of the response.
		/// </summary>
		public static async Task<int> GetCustomerOrdersCountAsync(string status, bool partiallyAllocated = false)
		{
			var json = JsonConvert.DeserializeObject<RestCount>(await RequestAsync("/customerorders/count?status=" + status + "&partiallyAllocated=" + partiallyAllocated.ToString(), HttpMethodType.Get).ConfigureAwait(false));
			return json.Count;
		}

		public static async Task<CustomerOrder> GetCustomerOrderByIdAsync(int id)
		{
			return JsonConvert.DeserializeObject<CustomerOrder>(await RequestAsync("/customerorders/" + id.ToString(), HttpMethodType.Get)
				 .ConfigureAwait(false));
		}

		/// <summary>
		/// The same claim path is read with GET, set with PUT in the next method and cleared with
		/// DELETE in UnClaimCustomerOrderByIdAysnc; each returns a UserMini.
		/// </summary>
		public static async Task<UserMini> GetPickClaimCustomerOrderByIdAsync(int id)
		{
			return JsonConvert.DeserializeObject<UserMini>(await RequestAsync("/customerorders/" + id.ToString() + "/claim", HttpMethodType.Get)
				 .ConfigureAwait(false));
		}

		public static async Task<UserMini> ClaimCustomerOrderByIdAsync(int id)
		{
			return JsonConvert.DeserializeObject<UserMini>(await RequestAsync("/customerorders/" + id.ToString() + "/claim", HttpMethodType.Put)
				 .ConfigureAwait(false));
		}

		public static async Task<UserMini>UnClaimCustomerOrderByIdAysnc(int id)
        {
			return JsonConvert.DeserializeObject<UserMini>(await RequestAsync("/customerorders/" + id.ToString() + "/claim", HttpMethodType.Delete).ConfigureAwait(false));
        }

        public static async Task<OrderCount> GetCustomerOrderCountsByIdAsync(int id)
		{
			return JsonConvert.DeserializeObject<OrderCount>(await RequestAsync("/customerorders/" + id.ToString() + "/counts", HttpMethodType.Get)
				 .ConfigureAwait(false));
		}

		public static async Task<List<CustomerOrderItem>> GetCustomerOrderItemsByIdAsync(int id)
		{
			return JsonConvert.DeserializeObject<List<CustomerOrderItem>>(await RequestAsync("/customerorders/" + id.ToString() + "/items", HttpMethodType.Get)
				 .ConfigureAwait(false));
		}

		/// <summary>
		/// The pick list is sorted by location name; OrderBy is stable, so ties keep the server's
		/// order. Each line then gets the five user fields from the locally stored item master with
		/// the same id; a line with no local match keeps its server values. LineItemQuantity is
		/// picked plus allocated, for example 2 picked and 3 allocated gives 5. The item-master
		/// list is loaded once and searched linearly for each line.
		/// </summary>
		public static async Task<List<CustomerOrderItemAllocation>> GetCustomerOrderAllocationByIdAsync(int id)
		{
			var orderAlloc = JsonConvert.DeserializeObject<List<CustomerOrderItemAllocation>>(await RequestAsync("/customerorders/" + id.ToString() + "/items/pick", HttpMethodType.Get)
							.ConfigureAwait(false));
			orderAlloc = orderAlloc.OrderBy(orderedItem => orderedItem.Location.Name).ToList();
			var itemMasterList = ItemMasterDataAccess.GetItemMasters();

			foreach (var item in orderAlloc)
			{
				var itemMaster = itemMasterList.Find(iMaster => iMaster.imasterid == item.ItemMaster.IMasterId);
				if (itemMaster != null)
				{
					item.Userfield1 = itemMaster.userfield1;
					item.Userfield2 = itemMaster.userfield2;
					item.Userfield3 = itemMaster.userfield3;
					item.Userfield4 = itemMaster.userfield4;
					item.Userfield5 = itemMaster.userfield5;
				}
				item.LineItemQuantity = item.PickedQuantity + item.AllocatedQuantity;
			}
			return orderAlloc;
		}

		/// <summary>
		/// Returns the server's allocation list as sent back, without the sorting, user-field
		/// copying or quantity sum done by the GET above.
		/// </summary>
		public static async Task<List<CustomerOrderItemAllocation>> PickCustomerOrderByIdAsync(int id, List<CustomerOrderItemPick> items)
		{
			var json = JsonConvert.SerializeObject(items);
			return JsonConvert.DeserializeObject<List<CustomerOrderItemAllocation>>(await RequestAsync("/customerorders/" + id.ToString() + "/items/pick", HttpMethodType.Put, content: json)
				 .ConfigureAwait(false));
		}

		#endregion

		#region	Transfer Orders

		/// <summary>
		/// Same query shape as GetCustomerOrdersAsync, against the transfer-order endpoint of the
		/// old API.
		/// </summary>
		public static async Task<List<TransferOrder>> GetTransferOrdersAsync(string status, bool includeAllocation = false, bool includeItems = false, bool includeAllWarehouses = false)
		{
			return JsonConvert.DeserializeObject<List<TransferOrder>>(await RequestAsync("/transferorders?status=" + status + "&includeAllocation=" + includeAllocation.ToString() + "&includeItems=" + includeItems.ToString() + "&includeAllWarehouses=" + includeAllWarehouses.ToString(), HttpMethodType.Get)
				 .ConfigureAwait(false));
		}
		public static async Task<int> GetTransferOrdersCountAysnc(string status, bool partiallyAllocated = false)
		{

			var json = JsonConvert.DeserializeObject<RestCount>(await RequestAsync("/transferorders/count?status=" + status + "&partiallyAllocated=" + partiallyAllocated.ToString(), HttpMethodType.Get).ConfigureAwait(false));

			return json.Count;
		}

		public static async Task<TransferOrder> GetTransferOrderByIdAsync(int id)
		{
			return JsonConvert.DeserializeObject<TransferOrder>(await RequestAsync("/transferorders/" + id.ToString(), HttpMethodType.Get)
				 .ConfigureAwait(false));
		}

		public static async Task<UserMini> GetPickClaimTransferOrderByIdAsync(int id)
		{
			return JsonConvert.DeserializeObject<UserMini>(await RequestAsync("/transferorders/" + id.ToString() + "/claim", HttpMethodType.Get)
				 .ConfigureAwait(false));
		}
		public static async Task<UserMini> ClaimTransferOrderByIdAsync(int id)
		{
			return JsonConvert.DeserializeObject<UserMini>(await RequestAsync("/transferorders/" + id.ToString() + "/claim", HttpMethodType.Put)
				 .ConfigureAwait(false));
		}
		public static async Task<UserMini> UnClaimTransferorderByIdAsync(int id)
		{
			return JsonConvert.DeserializeObject<UserMini>(await RequestAsync("/transferorders/" + id.ToString() + "/claim", HttpMethodType.Delete)
				 .ConfigureAwait(false));
		}

		public static async Task<OrderCount> GetTransferOrderCountsByIdAsync(int id)
		{
			return JsonConvert.DeserializeObject<OrderCount>(await RequestAsync("/transferorders/" + id.ToString() + "/counts", HttpMethodType.Get)
				 .ConfigureAwait(false));
		}

		public static async Task<List<TransferOrderItem>> GetTransferOrderItemsByIdAsync(int id)
		{
			return JsonConvert.DeserializeObject<List<TransferOrderItem>>(await RequestAsync("/transferorders/" + id.ToString() + "/items", HttpMethodType.Get)
				 .ConfigureAwait(false));
		}

		/// <summary>
		/// Mirrors GetCustomerOrderAllocationByIdAsync for transfer orders: the same location-name
		/// sort, user-field copy from local item masters and picked-plus-allocated quantity.
		/// </summary>
		public static async Task<List<TransferOrderItemAllocation>> GetTransferOrderAllocationByIdAsync(int id)
		{
			var orderAlloc = JsonConvert.DeserializeObject<List<TransferOrderItemAllocation>>(await RequestAsync("/transferorders/" + id.ToString() + "/items/pick", HttpMethodType.Get)
							.ConfigureAwait(false));
			orderAlloc = orderAlloc.OrderBy(orderedItem => orderedItem.Location.Name).ToList();
			var itemMasterList = ItemMasterDataAccess.GetItemMasters();

			foreach (var item in orderAlloc)
			{
				var itemMaster = itemMasterList.Find(iMaster => iMaster.imasterid == item.ItemMaster.IMasterId);
				if (itemMaster != null)
				{
					item.Userfield1 = itemMaster.userfield1;
					item.Userfield2 = itemMaster.userfield2;
					item.Userfield3 = itemMaster.userfield3;
					item.Userfield4 = itemMaster.userfield4;
					item.Userfield5 = itemMaster.userfield5;
				}
				item.LineItemQuantity = item.PickedQuantity + item.AllocatedQuantity;
			}
			return orderAlloc;
		}

		public static async Task<List<TransferOrderItemAllocation>> PickTransferOrderByIdAsync(int id, List<TransferOrderItemPick> items)
		{
			var json = JsonConvert.SerializeObject(items);
			return JsonConvert.DeserializeObject<List<TransferOrderItemAllocation>>(await RequestAsync("/transferorders/" + id.ToString() + "/items/pick", HttpMethodType.Put, content: json)
				 .ConfigureAwait(false));
		}

		/// <summary>
		/// Uses the new API's open transfer-order list at 100 per page and returns 0 when the body
		/// is not a JSON object.
		/// </summary>
		public static async Task<int> GetTotalPagesForTransferOrderCount()
		{
			var jsonObj = Newtonsoft.Json.JsonConvert.DeserializeObject(await RequestAsync("/transfer-orders/?open=true&perPage=100", HttpMethodType.Get, useNewApi:true).ConfigureAwait(false)) as JObject;

			int totalPages = 0;
			if (jsonObj != null)
				totalPages = jsonObj["meta"]["totalPages"].Value<int>();
			// NEW TO API
			return totalPages;
		}

		/// <summary>
		/// Fetches pages 1 through totalPages; the default of 1 means a single request unless the
		/// caller passes the result of GetTotalPagesForTransferOrderCount, and 0 returns an empty
		/// list. Filtering by destination happens on the client after the download. For example,
		/// forWhid 4 keeps only orders whose DestinationWarehouse.WarehouseId is 4.
		/// </summary>
		public static async Task<List<TransferOrderReceive>> GetReceivableTransferOrders(int forWhid = 0, int totalPages = 1, bool includeShippedCount = true)
		{
			TransferOrderReceiveList transferOrders = new TransferOrderReceiveList();
			List<TransferOrderReceive> completeList = new List<TransferOrderReceive>();
			for (int page = 1; page < totalPages+1; page++)
			{
				// includeShippedCount is lowercased to "true" or "false" here, unlike the
				// capitalized flags on the old endpoints.
				transferOrders = JsonConvert.DeserializeObject<TransferOrderReceiveList>(await RequestAsync($"/transfer-orders/?open=true&perPage=100&page={page}&includeItemShippedCount={includeShippedCount.ToString().ToLower()}", HttpMethodType.Get, useNewApi: true).ConfigureAwait(false));

				// A page that deserializes to null is skipped instead of ending the loop.
				if (transferOrders != null)
					completeList.AddRange(transferOrders.TransferOrderReceives);
			}

			if (forWhid > 0)
				completeList.RemoveAll(o => o.DestinationWarehouse.WarehouseId != forWhid);

			return completeList;
		}

		public async static Task<TransferOrder> ReceiveTransferOrder(List<TransferOrderItemReceiveExtra> toItems, int transferOrderId, int locationId, bool stageLocationId = false)
		{
			string json = null;

			// Each extra item is converted to a TransferOrderReceiveItem in the same order as the
			// input list.
			var toReceiveItems = new TransferOrderReceiveItem[toItems.Count];
			var allitems = toItems.ToArray();

			for (int i = 0; i < toItems.Count; i++)
			{
				toReceiveItems[i] = new TransferOrderReceiveItem(allitems[i]);
			}

			// The anonymous object's property names become the JSON keys. For location 12 with
			// staging, the body is {"locationId":12,"stagelocationId":12,"containers":[...]};
			// without staging, it is {"locationId":12,"toreceiveitems":[...]}.
			if (stageLocationId) // Use targetLocationId and container as well
			{ // prepare json using stagelocationId ... API sets staging location to the new locationId
				json = JsonConvert.SerializeObject(new
				{
					locationId,                 // Target Id
					stagelocationId = locationId,     // Created Location Id (or existing location)
					containers = toReceiveItems // List of items
				});
			}
			else // Only use lotations
			{ // Prepare json using only regualt locationId
				json = JsonConvert.SerializeObject(new
				{
					locationId = locationId,
					toreceiveitems = toReceiveItems
				});
			}

			// Unlike the request methods below, this call uses the success check, so an error
			// status throws instead of being parsed.
			return JsonConvert.DeserializeObject<TransferOrder>(await RequestAsync($"/transfer-orders/{transferOrderId}/receive", HttpMethodType.Put, useNewApi: true, content: json).ConfigureAwait(false));
		}

		#region Transfer Order Requests

		/// <summary>
		/// Error statuses come back as a body rather than an exception, because expectedStatusCode
		/// is true; that body is first read as a TransferOrderResponse.
		/// </summary>
		public async static Task<TransferOrderResponse> CreateTransferOrderRequest(TransferOrderRequest request)
		{
			string requestJson = JsonConvert.SerializeObject(request);
			// Same error-body handling as the edit request below.
			var content = await RequestAsync("/transfer-orders/", HttpMethodType.Post, true, true, content: requestJson).ConfigureAwait(false);

			var to = JsonConvert.DeserializeObject<TransferOrderResponse>(content);
			// An error body has no positive TransferOrderId, so the id stays 0 or below. The same
			// text is then parsed again as an ErrorResponse and thrown as ApiException with its
			// message, code and parameter.
			if (to.TransferOrderId <= 0)
			{
				var errorResonse = JsonConvert.DeserializeObject<ErrorResponse>(content);
				throw new ApiException(errorResonse.Message, errorResonse.Code, errorResonse.Parameter);
			}

			return to;
		}

		/// <summary>
		/// Builds a full TransferOrderRequest from the stored offline order; a null items argument
		/// is serialized as null.
		/// </summary>
		public async static Task<TransferOrderResponse> EditTransferOrderRequest(TransferOrderReceiveOffline order, List<TransferOrderRequestItem> items = null)
		{
			var request = new TransferOrderRequest
			{
				originWarehouseId = order.OriginWarehouseId,
				originWarehouseName = order.OriginWarehouseName,
				destinationWarehouseId = order.DestinationWarehouseId,
				destinationWarehouseName = order.DestinationWarehouseName,
				requiredBy = DateTime.Parse(order.RequiredBy.ToString()),
				items = items
			};
			string requestJson = JsonConvert.SerializeObject(request);
			// This await has no ConfigureAwait(false), so the method resumes on the captured
			// context, unlike most calls in the class.
			var content = await RequestAsync("/transfer-orders/" + order.TransferOrderId.ToString(), HttpMethodType.Put, true, true, content: requestJson);

			var to = JsonConvert.DeserializeObject<TransferOrderResponse>(content);
			if (to.TransferOrderId <= 0)
			{
				var errorResonse = JsonConvert.DeserializeObject<ErrorResponse>(content);
				throw new ApiException(errorResonse.Message, errorResonse.Code, errorResonse.Parameter);
				// rethrow exception to catch it in the posting logic, in order to send out a toast after having uploaded all edits
			}

			return to;
		}

		/// <summary>
		/// Sends {"user":{"user_id":..,"user_name":..}} taken from the edit record, with the same
		/// error-body handling as the create and edit requests.
		/// </summary>
		public async static Task<TransferOrderResponse> CancelTransferOrders(int transferOrderId, EditedOfflineTransferOrderRequest edit)
		{
			var userObject = new
			{
				user = new
				{
					user_id = edit.userId,
					user_name = edit.userName
				}
			};
			string requestJson = JsonConvert.SerializeObject(userObject);
			var content = await RequestAsync("/transfer-orders/" + transferOrderId.ToString() + "/cancel", HttpMethodType.Put, true, true, content: requestJson);

			var to = JsonConvert.DeserializeObject<TransferOrderResponse>(content);
			if (to.TransferOrderId <= 0)
			{
				var errorResonse = JsonConvert.DeserializeObject<ErrorResponse>(content);
				throw new ApiException(errorResonse.Message, errorResonse.Code, errorResonse.Parameter);
				// rethrow exception to catch it in the posting logic, in order to send out a toast after having uploaded all edits
			}

			return to;
		}

		#endregion

		#endregion

		#region Orders
		/// <summary>
		/// Both requests are started before either is awaited, so they run at the same time. The
		/// merged list holds transfer orders first, then customer orders, and a null result from
		/// either side counts as empty.
		/// </summary>
		public async static Task<List<Order>> GetOrdersAysnc(string status, bool includeAllocation = false, bool includeItems = false, bool includeAllWarehouses = false)
		{
			var customerOrdersTask = GetCustomerOrdersAsync(status, includeAllocation, includeItems, includeAllWarehouses);
			var transferOrdersTask = GetTransferOrdersAsync(status, includeAllocation, includeItems, includeAllWarehouses);

			var customerOrders = await customerOrdersTask.ConfigureAwait(false);
			var transferOrders = await transferOrdersTask.ConfigureAwait(false);

			var oList = new List<Order>();

			if (transferOrders == null)
			{
				transferOrders = new List<TransferOrder>();
			}
			foreach (var order in transferOrders)
			{
				oList.Add(new Order(order));
			}
			foreach (var order in customerOrders ?? new List<CustomerOrder>())
			{
				oList.Add(new Order(order));
			}
			return oList;
		}

		/// <summary>
		/// The two counts are fetched one after the other. An OfflineException from either replaces
		/// the whole sum with the locally stored order count; other exceptions propagate.
		/// </summary>
		public async static Task<int> GetOrdersCountAsync(string status)
		{
			try
			{
				var customerCountOrders = await GetCustomerOrdersCountAsync(status).ConfigureAwait(false);
				var transferCountOrders = await GetTransferOrdersCountAysnc(status).ConfigureAwait(false);

				return customerCountOrders + transferCountOrders;
			}
			catch (OfflineException)
			{
				return OfflineManager.GetOrdersCount();
			}
		}

		/// <summary>
		/// A positive customer-order id wins; otherwise the transfer-order id is used even if it is
		/// 0.
		/// </summary>
		public async static Task<OrderCount> GetOrderCountsByIdAsync(int customerOrderId, int transferOrderId)
		{
			if (customerOrderId > 0)
			{
				return await GetCustomerOrderCountsByIdAsync(customerOrderId).ConfigureAwait(false);
			}
			else
			{
				return await GetTransferOrderCountsByIdAsync(transferOrderId).ConfigureAwait(false);
			}
		}
		#endregion
		#region Cycle Counts
		/// <summary>
		/// Lists only cycle counts of type "normal" from the new API and returns the CycleCounts
		/// list of the response.
		/// </summary>
		public static async Task<List<CycleCountNewRest>> GetCycleCountsNewApiAsync(bool completed = false, bool expectedStatusCode = false)
        {
			// NEW TO API
			return JsonConvert.DeserializeObject<CCList>(await RequestAsync("/cycle-counts/?type=normal", HttpMethodType.Get, expectedStatusCode, true)
				.ConfigureAwait(false)).CycleCounts;
		}



		/// <summary>
		/// When expectedStatusCode is true, the body is only probed and never returned as a list.
		/// It is parsed generically and turned back into text; if "401" appears anywhere in that
		/// text, an empty list is returned, otherwise null.
		/// </summary>
		public static async Task<List<CycleCount>> GetCycleCountsAsync(bool expectedStatusCode = false, bool includeLocations = false)
		{
			var obj = await RequestAsync("/cyclecounts/?includeLocations=" + includeLocations.ToString(), HttpMethodType.Get, expectedStatusCode)
				 .ConfigureAwait(false);
			if (expectedStatusCode)
			{
				string tempresult = Newtonsoft.Json.JsonConvert.DeserializeObject(obj).ToString();
				if (tempresult.Contains("401"))
				{
					return new List<CycleCount>();
				}

				else
				{
					return null;
				}
				
			}

			return JsonConvert.DeserializeObject<List<CycleCount>>(obj);
		}
		/// <summary>
		/// Sends {"locationIds":[...],"claimerId":n} to the old API and returns the created cycle
		/// count.
		/// </summary>
		public static async Task<CycleCount> CreateCycleCount(List<int> locationIds, int claimerId)
		{
			var cyclecountJson = JsonConvert.SerializeObject(new
			{
				locationIds = locationIds.ToArray(),
				claimerId
			});

			return JsonConvert.DeserializeObject<CycleCount>(await RequestAsync("/cyclecounts/", HttpMethodType.Post, content: cyclecountJson));
		}
		/// <summary>
		/// Falls back to the locally stored cycle-count count only when the request fails as
		/// offline.
		/// </summary>
		public static async Task<int> GetCycleCountsCountAsync()
		{
			try
			{
				var json = JsonConvert.DeserializeObject<RestCount>(await RequestAsync("/cyclecounts/count", HttpMethodType.Get).ConfigureAwait(false));

				return json.Count;
			}
			catch(OfflineException)
			{
				return OfflineManager.GetCycleCountsCount();
			}
		}

		public static async Task<CycleCount> GetCycleCountByIdAsync(int id)
		{
			return JsonConvert.DeserializeObject<CycleCount>(await RequestAsync("/cyclecounts/" + id.ToString(), HttpMethodType.Get)
				 .ConfigureAwait(false));
		}

		public static async Task<UserMini> ClaimCycleCountAsync(int id)
		{
			return JsonConvert.DeserializeObject<UserMini>(await RequestAsync("/cyclecounts/" + id.ToString() + "/claim", HttpMethodType.Put)
				 .ConfigureAwait(false));
		}

		public static async Task<UserMini> UnClaimCycleCountAsync(int id)
		{
			return JsonConvert.DeserializeObject<UserMini>(await RequestAsync("/cyclecounts/" + id.ToString() + "/claim", HttpMethodType.Delete)
				 .ConfigureAwait(false));
		}

		/// <summary>
		/// Besides returning the locations, each one is written into the offline cycle-count
		/// tables. A location already saved offline has the server values merged into its offline
		/// record and its items updated; any other location is saved as newly claimed.
		/// </summary>
		public static async Task<List<CycleCountLocation>> GetCycleCountLocationsByIdAsync(int id)
		{
			var cclList = JsonConvert.DeserializeObject<List<CycleCountLocation>>(await RequestAsync("/cyclecounts/" + id.ToString() + "/locations", HttpMethodType.Get).ConfigureAwait(false));
			#region Update with Offline Entries for consistency
			foreach (var ccLocation in cclList)
			{
				if (CycleCountLocationCountDataAccess.IsCycleCountLocationSavedOffline(ccLocation.CycleCountLocationId, 0))
				{
					var offlineccLocation = CycleCountLocationCountDataAccess.GetOfflineCycleCountLocation(ccLocation.CycleCountLocationId, id, 0, 0);
					offlineccLocation = CycleCountLocationCountDataAccess.ConvertCycleCountLocationToOffline(ccLocation, offlineccLocation);

					CycleCountLocationCountDataAccess.UpdateOfflineCycleCountLocation(offlineccLocation, ccLocation.Items);
				}
				else
				{
					CycleCountLocationCountDataAccess.SaveClaimedCycleCountLocation(ccLocation);
				}
			}
			#endregion
			return cclList;
		}

		public static async Task<CycleCountLocation> GetCycleCountLocationAsync(int ccid, int id)
		{
			return JsonConvert.DeserializeObject<CycleCountLocation>(await RequestAsync("/cyclecounts/" + ccid.ToString() + "/locations/" + id.ToString(), HttpMethodType.Get)
				.ConfigureAwait(false));

		}

		/// <summary>
		/// Sends the counted items for one location; the response body is discarded, and a
		/// non-success status throws.
		/// </summary>
		public static async Task ProcessCycleCountLocationAsync(int ccid, int id, List<CycleCountItemCount> items)
		{
			var json = JsonConvert.SerializeObject(items);
			await RequestAsync("/cyclecounts/" + ccid.ToString() + "/locations/" + id.ToString(), HttpMethodType.Put, content: json)
				 .ConfigureAwait(false);
		}

		public static async Task<CycleCount> UpdateNotifyEmailAsync(int ccid, string notifyEmail)
		{
			var json = JsonConvert.SerializeObject(new
			{
				notifyEmail = notifyEmail
			});

			// The body is {"notifyEmail":"..."}, and the updated cycle count is returned.
			return JsonConvert.DeserializeObject<CycleCount>(await RequestAsync("/cyclecounts/" + ccid.ToString() + "/notifyemail", HttpMethodType.Put, content: json)
				 .ConfigureAwait(false));
		}

		/// <summary>
		/// removes a location from a cycle count
		/// </summary>
		/// <param name="ccid"></param>
		/// <param name="id"></param>
		/// <returns>response content</returns>
		public static async Task<String> RemoveCycleCountLocationAsync(int ccid, int id)
		{
			return await RequestAsync("/cyclecounts/" + ccid.ToString() + "/locations/" + id.ToString(), HttpMethodType.Delete)
				 .ConfigureAwait(false);

		}
		#endregion


		/// <summary>
		/// The query starts with "?&amp;" and defaults to page 0 with 15 per page, ordered by SKU.
		/// For items with a positive IMasterId, the UPC is replaced from the locally stored item
		/// master; i tracks the loop position, so stockItems[i] is the current item.
		/// </summary>
		public static async Task<List<InventoryItem>> GetItemsAsync(int Page = 0, int PerPage = 15)
		{
			var stockItems = JsonConvert.DeserializeObject<List<InventoryItem>>(await RequestAsync("/items?&page=" + Page.ToString() + "&perpage=" + PerPage.ToString() + "&order_by=SKU", HttpMethodType.Get).ConfigureAwait(false));

			int i = 0;

			foreach (InventoryItem item in stockItems)
			{
				if (item.IMasterId > 0)
				{
					var itemMaster = ItemMasterDataAccess.GetItemMasterById(item.IMasterId);
					stockItems[i].UPC = itemMaster.imasterupc;
				}
				i++;

			}

			return stockItems;
		}

		public static async Task<List<InventoryItemLocation>> GetItemLocationsAsync(int imasterid)
		{
			return JsonConvert.DeserializeObject<List<InventoryItemLocation>>(await RequestAsync("/inventory/" + imasterid.ToString() + "/locations", HttpMethodType.Get)
				 .ConfigureAwait(false));
		}

		/// <summary>
		/// A body that fails to parse is swallowed and yields an empty list. Each returned row is
		/// linked to a local inventory record: an existing record supplies its offline id;
		/// otherwise a new temporary record is inserted and the id returned by that insert is used.
		/// </summary>
		public static async Task<List<InventoryStockAdjustItem>> GetItemLocationsSplitAsync(int imasterid)
		{
			var responseStr = await RequestAsync("/inventory/" + imasterid.ToString() + "/locations/split", HttpMethodType.Get)
				 .ConfigureAwait(false);

			var stockItems = new List<InventoryStockAdjustItem>();

			try
			{
                stockItems = JsonConvert.DeserializeObject<List<InventoryStockAdjustItem>>(responseStr);
            }
			catch (Exception)
			{
				
			}

			foreach (InventoryStockAdjustItem item in stockItems)
			{
				var invItem = InventoryDataAccess.GetInvItemByInvItemId(item.InvItemId);

				if (invItem != null)
				{
					item.OfflineInvItemId = invItem.offlineinvitemid;
				}
				else
				{
					// The item master must already exist locally, because its price is copied into
					// the new record.
					var itemMaster = ItemMasterDataAccess.GetItemMasterById(item.IMasterId);
					// The new record treats the expected quantity as both delivered and in stock,
					// is marked accepted and put away, belongs to the logged-in user's warehouse,
					// and has datelost set to the earliest DateTime value.
					invItem = new InvItem
					{
						invitemid = item.InvItemId,
						whid = App.LoggedInUser.whid,
						imasterid = item.IMasterId,
						deliveredquantity = item.Expected,
						datedelivered = DateTime.UtcNow,
						expirydate = item.ExpiryDate,
						putaway = 1,
						accepted = 1,
						stockquantity = item.Expected,
						invlocationid = Convert.ToInt32(item.LocationId),
						targetlocationid = Convert.ToInt32(item.TargetLocationId),
						purchasedprice = itemMaster.imasterprice,
						lotnumber = item.LotNumber,
						picked = 0,
						pickedbyuserid = 0,
						datelost = DateTime.Parse("0001-01-01 00:00:00"),
						temp = 1
					};

					item.OfflineInvItemId = InventoryDataAccess.InsertNewInvItem(invItem);
				}
			}

			return stockItems;
		}

		#region Serials

		/// <summary>
		/// Groups available serials by the pair (item master id, location id). Tuple keys compare
		/// by value, so repeated pairs merge. For example, entries (7,3,[a]) and (7,3,[b]) give key
		/// (7,3) mapped to [a,b]. Later lists are added into the list object of the first entry.
		/// </summary>
		public static async Task<Dictionary<Tuple<int, int>, List<Serial>>> GetAvailableSerialsForCustomerOrder(int coid)
		{
			 var result = JsonConvert.DeserializeObject<List<AvailableSerials>>(await RequestAsync("/serials?customer_order=" + coid.ToString(), HttpMethodType.Get)
				 .ConfigureAwait(false));

			var serialsByIMasterAndLocationId = new Dictionary<Tuple<int, int>, List<Serial>>();
			foreach(var availableSerials in result)
			{
				var kvp = new Tuple<int, int>(availableSerials.ItemMasterId, availableSerials.LocationId);
				if(serialsByIMasterAndLocationId.ContainsKey(kvp))
				{
					serialsByIMasterAndLocationId[kvp].AddRange(availableSerials.Serials);
				}
				else
				{
					serialsByIMasterAndLocationId.Add(kvp, availableSerials.Serials);
				}
			}
			return serialsByIMasterAndLocationId;
		}

		/// <summary>
		/// Same grouping as GetAvailableSerialsForCustomerOrder, for the serials reserved against a
		/// transfer order.
		/// </summary>
		public static async Task<Dictionary<Tuple<int, int>, List<Serial>>> GetAvailableSerialsForTransferOrder(int toid)
		{
			var result = JsonConvert.DeserializeObject<List<AvailableSerials>>(await RequestAsync("/serials?transfer_order=" + toid.ToString(), HttpMethodType.Get)
				 .ConfigureAwait(false));

			var serialsByIMasterAndLocationId = new Dictionary<Tuple<int, int>, List<Serial>>();
			foreach (var availableSerials in result)
			{
				var kvp = new Tuple<int, int>(availableSerials.ItemMasterId, availableSerials.LocationId);
				if (serialsByIMasterAndLocationId.ContainsKey(kvp))
				{
					serialsByIMasterAndLocationId[kvp].AddRange(availableSerials.Serials);
				}
				else
				{
					serialsByIMasterAndLocationId.Add(kvp, availableSerials.Serials);
				}
			}
			return serialsByIMasterAndLocationId;
		}

		#endregion
		#region Users
		/// <summary>
		/// Returns the raw response text of the warehouse change.
		/// </summary>
		public static async Task<String> ChangeWarehouse(int userId, int whid)
		{
			return await RequestAsync("/users/" + userId.ToString() + "/changewarehouse/" + whid.ToString(), HttpMethodType.Put).ConfigureAwait(false);
		}

		#endregion

		#region SignIn
		/// <summary>
		/// Runs through the public branch, so no logged-in user is needed.
		/// </summary>
		public async static Task<ZenSessionResponse> ssoMobileLogin(IdentityModel.OidcClient.LoginResult auth0LoginResult, string nonce)
		{
			var subdomain = App.Settings.webserviceurl.Split('.')[0].Split('/')[2];

			// The endpoint has no leading slash, and the public prefix is empty, so it resolves at
			// the host root; the token and nonce are inserted without URL escaping.
			return JsonConvert.DeserializeObject < ZenSessionResponse>(await RequestAsync($"api/auth/sso/mobile?subdomain={subdomain}&idToken={auth0LoginResult.IdentityToken}&nonce={nonce}", HttpMethodType.Get, usePublicApi: true)
						 .ConfigureAwait(false));
		}

		public async static Task<ZenSessionResponse> mobileLogin(string username, string password)
		{
			var mobileLoginJson = JsonConvert.SerializeObject(new
			{
				username,
				password
			});
			// Sends {"username":..,"password":..} as a PUT through the public branch, with an
			// empty SecureKey header.
			return JsonConvert.DeserializeObject<ZenSessionResponse>(await RequestAsync("api/auth/mobile",
				HttpMethodType.Put, content: mobileLoginJson, usePublicApi: true)
						 .ConfigureAwait(false));
		}

		/// <summary>
		/// Checks if webserviceurl has SSO enabled.
		/// </summary>
		public async static Task<SSOStatus> GetSSOStatusForSubdomain()
		{
			// Uses the same subdomain extraction as ssoMobileLogin, from App.Settings rather than
			// from ServiceUrl.
			var subdomain = App.Settings.webserviceurl.Split('.')[0].Split('/')[2];
			return JsonConvert.DeserializeObject<SSOStatusResponse>(
				 await RequestAsync("api/auth/sso/status?subdomain="+subdomain,
					 HttpMethodType.Get, usePublicApi: true)).Status;
		}
		#endregion

		#region Receiving
		/// <summary>
		/// Sends the current session, the encoded database and its checksum through the old API's
		/// SecureKey scheme; the response is ignored, and a non-success status throws.
		/// </summary>
		public static async Task ProcessInvDb(string encodedDb, string checkSum)
		{
			var processTransactionsJson = JsonConvert.SerializeObject(new
			{
				session = App.restfulSession,
				data = encodedDb,
				checkSum
			});

			await RequestAsync("/receiving/process", HttpMethodType.Post, content: processTransactionsJson);


		}
		#endregion

		public async static Task<ZenDatabases> GetZenDatabases()
		{
			// This must be set before RequestAsync so the public branch uses the "services/rest"
			// prefix and the Auth0Session header for this call only. ActualRequestAsync clears it
			// again, also when its no-network check stops the request.
			oldApiPublic = true;
			// The session id and the three local schema versions are sent so the server can answer
			// according to what this device already holds.
			string sessionId = App.restfulSession.id;
			int coreversion = CoreDataAccess.GetVersion();
			int inventoryversion = InventoryDataAccess.GetVersion();
			int referenceversion = ReferenceDataAccess.GetVersion();
			var json = await RequestAsync($"/users/dbs?sessionId={sessionId}&coreversion={coreversion}&inventoryversion={inventoryversion}&referenceversion={referenceversion}", HttpMethodType.Get, usePublicApi:true);
			// A body that does not parse as ZenDatabases gives null, while network failures still
			// surface as OfflineException from RequestAsync.
			try
			{
				return JsonConvert.DeserializeObject<ZenDatabases>(json);
			}
			catch (Exception)
			{
			}
			return null;
		}

        /// <summary>
        /// Only Put, Delete and Post have their own branches in ActualRequestAsync; Get, Head,
        /// Options and Trace are all sent as a GET.
        /// </summary>
        public enum HttpMethodType
        {
            Get,
            Put,
            Delete,
            Head,
            Options,
            Post,
            Trace
        }
    }
}
