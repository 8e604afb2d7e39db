/*
 * Wraps the Windows Store API so a host can buy items, read a customer collections ID, check
 * add-on licenses and list products through blocking calls that return ints, strings or bools. All
 * methods share one StoreContext field. Each async method creates it on first use through
 * InitializeStoreContext, and SetWindowHandle clears it so the next call builds it again. The
 * public synchronous wrappers start the async methods and block on their results. The listing
 * methods turn the returned product map into a JSON array string, and the purchase wrapper turns
 * the purchase status into an integer code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Services.Store;
using System.Runtime.InteropServices;
using Windows.Data.Json;

namespace MicrosoftStoreAPI;

/// <summary>
/// 微软商店管理器：负责微软商店的初始化、AssociatedProductsProductList、UserCollectionList、CollectionsId、附加产品激活状态、购买等操作。
/// </summary>
public class SoftStoreManager
{
	/// <summary>
	/// Null until first use or after SetWindowHandle; every async method checks it before calling
	/// the store.
	/// </summary>
	private StoreContext storeContext;

	/// <summary>
	/// 输出调试信息到调试器
	/// </summary>
	/// <param name="lpOutputString">要输出的调试信息</param>
	[DllImport("kernel32.dll", SetLastError = true)]
	private static extern void OutputDebugString(string lpOutputString);

	/// <summary>
	/// 输出调试信息
	/// </summary>
	/// <param name="message">要输出的调试信息</param>
	private void DebugOutput(string message)
	{
		// The prefix tags lines in the debugger output, and the newline puts each message on its
		// own line.
		OutputDebugString("[MicrosoftStoreAPI] " + message + "\n");
	}

	/// <summary>
	/// 外部窗口句柄
	/// </summary>
	private IntPtr externalWindowHandle = IntPtr.Zero;

	/// <summary>
	/// 构造一个新的 SoftStoreManager
	/// </summary>
	public SoftStoreManager()
	{
	}

	/// <summary>
	/// 构造一个新的 SoftStoreManager，并设置窗口句柄
	/// </summary>
	/// <param name="windowHandle">窗口句柄</param>
	public SoftStoreManager(IntPtr windowHandle)
	{
		// Only stores the handle; it is applied when InitializeStoreContext later creates the
		// context.
		externalWindowHandle = windowHandle;
	}

	/// <summary>
	/// 设置窗口句柄
	/// </summary>
	/// <param name="windowHandle">窗口句柄</param>
	public void SetWindowHandle(IntPtr windowHandle)
	{
		externalWindowHandle = windowHandle;
		// Dropping an existing context makes the next store call rebuild it, so the new handle
		// gets attached to a fresh context.
		if (storeContext != null)
		{
			storeContext = null;
		}
	}

	/// <summary>
	/// 初始化 StoreContext，必要时使用 WinRT 互操作设置窗口句柄。
	/// </summary>
	public async Task InitializeStoreContext()
	{
		try
		{
			storeContext = StoreContext.GetDefault();

			// A zero handle leaves the context without an owner window.
			if (externalWindowHandle != IntPtr.Zero)
			{
				// The cast goes through object to reach the COM IInitializeWithWindow interface,
				// which ties Store dialogs to the given window.
				var initializeWithWindow = (IInitializeWithWindow)(object)storeContext;
				initializeWithWindow.Initialize(externalWindowHandle);
			}
		}
		catch (Exception ex)
		{
			DebugOutput("StoreContext initialization failed: " + ex.Message);
			// Rethrows after logging, so the caller receives the original exception.
			throw;
		}
	}

	/// <summary>
	/// 请求购买指定商品。
	/// </summary>
	/// <param name="storeid">要购买的商品的商店ID</param>
	/// <returns>购买结果</returns>
	public async Task<StorePurchaseResult> StorePurchaseAsync(string storeid)
	{
		try
		{
			// 确保StoreContext已初始化
			if (storeContext == null)
			{
				await InitializeStoreContext();
			}

			// Shows the Store purchase flow for the ID. The returned result carries the Status
			// that GetStorePurchaseAsync maps to a code.
			return await storeContext.RequestPurchaseAsync(storeid);
		}
		catch (Exception ex)
		{
			DebugOutput("StorePurchaseAsync failed: " + ex.Message);
			throw;
		}
	}

	/// <summary>
	/// 请求购买指定商品并返回结果代码。
	/// 1=成功
	/// 2=已购买
	/// 3=未购买
	/// 4=网络错误
	/// 5=服务器错误
	/// -1 其他状态或异常
	/// </summary>
	/// <param name="id">要购买的商品的商店ID</param>
	/// <returns>结果代码</returns>
	public int GetStorePurchaseAsync(string id)
	{
		try
		{
			var task = this.StorePurchaseAsync(id);
			// Blocks until the purchase finishes. Faults surface here wrapped in an
			// AggregateException, which the first catch below handles.
			task.Wait();
			var result = task.Result;

			// Example: AlreadyPurchased maps to 2, and any status not listed falls to the default
			// and returns -1.
			switch (result.Status)
			{
				case StorePurchaseStatus.Succeeded:
					return 1;

				case StorePurchaseStatus.AlreadyPurchased:
					return 2;

				case StorePurchaseStatus.NotPurchased:
					return 3;

				case StorePurchaseStatus.NetworkError:
					return 4;

				case StorePurchaseStatus.ServerError:
					return 5;

				default:
					return -1;
			}
		}
		catch (AggregateException ex)
		{
			DebugOutput("AggregateException in GetStorePurchaseAsync: " + ex.Message);
			// Both catches return -1, the same code as an unlisted status.
			return -1;
		}
		catch (Exception ex)
		{
			DebugOutput("Exception in GetStorePurchaseAsync: " + ex.Message);
			return -1;
		}
	}

	/// <summary>
	/// 获取客户集合 ID。
	/// </summary>
	/// <param name="ticket">服务器生成的票据</param>
	/// <param name="storeid">商店id</param>
	/// <returns>客户集合 ID</returns>
	public async Task<string> CustomerCollectionsldAsync(string ticket, string storeid)
	{
		try
		{
			// 确保StoreContext已初始化
			if (storeContext == null)
			{
				await InitializeStoreContext();
			}

			// Ticket and store ID are passed through unchanged, and the result may be null or
			// empty.
			var customerCollectionsId = await storeContext.GetCustomerCollectionsIdAsync(ticket, storeid);

			if (string.IsNullOrEmpty(customerCollectionsId))
			{
				DebugOutput("GetCustomerCollectionsIdAsync returned null or empty string.");
			}
			else
			{
				DebugOutput("GetCustomerCollectionsIdAsync returned string.");
			}

			return customerCollectionsId;
		}
		catch (Exception)
		{
			throw;
		}
	}

	/// <summary>
	/// 获取客户集合 ID
	/// </summary>
	/// <param name="ticket">票据</param>
	/// <param name="storeid">商店ID</param>
	/// <returns>客户集合 ID</returns>
	public string GetCustomerCollectionsldAsync(string ticket, string storeid)
	{
		DebugOutput("GetCustomerCollectionsldAsync begin");
		// There is no catch here, so a failure escapes Wait as an AggregateException.
		var task = this.CustomerCollectionsldAsync(ticket, storeid);
		task.Wait();
		var result = task.Result;
		DebugOutput("GetCustomerCollectionsldAsync - 返回结果: " + result);
		return result;
	}

	/// <summary>
	/// 获取 AssociatedProductsProductList。
	/// </summary>
	/// <returns>包含可用商品列表的JSON字符串</returns>
	private async Task<string> GetAssociatedProductsProductList()
	{
		string jsonResult = "";
		try
		{
			// 确保StoreContext已初始化
			if (storeContext == null)
			{
				await InitializeStoreContext();
			}

			// 定义可能的产品类型以获取所有可用商品
			var productKinds = new[] { "Consumable", "Durable", "UnmanagedConsumable", "Subscription" };
			// Queries the four kinds in productKinds, including Subscription, which the
			// user-collection query leaves out.
			var storeProductQueryResult = await storeContext.GetAssociatedStoreProductsAsync(productKinds);

			// 创建JSON数组
			var jsonArray = new JsonArray();

			// If the result or its Products is null, the loop runs over an empty sequence and the
			// output is "[]".
			foreach (var kvp in storeProductQueryResult?.Products ?? Enumerable.Empty<KeyValuePair<string, StoreProduct>>())
			{
				// A product without a Price gets "N/A" instead of a formatted price.
				var productInfo = new JsonObject
				{
					["ProductId"] = JsonValue.CreateStringValue(kvp.Value.StoreId),
					["Title"] = JsonValue.CreateStringValue(kvp.Value.Title),
					["Price"] = JsonValue.CreateStringValue(kvp.Value.Price?.FormattedPrice ?? "N/A")
				};

				jsonArray.Add(productInfo);
				DebugOutput($"Found product: ProductId: {kvp.Value.StoreId}, Title: {kvp.Value.Title}, Price: {kvp.Value.Price?.FormattedPrice ?? "N/A"}");
			}

			// Example: one product gives [{"ProductId":…,"Title":…,"Price":…}], and no products
			// give "[]".
			jsonResult = jsonArray.Stringify();
			DebugOutput($"JSON result: {jsonResult}");
			DebugOutput($"Total products found: {jsonArray.Count}");
		}
		catch (Exception ex)
		{
			// The error is only logged, so jsonResult stays "". Callers can tell a failure ("")
			// from an empty list ("[]").
			DebugOutput($"Error retrieving products: {ex.Message}");
		}
		return jsonResult;
	}

	/// <summary>
	/// 返回 AssociatedProductsProductList 的字符串结果。
	/// </summary>
	/// <returns>包含可用商品列表的字符串</returns>
	public string GetAssociatedProductList()
	{
		DebugOutput("GetAssociatedProductList begin");
		// Blocks on the private async query. Because that method catches its own errors, this
		// wrapper gets "" rather than an exception.
		var task = this.GetAssociatedProductsProductList();
		task.Wait();
		var result = task.Result;
		DebugOutput("GetAssociatedProductList - 返回结果: " + result);
		return result;
	}

	/// <summary>
	/// 获取应用授权 StoreAppLicense 对象。
	/// </summary>
	/// <returns>应用授权信息</returns>
	private async Task<StoreAppLicense> GetAppLicenseAsync()
	{
		// 确保StoreContext已初始化
		if (storeContext == null)
		{
			await InitializeStoreContext();
		}

		return await storeContext.GetAppLicenseAsync();
	}

	/// <summary>
	/// 获取应用授权并判断指定附加产品是否处于激活状态（异步）。
	/// </summary>
	/// <param name="store_id">商店 id</param>
	/// <returns>指定附加产品是否处于激活状态</returns>
	private async Task<bool> GetAppLicenseAsyncActive(string store_id)
	{
		// There is no try here, so store errors propagate to the caller.
		var storeAppLicense = await this.GetAppLicenseAsync();
		if (storeAppLicense == null)
		{
			return false;
		}

		// Add-on licenses are keyed by store ID. A missing key and an inactive license both give
		// false.
		if (storeAppLicense.AddOnLicenses.TryGetValue(store_id, out var storeLicense) && storeLicense.IsActive)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// 判断指定附加产品是否处于激活状态。
	/// </summary>
	/// <param name="store_id">商店 id</param>
	/// <returns>指定附加产品是否处于激活状态</returns>
	public bool GetProductIsActive(string store_id)
	{
		var task = this.GetAppLicenseAsyncActive(store_id);
		// Reading Result blocks until the check finishes. A fault is rethrown wrapped in an
		// AggregateException.
		return task.Result;
	}

	/// <summary>
	/// 返回用户的 UserCollectionList。
	/// </summary>
	/// <returns>用户拥有的商店商品列表</returns>
	public string GetUserCollectionList()
	{
		var task = this.GetUserCollectionListAsync();
		task.Wait();
		// Returns the JSON string from GetUserCollectionListAsync, or "" if that call failed.
		return task.Result;
	}

	/// <summary>
	/// 返回用户的 UserCollectionList。
	/// </summary>
	/// <returns>包含用户拥有商品列表的JSON字符串</returns>
	private async Task<string> GetUserCollectionListAsync()
	{
		string jsonResult = "";

		try
		{
			// 确保StoreContext已初始化
			if (storeContext == null)
			{
				await InitializeStoreContext();
			}

			// 使用类似GetAssociatedProductList的方式获取UserCollection
			// 定义可能的产品类型以获取用户拥有的商品
			var productKinds = new[] { "Consumable", "Durable", "UnmanagedConsumable" };
			// Only the three kinds listed are requested, so subscriptions are not included in this
			// list.
			var storeProductQueryResult = await storeContext.GetUserCollectionAsync(productKinds);

			// 创建JSON数组
			var jsonArray = new JsonArray();

			foreach (var kvp in storeProductQueryResult?.Products ?? Enumerable.Empty<KeyValuePair<string, StoreProduct>>())
			{
				// InCollection comes from bool.ToString, so it is the string "True" or "False",
				// not a JSON boolean.
				var productInfo = new JsonObject
				{
					["ProductId"] = JsonValue.CreateStringValue(kvp.Value.StoreId),
					["Title"] = JsonValue.CreateStringValue(kvp.Value.Title),
					["Price"] = JsonValue.CreateStringValue(kvp.Value.Price?.FormattedPrice ?? "N/A"),
					["InCollection"] = JsonValue.CreateStringValue(kvp.Value.IsInUserCollection.ToString()),
					["ProductKind"] = JsonValue.CreateStringValue(kvp.Value.ProductKind)
				};

				jsonArray.Add(productInfo);
				DebugOutput($"Found product: ProductId: {kvp.Value.StoreId}, Title: {kvp.Value.Title}, Price: {kvp.Value.Price?.FormattedPrice ?? "N/A"}, InCollection: {kvp.Value.IsInUserCollection}, ProductKind: {kvp.Value.ProductKind}");
			}

			jsonResult = jsonArray.Stringify();
			DebugOutput($"JSON result: {jsonResult}");
			DebugOutput($"Total products found: {jsonArray.Count}");
		}
		catch (Exception ex)
		{
			// As in the associated-products query, a failure leaves the result as "" rather than
			// "[]".
			DebugOutput($"Error retrieving products: {ex.Message}");
		}
		return jsonResult;
	}
}
