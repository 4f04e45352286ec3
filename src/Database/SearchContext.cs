/*
 * Builds search parameters that stay fixed after construction, except for SortDescending. Both
 * constructors pass everything to Set, which fills in defaults and parses the field list into a
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Dorvara.Utilities.Database
{
	public class SearchContext
	{
		public SearchContext(String keywords, String sortBy, int rangeMin, int rangeMax, int idCategory,
			String strFields, String language)
		{
			// The language name becomes a CultureInfo here, so an unknown name throws before Set
			// runs. A null name is passed on as null and gets the default in Set.
			Set(keywords, sortBy, rangeMin, rangeMax, idCategory, strFields, language != null ? new CultureInfo(language) : null);
		}

		public SearchContext(String keywords, String sortBy, int rangeMin, int rangeMax, int idCategory,
			String strFields, CultureInfo language)
		{
			Set(keywords, sortBy, rangeMin, rangeMax, idCategory, strFields, language);
		}

		private void Set(String keywords, String orderBy, int rangeMin, int rangeMax, int idCategory, String strFields, CultureInfo language)
		{
			SortDescending = false;

			Keywords = keywords;
			OrderByField = orderBy != null ? orderBy : String.Empty;

			StartIndex = rangeMin;
			EndIndex = rangeMax;

			CategoryId = idCategory;

			// Si ha sido especificado, lo aplicamos; de lo contrario, dejamos inglés como valor por defecto
			Culture = language == null ? new CultureInfo("en") : language;

			Fields = new Dictionary<string,string>();
			if (strFields != null && strFields != String.Empty)
			{
				// The field string is read as comma-separated name:value pairs, so
				// "title:t,body:b" gives title→t and body→b. In "a:b:c" only a→b is kept, and a
				// repeated name makes Dictionary.Add throw.
				String[] arrStrings = strFields.Split(',');

				foreach (String arrValue in arrStrings)
				{
					String[] arrFields = arrValue.Split(':');

					if (arrFields.Length > 1)
					{
						Fields.Add(arrFields[0], arrFields[1]);
					}
					else
					{
						String strMessage = arrValue + " is not a valid field specifier (in " + strFields + ")";
						throw new ApplicationException(strMessage);
					}
				}
			}
		}

		public CultureInfo Culture { get; private set; }
		public String Keywords { get; private set; }
		public String OrderByField { get; private set; }
		public bool SortDescending { get; set; }
		public int StartIndex { get; private set; }
		public int EndIndex	{ get; private set; }
		public int CategoryId	{ get; private set; }
		public Dictionary<String, String> Fields { get; private set; }
	}
}
