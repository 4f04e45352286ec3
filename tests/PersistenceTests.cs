/*
 * Drives the persistence layer against a live database through the Book and Item model. It covers
 * creating rows across a base and a derived table, loading by id or by AccessMembers lookup,
 * writing all or only named fields, deleting, and reading or setting values by name. Access levels
 * gate each step, and PushLevel lends a higher level for the length of a using block. The
 * fixture's Commit runs each database step with a transaction t, and Query reads stored columns
 * back as strings. The shared collection keeps these tests from running in parallel with
 * QueryTests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Dorvara.Utilities.Database;
using Xunit;
using static DatabaseTests.DatabaseFixture;

namespace DatabaseTests {
	[Collection("database")]
	public class PersistenceTests {
		static readonly CultureInfo en = new CultureInfo("en");

		// A book with every kind of field, by an author made in the same transaction, committed.
		internal static Book NewBook(string code, int pages = 120) {
			// views is set to 7 here yet reads back as 0, because a Never field is left out of
			// writes.
			var book = new Book { code = code, pages = pages, active = true, price = 12.50m, secret = "s-" + code, note = "first", views = 7 };
			book.dateCreate = book.dateLastUpdate = new DateTime(2024, 3, 5, 14, 30, 0);
			book.SetValue("title.color[fr]", "rouge");
			book.SetValue("title.color[en]", "red");
			book.SetValue("name[en]", "The " + code);
			// The author is created first, inside the same transaction, so its Id is already set
			// when the book's row stores it as idAuthor.
			Commit(t => {
				book.author = new Author { nick = "ann" };
				book.author.Create(t);
				book.Create(t);
			});
			return book;
		}

		static SqlParameter Id(PersistentInformation obj) {
			return new SqlParameter("@id", obj.Id);
		}

		[Fact]
		public void CreateWritesTheBaseThenTheDerivedTable() {
			var book = NewBook("alpha");
			Assert.True(book.Id > 0);
			// The base columns land in Items and the columns Book adds land in Books, under the
			// same id; values come back as text, such as True and 12.50.
			Assert.Equal(new[] { "alpha", "120", "True", "12.50" }, Query("SELECT code, pages, active, price FROM Items WHERE id = @id", Id(book)));
			Assert.Equal(new[] { book.author.Id.ToString(), "s-alpha", "0", "first" }, Query("SELECT idAuthor, secret, views, note FROM Books WHERE id = @id", Id(book)));
			// SetValue paths become XML: title holds one element per parameter with a child per
			// culture, and name holds one element per culture.
			Assert.Equal(new[] { "<color><fr xml:lang=\"fr\">rouge</fr><en xml:lang=\"en\">red</en></color>", "<en xml:lang=\"en\">The alpha</en>" },
				Query("SELECT title, name FROM Items WHERE id = @id", Id(book)));
			// A bad pattern stops the create before any row is written.
			string items = Query("SELECT COUNT(*) FROM Items")[0];
			var bad = new Book { code = "Not Valid!", dateCreate = DateTime.UtcNow, dateLastUpdate = DateTime.UtcNow };
			var e = Assert.Throws<FormatException>(() => Commit(t => bad.Create(t)));
			Assert.Equal("code: lower-case letters and digits", e.Message);
			// An Id of -1 marks an object with no row, so the failed create left the book unsaved.
			Assert.Equal(-1, bad.Id);
			Assert.Equal(items, Query("SELECT COUNT(*) FROM Items")[0]);
			// So does a required field left empty.
			Assert.Throws<FormatException>(() => Commit(t => new Author().Create(t)));
		}

		[Fact]
		public void ValidateLoadsByIdOrLookupWithinTheAccessLevel() {
			var made = NewBook("beta");
			var book = new Book(made.Id);
			book.Validate(en);
			Assert.Equal(new object[] { "beta", 120, true, 12.50m, made.dateCreate, made.author.Id, 0, "first" },
				new object[] { book.code, book.pages, book.active, book.price, book.dateCreate, book.author.Id, book.views, book.note });
			// The whole row leaves custom and multilingual values unread, and Admin's field unread at Private level.
			Assert.Null(book.title);
			Assert.Null(book.name);
			Assert.Null(book.secret);
			Assert.Equal(AccessLevel.Private, book.AccessLevel);
			// Named fields: a custom value in its culture or else in English, a multilingual value.
			made.SetValue("name[de]", "Das beta");
			Commit(t => made.DataOut(t, en, "name[de]"));
			book = new Book(made.Id);
			// Only the named fields load: code is not named and stays null, and secret is named
			// but skipped rather than refused at Private level. title.color[de] has no German
			// entry, so it yields the English red.
			book.Validate(en, "pages", "title.color[fr]", "title.color[de]", "name[de]", "secret");
			Assert.Equal(new[] { "120", "rouge", "red", "Das beta", null, null }, new[] { book.GetValue("pages"), book.GetValue("title.color[fr]"),
				book.GetValue("title.color[de]"), book.GetValue("name[de]"), book.code, book.secret });
			// Through AccessMembers: the code finds the id, and the level it grants reads the Admin field.
			book = new Book { code = "beta", codeGrants = AccessLevel.Admin };
			book.Validate(en);
			Assert.Equal(made.Id, book.Id);
			Assert.Equal("s-beta", book.secret);
			// With neither an id nor a code, AccessMembers returns None, so there is nothing to
			// load by.
			Assert.Throws<ReadFailException>(() => new Book().Validate(en));
			Assert.Throws<ObjectNotFoundException>(() => new Book { code = "none" }.Validate(en));
			Assert.Throws<ObjectNotFoundException>(() => new Book(999999).Validate(en));
		}

		[Fact]
		public void DataOutWritesWhatTheConditionsAndLevelsAllow() {
			var book = NewBook("gamma");
			book.pages = 300;
			book.active = false;
			book.price = 99.90m;
			book.views = 55;
			book.note = null;
			book.dateCreate = new DateTime(2020, 1, 1);
			// secret is readable only at Admin level, yet the query below shows it written at
			// Private level: levelRead does not gate writes.
			book.secret = "changed";
			Commit(t => book.DataOut(t, en));
			// Never is never written, NotNull keeps the stored value, dateCreate needs System level.
			Assert.Equal(new[] { "300", "False", "99.90", new DateTime(2024, 3, 5, 14, 30, 0).ToString(), "0", "first", "changed" },
				Query("SELECT pages, active, price, dateCreate, views, note, secret FROM Books JOIN Items ON Items.id = Books.id WHERE Books.id = @id", Id(book)));
			// Named fields only, custom and multilingual values included.
			book.pages = 301;
			// code changes in memory but is not named, so the stored gamma survives.
			book.code = "other";
			book.SetValue("title.color[fr]", "vert");
			book.SetValue("title.size[en]", "big");
			book.SetValue("name[de]", "Das gamma");
			Commit(t => book.DataOut(t, en, "pages", "title.color[fr]", "title.size[en]", "name[de]"));
			// Named custom and multilingual values merge into the stored XML: fr is replaced, size
			// is added and the other entries stay.
			Assert.Equal(new[] { "301", "gamma", "<color><fr xml:lang=\"fr\">vert</fr><en xml:lang=\"en\">red</en></color><size><en xml:lang=\"en\">big</en></size>",
				"<en xml:lang=\"en\">The gamma</en><de xml:lang=\"de\">Das gamma</de>" }, Query("SELECT pages, code, title, name FROM Items WHERE id = @id", Id(book)));
			// A named custom or multilingual value whose whole field is still null is written blank.
			book.title = null;
			book.name = null;
			// Only the named entries are blanked; en and size keep their stored values.
			Commit(t => book.DataOut(t, en, "title.color[fr]", "name[de]"));
			Assert.Equal(new[] { "<color><fr xml:lang=\"fr\"> </fr><en xml:lang=\"en\">red</en></color><size><en xml:lang=\"en\">big</en></size>",
				"<en xml:lang=\"en\">The gamma</en><de xml:lang=\"de\"> </de>" }, Query("SELECT title, name FROM Items WHERE id = @id", Id(book)));
			// Formats are checked first; a reader's level or an empty object cannot write.
			book.code = "Bad!";
			Assert.Throws<FormatException>(() => Commit(t => book.DataOut(t, en, "code")));
			// Id2Obj at Public level yields a reader, and a reader is refused the write.
			Assert.Throws<WriteFailException>(() => Commit(t => PersistentInformation.Id2Obj<Book>(AccessLevel.Public, book.Id.ToString())[0].DataOut(t, en)));
			Assert.Throws<WriteFailException>(() => Commit(t => new Book().DataOut(t, en)));
			// MarkUpdated stamps the time of day at the minute; the level is as before.
			Commit(t => book.MarkUpdated(t));
			Assert.Equal(AccessLevel.Private, book.AccessLevel);
			Assert.Throws<DeleteFailException>(() => Commit(t => book.Delete(t)));
			Assert.InRange(book.DateLastUpdated(), DateTime.UtcNow.AddMinutes(-2), DateTime.UtcNow.AddMinutes(2));
			// An id with no row yields the default DateTime rather than an exception.
			Assert.Equal(new DateTime(), new Item(999999).DateLastUpdated());
			// Author declares only nick, and marking it updated throws.
			Assert.Throws<ApplicationException>(() => Commit(t => book.author.MarkUpdated(t)));
			// The change tracker tells when the named texts last changed.
			DateTime changed = DateTime.MinValue;
			// title is one of the fields named by the ChangeTracker on TextsChanged, so changed
			// receives that property's value, the in-memory dateLastUpdate. pages is not named, so
			// that call returns false.
			Assert.True(book.LastUpdate(Functions.Decode("title.color", en), ref changed));
			Assert.Equal(book.dateLastUpdate, changed);
			Assert.False(book.LastUpdate(Functions.Decode("pages", en), ref changed));
		}

		/// <summary>
		/// The type parameter is never used inside the class; it only makes each construction a
		/// distinct class with its own persistent field.
		/// </summary>
		class FirstUsedAtOnce<T> : PersistentInformation {
			[Persistent(pattern = "^[a-z]+$")] public string word;
		}

		[Fact]
		public void TypesFirstUsedByManyThreadsAtOnce() {
			// Each round's type is new to the process, and four threads first use it at once.
			foreach (Type arg in typeof(int).Assembly.GetExportedTypes().Where(t => t.IsValueType && !t.IsGenericType).Take(40)) {
				var type = typeof(FirstUsedAtOnce<>).MakeGenericType(arg);
				// The barrier releases all four tasks together, so their first Validate calls
				// overlap. LongRunning gives each task its own thread, so the waiting tasks do not
				// hold up the thread pool.
				var start = new Barrier(4);
				Task.WaitAll(Enumerable.Range(0, 4).Select(i => Task.Factory.StartNew(() => {
					start.SignalAndWait();
					((PersistentInformation)Activator.CreateInstance(type)).Validate();
				}, TaskCreationOptions.LongRunning)).ToArray());
			}
		}

		[Fact]
		public void DeleteNeedsAdminAndEmptiesEveryTable() {
			var book = NewBook("delta");
			// The id is kept because Delete resets book.Id to -1, while the row counts below need
			// the old value.
			int id = book.Id;
			Assert.Throws<DeleteFailException>(() => Commit(t => book.Delete(t)));
			using (new PersistentInformation.PushLevel(book, AccessLevel.Admin))
				Commit(t => book.Delete(t));
			Assert.Equal(-1, book.Id);
			Assert.Equal(new[] { "0", "0" }, Query("SELECT (SELECT COUNT(*) FROM Items WHERE id = @id), (SELECT COUNT(*) FROM Books WHERE id = @id)", new SqlParameter("@id", id)));
		}

		[Fact]
		public void ValuesByNameOnBaseAndDerivedFields() {
			var book = new Book();
			// SetValue parses text by field type: TRUE becomes true, $12.50 becomes a decimal, and
			// 7 becomes an Author reference holding only that id.
			book.SetValue("code", "abc");
			book.SetValue("pages", "42");
			book.SetValue("active", "TRUE");
			book.SetValue("dateCreate", "2024-03-05 14:30");
			book.SetValue("price", "$12.50");
			book.SetValue("author", "7");
			book.SetValue("title.color[fr]", "bleu");
			book.SetValue("name[de]", "Name");
			book.SetValue("note", "n");
			Assert.Equal(new object[] { "abc", 42, true, new DateTime(2024, 3, 5, 14, 30, 0), 12.50m, 7, "n" },
				new object[] { book.code, book.pages, book.active, book.dateCreate, book.price, book.author.Id, book.note });
			// GetValue formats values back: dates with a month-name pattern, decimals as currency,
			// references as their id, and label through its DataAccess property, here abc/42.
			Assert.Equal(new[] { "abc", "42", "True", new DateTime(2024, 3, 5, 14, 30, 0).ToString("MMM dd yyyy, hh:mm tt"), 12.50m.ToString("C"), "7", "bleu", "Name", "abc/42", "-1", "Private" },
				new[] { "code", "pages", "active", "dateCreate", "price", "author", "title.color[fr]", "name[de]", "label", "id", "accessLevel" }.Select(book.GetValue));
			Assert.Null(book.GetValue("title.color[en]"));
			Assert.Null(book.GetValue("missing"));
			// Text other than a true value, such as yes, sets false, and a null author makes
			// GetValue report -1.
			book.SetValue("active", "yes");
			book.SetValue("author", null);
			Assert.Equal(new object[] { false, null, "-1" }, new object[] { book.active, book.author, book.GetValue("author") });
			Assert.Throws<FormatException>(() => book.SetValue("author", "x"));
			Assert.Throws<ApplicationException>(() => book.SetValue("missing", "x"));
			// With false as the last argument, an unknown name is passed over instead of raising.
			book.SetValue("missing", "x", en, false);
			// Param sets a reference to another persistent object, and only that.
			var author = new Author();
			book.Param("author", author);
			Assert.Same(author, book.author);
			Assert.Contains("is not a database object", Assert.Throws<ApplicationException>(() => book.Param("code", author)).Message);
			Assert.Contains("not found", Assert.Throws<ApplicationException>(() => book.Param("missing", author)).Message);
			// Validate() checks every format in memory; a list checks only the fields it names.
			book.Validate();
			book.code = "Not Valid!";
			Assert.Throws<FormatException>(() => book.Validate());
			// Only the named pages field is checked, so the bad code goes unnoticed.
			book.Validate(false, Functions.Decode(new[] { "pages" }, en));
			Assert.Throws<FormatException>(() => book.Validate(false, Functions.Decode(new[] { "code" }, en)));
			// A null code is not matched against the pattern, so Validate passes again.
			book.code = null;
			book.Validate();
		}

		[Fact]
		public void ReadingNeedsTheFieldsLevel() {
			var book = new Book();
			var prms = new Dictionary<ParamSpecifier, string>();
			var specs = Functions.Decode(new[] { "id", "code", "author", "name[de]", "label" }, en);
			// PrepareForReading fills prms with one select expression per spec, aliased
			// field__culture. id stays bare, and label, a computed property, goes unqualified.
			book.PrepareForReading(AccessLevel.Public, false, "Items", prms, specs);
			Assert.Equal(new[] { "Items.id", "Items.code AS code__en", "Items.idAuthor AS idAuthor__en",
				"Items.name.value('if((/de)[1]) then (/de)[1] else (/en)[1]','varchar(512)') AS name__de", "label AS label__en" }, specs.Select(ps => prms[ps]));
			// The reference field's spec is renamed to its column, idAuthor.
			Assert.Equal("idAuthor", specs[2].FieldName);
			// secret needs Admin level, so asking for it at Private level is refused.
			Assert.Throws<AccessException>(() => book.PrepareForReading(AccessLevel.Private, true, null, prms, Functions.Decode("secret", en)));
			Assert.Throws<ApplicationException>(() => book.PrepareForReading(AccessLevel.Admin, true, null, prms, Functions.Decode("label", en)));
			// PushLevel lends a level for a using block; RequiredLevel compares with it.
			book.RequiredLevel(AccessLevel.Private);
			Assert.Throws<AccessException>(() => book.RequiredLevel(AccessLevel.Admin));
			using (new PersistentInformation.PushLevel(book, AccessLevel.Admin))
				book.RequiredLevel(AccessLevel.Admin);
			Assert.Equal(AccessLevel.Private, book.AccessLevel);
		}
	}
}
