/*
 * Adds the commented product to an order or removes it; billing removes it, and bill cancellation
 * restores it.
 */
using Clients.SailPlay.Models;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Interfaces
{
	public interface IOrderProductCommentService
	{
		void AddCommentedProductToOrder(IOperationService operationService, IOrder order, UserData userData);

		void DeleteCommentedProductFromOrder(IOrder order, IOperationService operationService);
	}
}
