/*
 * Wraps the SailPlay users, tags and promocode clients behind one guest-facing service. Each call
 * names the guest by a phone or card pair and unwraps the REST response to its data. A user counts
 * as found only when its status is Ok; otherwise most read methods return null instead of
 * throwing. The card and phone overloads send their own info request and then share one mapping
 * helper. Points history turns each purchase into up to two rows: accrued 50 and spent 20 give +50
 * and -20, and a zero amount gives no row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Interfaces;
using Clients.SailPlay.Models;
using Clients.SailPlay.Params;
using LazyCache;
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Plugin.App.Models.SailPlay;
using RestSharp;

namespace Plugin.App.Services.SailPlay;

/// <inheritdoc cref="ISailPlayUserService"/>
public sealed class SailPlayUserService : ISailPlayUserService
{
	/// <summary>
	/// The user, tag and promocode clients hold the SailPlay calls; the cache here stores only the
	/// category tag lists.
	/// </summary>
	private readonly IUsersClient _usersClient;
	private readonly ITagsClient _tagsClient;
	private readonly IPromocodeClient _promocodeClient;
	private readonly IAppCache _appCache;

	/// <inheritdoc cref="ISailPlayUserService"/>
	public SailPlayUserService(IUsersClient usersClient, ITagsClient tagsClient, IPromocodeClient promocodeClient, IAppCache appCache)
	{
		_usersClient = usersClient;
		_tagsClient = tagsClient;
		_promocodeClient = promocodeClient;
		_appCache = appCache;
	}

	/// <inheritdoc />
	public UserData CreateGuest(string phone, string card) => Data(_usersClient.Add(phone, card));

	/// <inheritdoc />
	public UserData CreateNewCard(string phone, string newCard) => Data(_usersClient.Update(ByPhone(phone), newCard));

	/// <inheritdoc />
	public ActionsBalance GetActionsBalance(string card) => Balance(GetUserData(card));

	/// <inheritdoc />
	public ActionsBalance GetActionsBalanceByPhone(string phone) => Balance(GetUserDataByPhone(phone));

	/// <inheritdoc />
	public string[] GetBonusProducts(string card) => Found(GetUserData(card))?.BonusProducts;

	/// <inheritdoc />
	public string[] GetBonusProductsByPhone(string phone) => Found(GetUserDataByPhone(phone))?.BonusProducts;

	/// <inheritdoc />
	public string[] GetFavoriteProducts(string card) => Found(GetUserData(card))?.FavoriteProducts;

	/// <inheritdoc />
	public string[] GetFavoriteProductsByPhone(string phone) => Found(GetUserDataByPhone(phone))?.FavoriteProducts;

	/// <inheritdoc />
	public string[] GetRecommendationProducts(string card) => Found(GetUserData(card))?.RecommendationProducts;

	/// <inheritdoc />
	public string[] GetRecommendationProductsByPhone(string phone) => Found(GetUserDataByPhone(phone))?.RecommendationProducts;

	/// <inheritdoc />
	public OrderHistoryRow[] GetOrdersHistory(string card) => GetOrdersHistory(GetUserData(card));

	/// <inheritdoc />
	public OrderHistoryRow[] GetOrdersHistoryByPhone(string phone) => GetOrdersHistory(GetUserDataByPhone(phone));

	/// <inheritdoc />
	public OrderHistoryRow[] GetOrdersHistory(UserData user) =>
		Found(user)?.History.Select(item => new OrderHistoryRow { OrderNum = item.OrderNum, Date = item.Date, Price = item.Price }).ToArray();

	/// <inheritdoc />
	public PointsHistoryRow[] GetPointsHistory(string card) => GetPointsHistory(GetUserData(card));

	/// <inheritdoc />
	public PointsHistoryRow[] GetPointsHistoryByPhone(string phone) => GetPointsHistory(GetUserDataByPhone(phone));

	/// <inheritdoc />
	public PointsHistoryRow[] GetPointsHistory(UserData user) =>
		Found(user)?.History
			.SelectMany(item => new[] { item.PointsAccrued, -item.PointsSpent }
				.Where(points => points != 0)
				.Select(points => new PointsHistoryRow { OrderNum = item.OrderNum, Date = item.Date, Points = points }))
			.ToArray();

	/// <inheritdoc />
	public MarketingAction[] GetPersonalActions(UserData user) => Found(user) is null ? null : PersonalActions(UserId(user.Phone, user.OriginUserId));

	/// <inheritdoc />
	public MarketingAction[] GetPersonalActions(string card) => PersonalActions(ByCard(card));

	/// <inheritdoc />
	public MarketingAction[] GetPersonalActionsByPhone(string phone) => PersonalActions(ByPhone(phone));

	/// <inheritdoc />
	public List<TagModel> GetTags(string card, List<TagModel> tags = null) => UserTags(GetUserData(card), tags);

	/// <inheritdoc />
	public List<TagModel> GetTagsByPhone(string phone, List<TagModel> tags = null) => UserTags(GetUserDataByPhone(phone), tags);

	/// <inheritdoc />
	public List<TagModel> GetCategoryTags(TagCategoryName categoryName, bool refreshCache = false)
	{
		// There is one cache entry per category, such as "SailPlay tags Manual", so each category
		// expires and refreshes on its own.
		var key = $"SailPlay tags {categoryName}";

		// Removing the entry first makes the GetOrAdd below call the tags client again instead of
		// returning the cached list.
		if (refreshCache)
			_appCache.Remove(key);

		// This overload passes the cache entry to the factory, so the factory can set that entry's
		// expiry.
		return _appCache.GetOrAdd(key, entry =>
		{
			var tags = Data(_tagsClient.GetCategoryTags(categoryName.ToString()));

			// A missing or non-Ok response returns null to this caller.
			if (tags is null || tags.Status != ResponceStatus.Ok)
			{
				// The entry expires at once, so the null is not served from the cache and the next
				// call asks SailPlay again.
				entry.AbsoluteExpiration = DateTimeOffset.Now;
				return null;
			}

			// Each tag string becomes a model stamped with the requested category, so tags from
			// different categories can still be told apart once merged.
			return tags.Tags.Select(tag => new TagModel { TagValue = tag, TagCategory = categoryName }).ToList();
		});
	}

	/// <inheritdoc />
	public UserData GetUserData(string card) => Data(_usersClient.Info(ByCard(card)));

	/// <inheritdoc />
	public UserData GetUserDataByPhone(string phone) => Data(_usersClient.Info(ByPhone(phone)));

	/// <inheritdoc />
	public UserPrivilegeItem[] GetUserPrivileges(string card) => Privileges(GetUserData(card));

	/// <inheritdoc />
	public UserPrivilegeItem[] GetUserPrivilegesByPhone(string phone) => Privileges(GetUserDataByPhone(phone));

	/// <inheritdoc />
	public UserData UpdateUserData(string card, string newBirthDate = null, string newLastName = null, string newFirstName = null,
		string newMiddleName = null, Gender? newGender = null) =>
		Data(_usersClient.Update(ByCard(card), null, newBirthDate, newLastName, newFirstName, newMiddleName, newGender));

	/// <inheritdoc />
	public UserData UpdateUserDataByPhone(string phone, string newBirthDate = null, string newLastName = null, string newFirstName = null,
		string newMiddleName = null, Gender? newGender = null) =>
		Data(_usersClient.Update(ByPhone(phone), null, newBirthDate, newLastName, newFirstName, newMiddleName, newGender));

	/// <inheritdoc />
	public bool TryAddTagsToUser(List<string> tagsToAdd, string phone = null, string card = null) =>
		Data(_usersClient.AddTags(UserId(phone, card), tagsToAdd))?.Status == ResponceStatus.Ok;

	/// <inheritdoc />
	public bool TryRemoveTagsFromUser(List<string> tagsToRemove, string phone = null, string card = null) =>
		Data(_usersClient.RemoveTags(UserId(phone, card), tagsToRemove))?.Status == ResponceStatus.Ok;

	/// <inheritdoc />
	public void StartCheckInByPhone(string phone) => Data(_usersClient.StartCheckIn(ByPhone(phone)));

	/// <inheritdoc />
	public void StartCheckInByCard(string card) => Data(_usersClient.StartCheckIn(ByCard(card)));

	/// <inheritdoc />
	public void CancelCheckInByPhone(string phone) => Data(_usersClient.CancelCheckIn(ByPhone(phone)));

	/// <inheritdoc />
	public void CancelCheckInByCard(string card) => Data(_usersClient.CancelCheckIn(ByCard(card)));

	/// <summary>
	/// This is the identifier pair passed to the client calls; the enum key tells SailPlay which
	/// kind of value follows.
	/// </summary>
	private static KeyValuePair<UserIdParam, object> ByPhone(string phone) => new(UserIdParam.PhoneNumber, phone);

	private static KeyValuePair<UserIdParam, object> ByCard(string card) => new(UserIdParam.CardNumber, card);

	/// <summary>
	/// A non-empty phone always wins. The card is used only when the phone is null or empty, so
	/// passing both looks the guest up by phone.
	/// </summary>
	private static KeyValuePair<UserIdParam, object> UserId(string phone, string card) => string.IsNullOrEmpty(phone) ? ByCard(card) : ByPhone(phone);

	/// <summary>
	/// This is the one "found" test: a null user and a user with any status other than Ok are both
	/// treated as not found.
	/// </summary>
	private static UserData Found(UserData user) => user is not null && user.Status == ResponceStatus.Ok ? user : null;

	/// <summary>
	/// Only the points figure is copied out of the user data.
	/// </summary>
	private static ActionsBalance Balance(UserData user) => Found(user) is null ? null : new ActionsBalance { Points = user.Points };

	private static UserPrivilegeItem[] Privileges(UserData user) =>
		Found(user)?.Privileges.Select(privilege => new UserPrivilegeItem { Name = privilege }).ToArray();

	/// <summary>
	/// Gathers the possible marketing actions from all of the guest's promocodes and keeps the
	/// first action for each Id. Two promocodes both offering action 7 give one entry. A null
	/// response gives null.
	/// </summary>
	private MarketingAction[] PersonalActions(KeyValuePair<UserIdParam, object> userId) =>
		Data(_promocodeClient.GetPromocodesForUser(userId))?.Promocodes
			.SelectMany(promocode => promocode.PossibleMarketingAction)
			.GroupBy(action => action.Id)
			.Select(group => group.First())
			.ToArray();

	/// <summary>Теги гостя из списка tags (по умолчанию — из категорий Visible и Manual)</summary>
	private List<TagModel> UserTags(UserData user, List<TagModel> tags)
	{
		// A null result means not found. This differs from an empty list, which means the guest
		// has none of the candidate tags.
		if (Found(user) is null)
			return null;

		// Tags passed in by the caller skip the cache. By default the Visible and Manual
		// categories are fetched, and a failed category counts as empty instead of making the
		// whole result null.
		tags ??= (GetCategoryTags(TagCategoryName.Visible) ?? new List<TagModel>())
			.Concat(GetCategoryTags(TagCategoryName.Manual) ?? new List<TagModel>())
			.ToList();

		// Matching is by exact tag value against the user's tags. The order follows the candidate
		// list, so by default Visible tags come before Manual ones.
		return tags.Where(tag => user.Tags.Contains(tag.TagValue)).ToList();
	}

	/// <summary>
	/// A null response, or one with no deserialized data, yields null; the helpers above treat that
	/// as not found.
	/// </summary>
	private static T Data<T>(RestResponse<T> response) where T : class => response?.Data;
}
