// A stand-in for Windows.Services.Store, the Microsoft Store's API, which only Windows has. It is a
// plain local store: the add-ons for sale come from the tab-separated file that STORE_CATALOG names
// (store id, product kind, title, formatted price), and the user owns none of them until a test's own
// call marks one owned or a purchase succeeds.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MicrosoftStoreAPI;

namespace Windows.Services.Store;

/// <summary>
/// 购买结果状态
/// </summary>
public enum StorePurchaseStatus
{
	Succeeded,
	AlreadyPurchased,
	NotPurchased,
	NetworkError,
	ServerError,
}

/// <summary>
/// 购买结果
/// </summary>
public class StorePurchaseResult
{
	public StorePurchaseStatus Status { get; init; }
}

/// <summary>
/// 商品价格
/// </summary>
public class StorePrice
{
	public string FormattedPrice { get; init; }
}

/// <summary>
/// 商店商品
/// </summary>
public class StoreProduct
{
	public string StoreId { get; init; }
	public string ProductKind { get; init; }
	public string Title { get; init; }
	public StorePrice Price { get; init; }
	public bool IsInUserCollection { get; init; }
}

/// <summary>
/// 商品查询结果，按商店 id 索引
/// </summary>
public class StoreProductQueryResult
{
	public IReadOnlyDictionary<string, StoreProduct> Products { get; init; }
}

/// <summary>
/// 附加产品授权
/// </summary>
public class StoreLicense
{
	public bool IsActive { get; init; }
}

/// <summary>
/// 应用授权，附加产品授权按商店 id 索引
/// </summary>
public class StoreAppLicense
{
	public IReadOnlyDictionary<string, StoreLicense> AddOnLicenses { get; init; }
}

/// <summary>
/// 商店上下文：所有上下文共享同一个商店状态。
/// </summary>
public class StoreContext : IInitializeWithWindow
{
	/// <summary>
	/// The store ids that the user owns. Empty at start: only a test's own call adds to it, besides
	/// a purchase that succeeds.
	/// </summary>
	public static HashSet<string> OwnedStoreIds { get; } = new();

	/// <summary>
	/// The answer to a purchase of an add-on that isn't owned: NotPurchased unless a test's own call
	/// changes it.
	/// </summary>
	public static StorePurchaseStatus PurchaseAnswer { get; set; } = StorePurchaseStatus.NotPurchased;

	/// <summary>
	/// 商店对话框的所有者窗口
	/// </summary>
	public IntPtr OwnerWindow { get; private set; }

	public static StoreContext GetDefault() => new();

	void IInitializeWithWindow.Initialize(IntPtr hwnd) => OwnerWindow = hwnd;

	public Task<StoreProductQueryResult> GetAssociatedStoreProductsAsync(IEnumerable<string> productKinds) => Query(productKinds, false);

	public Task<StoreProductQueryResult> GetUserCollectionAsync(IEnumerable<string> productKinds) => Query(productKinds, true);

	public Task<StoreAppLicense> GetAppLicenseAsync() => Task.FromResult(new StoreAppLicense
	{
		AddOnLicenses = OwnedStoreIds.ToDictionary(id => id, id => new StoreLicense { IsActive = true })
	});

	public Task<StorePurchaseResult> RequestPurchaseAsync(string storeId)
	{
		if (!Catalog().Any(product => product.StoreId == storeId))
		{
			throw new ArgumentException("No add-on in the catalog has the store id " + storeId, nameof(storeId));
		}

		var status = OwnedStoreIds.Contains(storeId) ? StorePurchaseStatus.AlreadyPurchased : PurchaseAnswer;
		if (status == StorePurchaseStatus.Succeeded)
		{
			OwnedStoreIds.Add(storeId);
		}
		return Task.FromResult(new StorePurchaseResult { Status = status });
	}

	public Task<string> GetCustomerCollectionsIdAsync(string serviceTicket, string publisherUserId) =>
		Task.FromResult(string.IsNullOrEmpty(serviceTicket) ? "" : Convert.ToBase64String(Encoding.UTF8.GetBytes(publisherUserId + ":" + serviceTicket)));

	private static Task<StoreProductQueryResult> Query(IEnumerable<string> productKinds, bool ownedOnly) =>
		Task.FromResult(new StoreProductQueryResult
		{
			Products = Catalog()
				.Where(product => productKinds.Contains(product.ProductKind) && (product.IsInUserCollection || !ownedOnly))
				.ToDictionary(product => product.StoreId)
		});

	/// <summary>
	/// 读取 STORE_CATALOG 指定的商品目录；未设置时没有商品，文件不可读时抛出异常。
	/// </summary>
	private static List<StoreProduct> Catalog()
	{
		var path = Environment.GetEnvironmentVariable("STORE_CATALOG");
		if (string.IsNullOrEmpty(path))
		{
			return new List<StoreProduct>();
		}

		return File.ReadAllLines(path)
			.Where(line => line.Length > 0)
			.Select(line => line.Split('\t'))
			.Select(fields => new StoreProduct
			{
				StoreId = fields[0],
				ProductKind = fields[1],
				Title = fields[2],
				Price = fields.ElementAtOrDefault(3) is { Length: > 0 } price ? new StorePrice { FormattedPrice = price } : null,
				IsInUserCollection = OwnedStoreIds.Contains(fields[0]),
			})
			.ToList();
	}
}
