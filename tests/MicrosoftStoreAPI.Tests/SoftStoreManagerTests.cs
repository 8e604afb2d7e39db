using System;
using System.IO;
using Windows.Services.Store;
using Xunit;

namespace MicrosoftStoreAPI.Tests;

/// <summary>
/// Each job of SoftStoreManager, then its rules and error paths, over the stand-in store of stubs/.
/// The store state and STORE_CATALOG are shared, so all tests stand in this one class and run one at a time.
/// </summary>
public class SoftStoreManagerTests
{
	private const string Gold = "9NBLGGH4R315";
	private const string Silver = "9NBLGGH4R316";
	/// <summary>
	/// GoldJson has no closing brace, so each test can add to it: the product list closes it inside
	/// the interpolated string, and the collection list first adds InCollection and ProductKind.
	/// </summary>
	private const string GoldJson = "{\"ProductId\":\"9NBLGGH4R315\",\"Title\":\"Gold\",\"Price\":\"$1.99\"";

	private readonly SoftStoreManager manager = new();

	public SoftStoreManagerTests()
	{
		var catalog = Path.Combine(Path.GetTempPath(), "MicrosoftStoreAPI.Tests.tsv");
		File.WriteAllText(catalog, $"{Gold}\tDurable\tGold\t$1.99\n{Silver}\tConsumable\tSilver\t\n");
		Environment.SetEnvironmentVariable("STORE_CATALOG", catalog);
		// OwnedStoreIds and PurchaseAnswer are static, so without this reset one test's owned ids
		// or answer would carry over into the next.
		StoreContext.OwnedStoreIds.Clear();
		StoreContext.PurchaseAnswer = StorePurchaseStatus.NotPurchased;
	}

	[Fact]
	public void ListsTheAddOnsWithNAForAMissingPrice()
	{
		Assert.Equal($"[{GoldJson}}},{{\"ProductId\":\"{Silver}\",\"Title\":\"Silver\",\"Price\":\"N/A\"}}]", manager.GetAssociatedProductList());
	}

	[Fact]
	public void ListsOnlyTheOwnedAddOnsInTheUserCollection()
	{
		StoreContext.OwnedStoreIds.Add(Gold);
		Assert.Equal($"[{GoldJson},\"InCollection\":\"True\",\"ProductKind\":\"Durable\"}}]", manager.GetUserCollectionList());
	}

	[Fact]
	public void PurchaseGivesNotPurchasedOrAlreadyPurchased()
	{
		StoreContext.OwnedStoreIds.Add(Gold);
		// Under the default NotPurchased answer, Silver gives 3; Gold is already owned, so it
		// gives 2 whatever the answer.
		Assert.Equal(3, manager.GetStorePurchaseAsync(Silver));
		Assert.Equal(2, manager.GetStorePurchaseAsync(Gold));
	}

	[Fact]
	public void OnlyAnOwnedAddOnIsActive()
	{
		StoreContext.OwnedStoreIds.Add(Gold);
		Assert.True(manager.GetProductIsActive(Gold));
		Assert.False(manager.GetProductIsActive(Silver));
	}

	[Fact]
	public void ATicketGivesACollectionsIdKey()
	{
		Assert.NotEmpty(manager.GetCustomerCollectionsldAsync("ticket", Gold));
	}

	[Fact]
	public void ABoundWindowStillListsTheAddOns()
	{
		var bound = new SoftStoreManager(new IntPtr(1));
		Assert.StartsWith($"[{GoldJson}", bound.GetAssociatedProductList());
		bound.SetWindowHandle(new IntPtr(2));
		Assert.StartsWith($"[{GoldJson}", bound.GetAssociatedProductList());
	}

	[Theory]
	[InlineData(Gold, StorePurchaseStatus.Succeeded, 1)]
	[InlineData(Gold, StorePurchaseStatus.NetworkError, 4)]
	[InlineData(Gold, StorePurchaseStatus.ServerError, 5)]
	[InlineData("9NOTINCATALOG", StorePurchaseStatus.Succeeded, -1)]
	public void EachPurchaseAnswerMapsToItsCode(string storeId, StorePurchaseStatus answer, int code)
	{
		StoreContext.PurchaseAnswer = answer;
		// The id that is not in the catalog makes RequestPurchaseAsync throw ArgumentException,
		// and the test expects the manager to return -1 instead.
		Assert.Equal(code, manager.GetStorePurchaseAsync(storeId));
	}

	[Fact]
	public void AFailedQueryIsToldApartFromNoAddOns()
	{
		Environment.SetEnvironmentVariable("STORE_CATALOG", null);
		Assert.Equal("[]", manager.GetAssociatedProductList());
		Assert.Equal("[]", manager.GetUserCollectionList());
		// A directory as the catalog path makes File.ReadAllLines throw, and the manager is
		// expected to return an empty string, unlike the [] for an empty catalog.
		Environment.SetEnvironmentVariable("STORE_CATALOG", Path.GetTempPath());
		Assert.Equal("", manager.GetAssociatedProductList());
		Assert.Equal("", manager.GetUserCollectionList());
	}

	[Fact]
	public void AnEmptyTicketGivesAnEmptyKey()
	{
		Assert.Equal("", manager.GetCustomerCollectionsldAsync("", Gold));
	}
}
