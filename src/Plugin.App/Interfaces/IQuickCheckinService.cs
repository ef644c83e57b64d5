using Plugin.App.Models.SailPlay;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace Plugin.App.Interfaces
{
	/// <summary>
	/// Поиск данных для быстрого приветствия и навигация в быстрый чекин
	/// </summary>
	public interface IQuickCheckinService
	{
		/// <summary>
		/// Разбирает значение, отсканированное со штрихкода и
		/// заполняет модель для быстрого чекина
		/// </summary>
		/// <param name="scanValue">Строка символов</param>
		/// <returns></returns>
		QuickCheckinData ConvertFromBarcode(string scanValue);

		/// <summary>
		/// Проверяет отсканированное значение на принадлежность к быстрому чекину и последующей навигации
		/// </summary>
		/// <param name="scanValue">Значение штрихкода</param>
		/// <param name="order">Заказ</param>
		/// <param name="viewManager">UI контекст</param>
		/// <param name="operationService">Контекст операций</param>
		/// <param name="screen">Экран с которого происходит навигация</param>
		/// <returns>Выполнен ли быстрый чекин</returns>
		// ReSharper disable once IdentifierTypo
		bool TryHandleAndNavigate(string scanValue, IOrder order, IViewManager viewManager,
			IOperationService operationService = null, IScreen screen = null);
	}
}
