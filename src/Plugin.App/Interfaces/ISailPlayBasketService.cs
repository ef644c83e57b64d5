using Resto.Front.Api.Data.Assortment;

namespace Plugin.App.Interfaces
{
	/// <summary>
	/// Работа с Sailplay Корзина
	/// </summary>
	public interface ISailPlayBasketService
	{
		/// <summary>
		/// Takes no input, so the implementation decides which products to send.
		/// </summary>
		void SendNomenclature();
	}
}
