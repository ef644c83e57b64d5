/*
 * Uploads the product catalogue through the basket client. Root product groups are sent in
 * parallel, and each adds itself as a category with its parent's number, then its active products,
 * then its child groups. Active products without a parent group are sent afterwards, also in
 * parallel. A product the server reports as already existing is sent again as an edit.
 */
using System.Linq;
using System.Threading.Tasks;
using Clients.SailPlay.Interfaces;
using Plugin.App.Interfaces;
using Plugin.Sdk.Utils;
using ReactiveUI;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Exceptions;
using RestSharp;
using Resto.Front.Api;

namespace Plugin.App.Services.SailPlay;

/// <inheritdoc cref="ISailPlayBasketService"/>
public sealed class SailPlayBasketService : ISailPlayBasketService
{
	private readonly IOperationService _operationService;
	private readonly IBasketClient _basketClient;

	/// <inheritdoc cref="ISailPlayBasketService"/>
	public SailPlayBasketService(IOperationService operationService, IBasketClient basketClient)
	{
		_operationService = operationService;
		_basketClient = basketClient;
	}

	/// <inheritdoc />
	public void SendNomenclature()
	{
		// Locking the instance keeps two uploads from interleaving; the parallel work of one
		// upload runs entirely inside the lock.
		lock (this)
		{
			SendProductGroups();
			SendUngroupedProducts();
		}
	}

	private void SendProductGroups()
	{
		Parallel.ForEach(_operationService.GetProductGroups()
										  .Where(item => item.TryGetParent() is null),
						 RecursiveSendProductGroup);
	}

	private void SendUngroupedProducts()
	{
		Parallel.ForEach(_operationService.GetAllProducts()
										  .Where(item => item.IsActive)
										  .Where(item => item.TryGetParent() is null),
						 SendProduct);
	}

	private void RecursiveSendProductGroup(IProductGroup? parent)
	{
		// Within one branch, a category is added before its products and subgroups, so a parent
		// number is sent before anything that refers to it.
		_basketClient.AddCategory(parent!.Name, parent.Number, parent.TryGetParent()?.Number);

		parent.TryGetChildProducts()?.Where(item => item.IsActive)
								    .ToList()
								    .ForEach(SendProduct);

		parent.TryGetChildGroups()?.ToList()
								  .ForEach(RecursiveSendProductGroup);
	}

	private void SendProduct(IProduct product)
	{
		var response = _basketClient.AddProduct(product.Name, product.Number, product.TryGetParent()?.Number);

		// Duplicates are detected only by the text "already exist" in the response body; any other
		// response content is ignored.
		if (response.Content?.Contains("already exist") == true)
			_basketClient.EditProduct(product.Name, product.Number, product.TryGetParent()?.Number);
	}
}
