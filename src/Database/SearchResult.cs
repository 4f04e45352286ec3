/*
 * Holds a flat array of field values and a result count. With 6 values and 3 parameters, the first
 * constructor gives a count of 2.
 */
namespace Dorvara.Utilities.Database
{
	public class SearchResult
	{
		public SearchResult(string[] fields, string[] strParams)
		{
			Fields = fields;
			ResultCount = fields.Length / strParams.Length;
		}

		public SearchResult(string[] fields, int numResults)
		{
			Fields = fields;
			ResultCount = numResults;
		}

		public string[] Fields { get; set; }
		public int ResultCount { get; set; }
	}
}
