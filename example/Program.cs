using System;
using MicrosoftStoreAPI;

// An example caller: for the store id and ticket on the command line, it shows each job of the library.
if (args.Length < 2)
{
	Console.Error.WriteLine("usage: dotnet run --project example -- <storeId> <ticket>");
	return 1;
}

var manager = new SoftStoreManager();
Console.WriteLine("Add-ons: " + manager.GetAssociatedProductList());
Console.WriteLine("User collection: " + manager.GetUserCollectionList());
Console.WriteLine("Active: " + manager.GetProductIsActive(args[0]));
Console.WriteLine("Purchase code: " + manager.GetStorePurchaseAsync(args[0]));
Console.WriteLine("Collections ID key: " + manager.GetCustomerCollectionsldAsync(args[1], args[0]));
return 0;
