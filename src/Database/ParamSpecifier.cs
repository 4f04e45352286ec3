/*
 * Holds a field name, a parameter name and a culture, set together by the three-argument
 * constructor or one at a time through the properties.
 */
using System;
using System.Globalization;

namespace Dorvara.Utilities.Database
{
	public class ParamSpecifier
	{
		public ParamSpecifier()
		{
		}

		public ParamSpecifier(String field, String param, CultureInfo culture)
		{
			FieldName = field;
			ParameterName = param;
			Culture = culture;
		}

		public string FieldName { get; set; }
		public string ParameterName { get; set; }
		public CultureInfo Culture { get; set; }
	}
}
