using System;
using System.Globalization;
using System.Collections.Generic;

namespace Dorvara.Utilities.Database
{
	public class SearchResult
	{
		public SearchResult(String[] fields, String[] strParams)
		{
			Fields = fields;
			// Fields holds every result's values back to back, one per entry in strParams, so 12
			// fields with 3 params gives 4 results. An empty strParams throws
			// DivideByZeroException.
			ResultCount = fields.Length / strParams.Length;
		}
		public SearchResult(String[] fields, int numResults)
		{
			Fields = fields;
			ResultCount = numResults;
		}
		public String[] Fields { get; set; }
		public int ResultCount { get; set; }
	}
	public class SearchContext
	{
		public SearchContext(String keywords, String sortBy, int rangeMin, int rangeMax, int idCategory,
			String strFields, String language)
		{
			Set(keywords, sortBy, rangeMin, rangeMax, idCategory, strFields,
				language == null ? (CultureInfo)null : new CultureInfo(language));
		}
		public SearchContext(String keywords, String sortBy, int rangeMin, int rangeMax, int idCategory,
			String strFields, CultureInfo language)
		{
			Set(keywords, sortBy, rangeMin, rangeMax, idCategory, strFields, language);
		}
		private void Set(String keywords, String orderBy, int rangeMin, int rangeMax, int idCategory,
			String strFields, CultureInfo language)
		{
			SortDescending = false;
			Keywords = keywords;
			// A null sort field becomes an empty string, so OrderByField is never null.
			OrderByField = orderBy == null ? String.Empty : orderBy;
			StartIndex = rangeMin;
			EndIndex = rangeMax;
			CategoryId = idCategory;
			// With no culture given, "en" is used.
			Culture = language == null ? new CultureInfo("en") : language;
			Fields = new Dictionary<string,string>();
			// strFields has the form "name:value,name:value". An entry without a colon throws.
			// Anything after a second colon is dropped, so "a:b:c" maps a to b. A repeated name
			// makes Dictionary.Add throw.
			if (strFields != null && strFields != string.Empty)
			{
				string[] parts = strFields.Split(',');

				foreach (string field in parts)
				{
					string[] fieldToSearch = field.Split(':');

					if (fieldToSearch.Length > 1)
					{
						Fields.Add(fieldToSearch[0], fieldToSearch[1]);
					}
					else
					{
						throw new ApplicationException(field + " is not a valid field specifier (in " + strFields + ")");
					}


				}
			}
		}
		public CultureInfo Culture { get; private set; }
		public String Keywords { get; private set; }
		public String OrderByField { get; private set; }
		public bool SortDescending { get; set; }

		public int StartIndex { get; private set; }
		public int EndIndex { get; private set; }
		public int CategoryId { get; private set; }
		public Dictionary<String, String> Fields { get; private set; }
	}
	public class ParamSpecifier
	{
		public ParamSpecifier()
		{
		}
		public ParamSpecifier(string field, string param, System.Globalization.CultureInfo culture)
		{
			FieldName = field;
			ParameterName = param;
			Culture = culture;
		}
		public string FieldName { get; set; }
		public string ParameterName { get; set; }
		public System.Globalization.CultureInfo Culture { get; set; }
	}
}
