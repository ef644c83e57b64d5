/*
 * Finds products by string identifier and provides a string-to-Guid product dictionary.
 */
using Resto.Front.Api.Data.Assortment;
using System;
using System.Collections.Generic;

namespace Plugin.App.Interfaces
{
	public interface IProductService
	{
		
		IProduct GetProductByIdentifier(string identifier);

		Dictionary<string, Guid> GetOrAddProductsDictionary();

	}
}
