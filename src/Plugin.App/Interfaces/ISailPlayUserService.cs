using Clients.SailPlay.Enums;
using Clients.SailPlay.Models;
using Plugin.App.Enums;
using Plugin.App.Models.SailPlay;
using Plugin.App.Services.SailPlay;
using Resto.Front.Api.Data;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using System.Collections.Generic;
using Clients.SailPlay.ResponceContent;

namespace Plugin.App.Interfaces
{
	/// <summary>
	/// Работа с SailPlay Client
	/// </summary>
	public interface ISailPlayUserService
	{
		/// <summary>
		/// Создает гостевой аккаунт
		/// </summary>
		/// <param name="phone">Телефон гостя</param>
		/// <param name="card">Номер карты</param>
		/// <returns></returns>
		UserData CreateGuest(string phone, string card);

		/// <summary>
		/// Создает новую карту
		/// </summary>
		/// <param name="phone"></param>
		/// <param name="newCard"></param>
		/// <returns></returns>
		UserData CreateNewCard(string phone, string newCard);

		/// <summary>
		/// Баланс гостя
		/// </summary>
		/// <param name="card">Номер карты</param>
		/// <returns>Баланс гостя</returns>
		ActionsBalance GetActionsBalance(string card);

		/// <summary>
		/// Баланс гостя
		/// </summary>
		/// <param name="phone">Номер телефона</param>
		/// <returns>Баланс гостя</returns>
		ActionsBalance GetActionsBalanceByPhone(string phone);

		/// <summary>
		/// Список продуктов бонусной программы
		/// </summary>
		/// <param name="card">Номер карты</param>
		string[] GetBonusProducts(string card);

		/// <summary>
		/// Список продуктов бонусной программы
		/// </summary>
		/// <param name="phone">Номер телефона</param>
		string[] GetBonusProductsByPhone(string phone);

		/// <summary>
		/// Список продуктов, найденных по категории Избранное
		/// </summary>
		/// <param name="card">Номер карты</param>
		string[] GetFavoriteProducts(string card);

		/// <summary>
		/// Список продуктов, найденных по категории Избранное
		/// </summary>
		/// <param name="phone">Телефон</param>
		string[] GetFavoriteProductsByPhone(string phone);

		/// <summary>
		/// Список купленных товаров
		/// </summary>
		/// <param name="card">Номер карты</param>
		OrderHistoryRow[] GetOrdersHistory(string card);

		/// <summary>
		/// Список купленных товаров
		/// </summary>
		/// <param name="user">Пользователь</param>
		OrderHistoryRow[] GetOrdersHistory(UserData user);

		/// <summary>
		/// Список купленных товаров
		/// </summary>
		/// <param name="phone">Телефон</param>
		OrderHistoryRow[] GetOrdersHistoryByPhone(string phone);

		/// <summary>
		/// История баллов
		/// </summary>
		/// <param name="card">Карта пользователя</param>
		PointsHistoryRow[] GetPointsHistory(string card);

		/// <summary>
		/// История баллов
		/// </summary>
		/// <param name="user">Пользователь</param>
		PointsHistoryRow[] GetPointsHistory(UserData user);

		/// <summary>
		/// История баллов
		/// </summary>
		/// <param name="phone">Телефон пользователя</param>
		PointsHistoryRow[] GetPointsHistoryByPhone(string phone);

		/// <summary>
		/// Выводит список акций пользователя
		/// </summary>
		/// <param name="user">Пользователь</param>
		MarketingAction[] GetPersonalActions(UserData user);

		/// <summary>
		/// Выводит список акций пользователя
		/// </summary>
		/// <param name="card">Номер карты</param>
		MarketingAction[] GetPersonalActions(string card);

		/// <summary>
		/// Выводит список акций пользователя
		/// </summary>
		/// <param name="phone">Телефон пользователя</param>
		MarketingAction[] GetPersonalActionsByPhone(string phone);

		/// <summary>
		/// Список продуктов по категории Рекомендации
		/// </summary>
		/// <param name="card">Карта пользователя</param>
		/// <returns>Список идентификаторов продуктов</returns>
		string[] GetRecommendationProducts(string card);

		/// <summary>
		/// Список продуктов по категории Рекомендации
		/// </summary>
		/// <param name="phone">Телефон пользователя</param>
		/// <returns>Список идентификаторов продуктов</returns>
		string[] GetRecommendationProductsByPhone(string phone);

		/// <summary>
		/// Возвращает теги пользователя 
		/// </summary>
		/// <param name="card">Карта пользователя</param>
		/// <param name="tags"></param>
		List<TagModel> GetTags(string card, List<TagModel> tags = null);

		/// <summary>
		/// Возвращает теги пользователя 
		/// </summary>
		/// <param name="phone">Телефон пользователя</param>
		/// <param name="tags"></param>
		List<TagModel> GetTagsByPhone(string phone, List<TagModel> tags = null);

		/// <summary>
		/// Возвращает список тегов выбранной категории
		/// </summary>
		/// <param name="categoryName"></param>
		/// <param name="refreshCache"></param>
		List<TagModel> GetCategoryTags(TagCategoryName categoryName, bool refreshCache = false);

		/// <summary>
		/// Получает информацию о пользователе вводимом при регистрации по телефону
		/// </summary>
		/// <param name="card">Карта пользователя</param>
		UserData GetUserData(string card);

		/// <summary>
		/// Получает информацию о пользователе вводимом при регистрации по телефону
		/// </summary>
		/// <param name="phone">Телефон пользователя</param>
		UserData GetUserDataByPhone(string phone);

		/// <summary>
		/// Получает полный список уведомлений пользователя
		/// </summary>
		/// <param name="card">Номер карты</param>
		UserPrivilegeItem[] GetUserPrivileges(string card);

		/// <summary>
		/// Получает полный список уведомлений пользователя
		/// </summary>
		/// <param name="phone">Телефон</param>
		UserPrivilegeItem[] GetUserPrivilegesByPhone(string phone);

		/// <summary>
		/// Обновляет пользователей карты
		/// </summary>
		/// <param name="card">Карта лояльности</param>
		/// <param name="newBirthDate">Новая дата рождения</param>
		/// <param name="newLastName">Новая фамилия</param>
		/// <param name="newFirstName">Новое имя</param>
		/// <param name="newMiddleName">Новое отчество</param>
		/// <param name="newGender">Новый пол</param>
		UserData UpdateUserData(
			string card,
			string newBirthDate = null,
			string newLastName = null,
			string newFirstName = null,
			string newMiddleName = null,
			Gender? newGender = null
		);

		/// <summary>
		/// Обновляет пользователей карты
		/// </summary>
		/// <param name="phone">Телефон</param>
		/// <param name="newBirthDate">Новая дата рождения</param>
		/// <param name="newLastName">Новая фамилия</param>
		/// <param name="newFirstName">Новое имя</param>
		/// <param name="newMiddleName">Новое отчество</param>
		/// <param name="newGender">Новый пол</param>
		UserData UpdateUserDataByPhone(
			string phone,
			string newBirthDate = null,
			string newLastName = null,
			string newFirstName = null,
			string newMiddleName = null,
			Gender? newGender = null
		);
		
		/// <summary>
		/// Both identifiers default to null. The result reports whether the tags were added.
		/// </summary>
		bool TryAddTagsToUser(List<string> tagsToAdd, string phone = null,
			string card = null);
		
		/// <summary>
		/// Both identifiers default to null. The result reports whether the tags were removed.
		/// </summary>
		bool TryRemoveTagsFromUser(List<string> tagsToRemove, string phone = null, string card = null);

		/// <summary>
		/// Фиксация посещения гостем карты магазина
		/// </summary>
		/// <param name="phone">Телефон</param>
		void StartCheckInByPhone(string phone);

		/// <summary>
		/// Фиксация посещения гостем карты магазина
		/// </summary>
		/// <param name="card"></param>
		void StartCheckInByCard(string card);

		/// <summary>
		/// Отмена процесса фиксации
		/// </summary>
		/// <param name="phone">Телефон</param>
		void CancelCheckInByPhone(string phone);

		/// <summary>
		/// Отмена процесса фиксации
		/// </summary>
		/// <param name="card">Карта</param>
		void CancelCheckInByCard(string card);
	}
	
	/// <summary>
	/// Валидация
	/// </summary>
	public interface IValidateService
	{
		/// <summary>
		/// Проверяет строку быстрого чекина
		/// </summary>
		/// <param name="scannedCode">Строка быстрого чекина</param>
		bool QuickCheckin(string scannedCode);

		/// <summary>
		/// Проверка телефона
		/// </summary>
		/// <param name="phoneNumber">Номер телефона</param>
		bool Phone(string phoneNumber);

		/// <summary>
		/// Проверка карты лояльности
		/// </summary>
		/// <param name="cardNumber">Номер карты лояльности</param>
		bool Card(string cardNumber);

		/// <summary>
		/// Проверка карты лояльности
		/// </summary>
		/// <param name="cardNumber">Номер карты лояльности</param>
		/// <param name="rangeCountChar">Диапазон количесвта символов. Например: от 1 до 10 - [1-10]. От 1 до 10 и равно 20 - [1-10][20]. Равно 10 - [10]</param>
		bool Card(string cardNumber, string rangeCountChar);
	}
}
