// Stand-in for the maker's SailPlay API client (Clients.SailPlay): the enums, parameters, models, response contents
// and client interfaces this plugin calls. The clients themselves answer from the in-memory SailPlay in Store.cs.
using System;
using System.Collections.Generic;
using Clients.SailPlay.Base;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Models;
using Clients.SailPlay.Params;
using Clients.SailPlay.ResponceContent;
using RestSharp;

namespace Clients.SailPlay.Enums
{
	/// <summary>SailPlay's answer status; the client's three spellings of success are one value.</summary>
	public enum ResponceStatus
	{
		Ok = 0,
		OK = Ok,
		Success = Ok,
		Error = 1
	}

	public enum Gender { }
}

namespace Clients.SailPlay.Params
{
	/// <summary>How a SailPlay user is named in a request.</summary>
	public enum UserIdParam
	{
		PhoneNumber,
		CardNumber
	}

	public enum CalcParam
	{
		Purchase,
		Coupons,
		ClientCard,
		ClientId,
		Attributes,
		Debug
	}

	public enum CreatePurchaseParam
	{
		PurchaseNumber,
		Cart,
		Coupons,
		points,
		Attributes,
		Debug
	}
}

namespace Clients.SailPlay.Base
{
	public class BaseResponceContent
	{
		public ResponceStatus Status { get; set; }
		public string Message { get; set; }
	}
}

namespace Clients.SailPlay.Models
{
	public class SailPlayConfig
	{
		public string Server { get; set; }
		public string PinCode { get; set; }
		public string StoreDepartmentId { get; set; }
		public string StoreDepartmentKey { get; set; }
	}

	/// <summary>A position of a purchase's cart: the product's SKU, its price and quantity.</summary>
	public class CartPosition
	{
		public int Num { get; set; }
		public string Sku { get; set; }
		public decimal Price { get; set; }
		public decimal Quantity { get; set; }
	}

	public class MarketingAction
	{
		public int Id { get; set; }
		public string Name { get; set; }
		public string Alias { get; set; }
		public string Description { get; set; }
	}

	public class Promocode
	{
		public string Number { get; set; }
		public bool CanBeApplied { get; set; }
		public List<MarketingAction> PossibleMarketingAction { get; set; } = new List<MarketingAction>();
	}

	public class PurchaseHistoryItem
	{
		public string OrderNum { get; set; }
		public DateTime Date { get; set; }
		public decimal Price { get; set; }
		public decimal PointsAccrued { get; set; }
		public decimal PointsSpent { get; set; }
	}

	/// <summary>A SailPlay user; two answers about the same guest (card and phone) are equal.</summary>
	public class UserData : BaseResponceContent
	{
		/// <summary>The user's card number.</summary>
		public string OriginUserId { get; set; }
		public string Phone { get; set; }
		public string FirstName { get; set; }
		public string MiddleName { get; set; }
		public string LastName { get; set; }
		public string Email { get; set; }
		public string BirthDate { get; set; }
		public Gender? Gender { get; set; }
		public decimal Points { get; set; }
		public List<string> Tags { get; set; } = new List<string>();
		public string[] RecommendationProducts { get; set; } = new string[0];
		public string[] FavoriteProducts { get; set; } = new string[0];
		public string[] BonusProducts { get; set; } = new string[0];
		public string[] Privileges { get; set; } = new string[0];
		public List<PurchaseHistoryItem> History { get; set; } = new List<PurchaseHistoryItem>();

		public override bool Equals(object obj) =>
			obj is UserData other && other.Status == Status && other.OriginUserId == OriginUserId && other.Phone == Phone;

		public override int GetHashCode() => (OriginUserId, Phone).GetHashCode();

		public static bool operator ==(UserData left, UserData right) => left is null ? right is null : left.Equals(right);

		public static bool operator !=(UserData left, UserData right) => !(left == right);
	}
}

namespace Clients.SailPlay.ResponceContent
{
	public class CalcPosition
	{
		/// <summary>The position's price before SailPlay's discount.</summary>
		public decimal Price { get; set; }
		public decimal NewPrice { get; set; }
	}

	public class CalcCart
	{
		public List<CalcPosition> Positions { get; set; } = new List<CalcPosition>();
		/// <summary>Points the purchase will accrue.</summary>
		public decimal TotalPoints { get; set; }
		/// <summary>The most points the user may spend on the purchase.</summary>
		public double TotalDiscountPointsMaxForUser { get; set; }
	}

	public class CalcData : BaseResponceContent
	{
		public bool TechnicalBreak { get; set; }
		public CalcCart Cart { get; set; }
	}

	public class PurchaseResponceContent : BaseResponceContent { }

	public class DeletedPurchaseResponceContent : BaseResponceContent { }

	public class PromocodesResponceContent : BaseResponceContent
	{
		public List<Promocode> Promocodes { get; set; } = new List<Promocode>();
	}

	public class LoginResponceContent : BaseResponceContent { }

	public class TagsResponceContent : BaseResponceContent
	{
		public List<string> Tags { get; set; } = new List<string>();
	}
}

namespace Clients.SailPlay.Interfaces
{
	public interface ILoginClient
	{
		RestResponse<LoginResponceContent> Login();
	}

	public interface IPurchaseClient
	{
		/// <summary>Prices, discounts and points SailPlay would give the purchase.</summary>
		RestResponse<CalcData> Calc(Dictionary<CalcParam, object> parameters, int? requestTimeout = null);

		RestResponse<PurchaseResponceContent> CreatePurchase(Dictionary<CreatePurchaseParam, object> parameters, KeyValuePair<UserIdParam, object> user);

		RestResponse<DeletedPurchaseResponceContent> DeletePurchase(string orderNum);
	}

	public interface IPromocodeClient
	{
		RestResponse<PromocodesResponceContent> SearchPromocode(string promocode, KeyValuePair<UserIdParam, object> user);

		RestResponse<PromocodesResponceContent> GetPromocodesForUser(KeyValuePair<UserIdParam, object> user);
	}

	/// <summary>SailPlay's basket: the menu's categories and products by SKU.</summary>
	public interface IBasketClient
	{
		RestResponse<BaseResponceContent> AddCategory(string name, string sku, string parentSku);

		RestResponse<BaseResponceContent> AddProduct(string name, string sku, string categorySku);

		RestResponse<BaseResponceContent> EditProduct(string name, string sku, string categorySku);
	}

	public interface IUsersClient
	{
		RestResponse<UserData> Info(KeyValuePair<UserIdParam, object> user);

		RestResponse<UserData> Add(string phone, string card);

		RestResponse<UserData> Update(KeyValuePair<UserIdParam, object> user, string newCard = null, string birthDate = null,
			string lastName = null, string firstName = null, string middleName = null, Gender? gender = null);

		RestResponse<BaseResponceContent> AddTags(KeyValuePair<UserIdParam, object> user, IEnumerable<string> tags);

		RestResponse<BaseResponceContent> RemoveTags(KeyValuePair<UserIdParam, object> user, IEnumerable<string> tags);

		RestResponse<BaseResponceContent> StartCheckIn(KeyValuePair<UserIdParam, object> user);

		RestResponse<BaseResponceContent> CancelCheckIn(KeyValuePair<UserIdParam, object> user);
	}

	public interface ITagsClient
	{
		RestResponse<TagsResponceContent> GetCategoryTags(string categoryName);
	}
}
