using System;
using Plugin.App.Interfaces;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;

namespace Plugin.App.Models.SailPlay
{
	/// <summary>
	/// Рекомендованное блюдо, которое можно добавить в заказ
	/// </summary>
	public class AddProductItem
	{
		/// <summary>
		/// Идентификатор блюда
		/// </summary>
		public Guid Id { get; set; }

		public string Name { get; set; }

		/// <summary>
		/// The remaining members carry the context the product is added with: the target order,
		/// front services, credentials and screen.
		/// </summary>
		public IOrder Order { get; set; }

		public IOperationService OperationService { get; set; }

		public ICredentials Credentials { get; set; }

		public IViewService ViewService { get; set; }

		public IScreen Screen { get; set; }
	}
}
