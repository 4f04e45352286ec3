using System;
using System.Data.SqlClient;
using Dorvara.Utilities.Database;

namespace DatabaseTests {
	// What a user of the library declares: a referenced class, a base class and a class derived from it.
	[PersistentClass(tableName = "Authors")]
	public class Author : PersistentInformation {
		[Persistent(required = true)] public string nick;
	}

	[PersistentClass(tableName = "Items")]
	public class Item : PersistentInformation {
		[Persistent(pattern = "^[a-z0-9]+$", patternErrorMessage = "code: lower-case letters and digits")] public string code;
		[Persistent] public int pages;
		[Persistent] public bool active;
		[Persistent] public DateTime dateCreate;
		[Persistent] public DateTime dateLastUpdate;
		[Persistent] public decimal price;
		[Persistent] public CustomParameters title;
		[Persistent] public MultiCultureParameter name;
		// Set by a test to load the item by its code, with the level the code grants.
		public AccessLevel codeGrants = AccessLevel.None;

		public Item() { }
		public Item(int id) : base(id, null) { }

		[ChangeTracker("name", "title")]
		public DateTime TextsChanged { get { return dateLastUpdate; } }

		protected override AccessLevel AccessMembers(ref Tuple<string, string>[] pairs) {
			if (code == null)
				return AccessLevel.None;
			pairs = new[] { Tuple.Create("code", code) };
			return codeGrants;
		}
	}

	[PersistentClass(tableName = "Books", isBase = false)]
	public class Book : Item {
		[Persistent] public Author author;
		[Persistent(levelRead = AccessLevel.Admin)] public string secret;
		[Persistent(writeCondition = WriteCondition.Never)] public int views;
		[Persistent(writeCondition = WriteCondition.NotNull)] public string note;

		public Book() { }
		public Book(int id) : base(id) { }

		[DataAccess(Name = "label")]
		public string Label { get { return code + "/" + pages; } }

		// The ids and codes of the items with as many pages as this one.
		[DataAccess]
		public SearchResult SamePages(SearchContext sc, string[] fields) {
			return Functions.Select<Book>(new SqlConnection(Functions.ConnectionString), AccessLevel.Public, "Items",
				Functions.Decode(fields, sc.Culture), "WHERE pages = @pages", new SqlParameter("@pages", pages));
		}
	}
}
