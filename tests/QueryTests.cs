/*
 * Covers the query side of the persistence library on a live database. It turns ids, flat value
 * lists and query rows into Book objects, runs Select with and without paging, and exercises the
 * array and stored-procedure helpers, Exists, and backup and restore. Books commits fixture rows
 * in one transaction and returns their ids as strings. Connection and Command build a fresh,
 * unopened connection for each call, and xUnit hands in the shared DatabaseFixture, whose Dir
 * holds the backup files.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using Dorvara.Utilities.Database;
using Xunit;
using static DatabaseTests.DatabaseFixture;

namespace DatabaseTests {
	[Collection("database")]
	public class QueryTests {
		static readonly CultureInfo en = new CultureInfo("en");
		readonly DatabaseFixture fixture;

		public QueryTests(DatabaseFixture fixture) {
			this.fixture = fixture;
		}

		// Books with the given codes and page counts, committed; their ids.
		static string[] Books(params object[] codesAndPages) {
			// Arguments come in code, page-count pairs, so a trailing odd argument is ignored;
			// each book's dateLastUpdate lies one day after the previous book's.
			var ids = new string[codesAndPages.Length / 2];
			Commit(t => {
				for (int i = 0; i < ids.Length; i++) {
					var book = new Book { code = (string)codesAndPages[2 * i], pages = (int)codesAndPages[2 * i + 1], dateCreate = DateTime.UtcNow };
					book.dateLastUpdate = new DateTime(2024, 1, 1).AddDays(i);
					book.SetValue("name[de]", "Das " + book.code);
					book.Create(t);
					ids[i] = book.Id.ToString();
				}
			});
			return ids;
		}

		static SqlConnection Connection() {
			return new SqlConnection(Functions.ConnectionString);
		}

		static SqlCommand Command(string sql, params SqlParameter[] parameters) {
			var command = new SqlCommand(sql, Connection());
			command.Parameters.AddRange(parameters);
			return command;
		}

		[Fact]
		public void ObjectsFromIdsRowsAndResults() {
			var ids = Books("sixa", 601, "sixb", 601, "sixc", 602);
			var books = PersistentInformation.Id2Obj<Book>(AccessLevel.Shared, new SearchResult(ids, 1));
			Assert.Equal(ids, books.Select(b => b.Id.ToString()));
			Assert.All(books, b => Assert.Equal(AccessLevel.Shared, b.AccessLevel));
			Assert.Equal("x is not a valid id string", Assert.Throws<FormatException>(() => PersistentInformation.Id2Obj<Book>(AccessLevel.Public, "x")).Message);
			// Collect: row after row of the named fields; unknown names and an incomplete last row are left out.
			books = PersistentInformation.Collect<Book>(AccessLevel.Public, new[] { "id", "code", "pages", "unknown" }, "4", "a", "9", "z", "5", "b", "10", "y", "6");
			Assert.Equal(new[] { "4 a 9", "5 b 10" }, books.Select(b => b.Id + " " + b.code + " " + b.pages));
			Assert.Throws<FormatException>(() => PersistentInformation.Collect<Book>(AccessLevel.Public, new[] { "id" }, "x"));
			// ArrayQuery<T>: the first column of each row is the id.
			books = PersistentInformation.ArrayQuery<Book>(Command("SELECT id, code FROM Items WHERE pages = @p ORDER BY id", new SqlParameter("@p", 601)), AccessLevel.Private, true);
			Assert.Equal(ids.Take(2), books.Select(b => b.Id.ToString()));
			Assert.Empty(PersistentInformation.ArrayQuery<Book>(Command("SELECT id FROM Items WHERE pages = 0"), AccessLevel.Public, true));
			// A state array of the derived class, found by name.
			var book = new Book(Convert.ToInt32(ids[0])) { pages = 601 };
			// StateArray finds the DataAccess method SamePages by name and returns the id and code
			// of each book with 601 pages, flattened row by row.
			var sr = book.StateArray("SamePages", PersistentInformation.searchAll, "id", "code");
			Assert.Equal(new[] { ids[0], "sixa", ids[1], "sixb" }, sr.Fields);
			Assert.Throws<ApplicationException>(() => book.StateArray("missing", PersistentInformation.searchAll));
		}

		[Fact]
		public void QueryHelpers() {
			// A transaction: an opened connection; rolled back, nothing is written.
			var t = Functions.CreateTransaction();
			Assert.Equal(ConnectionState.Open, t.SqlConnection.State);
			var lost = new Item { code = "lost", dateCreate = DateTime.UtcNow, dateLastUpdate = DateTime.UtcNow };
			lost.Create(t);
			// Rolling back before closing discards the create, and the check below uses a separate
			// connection.
			t.SqlTransaction.Rollback();
			t.SqlConnection.Close();
			Assert.False(Functions.Exists(Connection(), "Items", "code", "lost"));
			var ids = Books("qc", 701, "qa", 701, "qd", 701, "qb", 701, "qe", 702);
			var specs = Functions.Decode(new[] { "id", "code" }, en);
			var p = new SqlParameter("@p", 701);
			var plain = Functions.Select<Book>(Connection(), AccessLevel.Public, "Items", specs, "WHERE pages = @p ORDER BY code", p);
			// Rows are flattened, with id then code for each book, ordered by code.
			Assert.Equal(new[] { ids[1], "qa", ids[3], "qb", ids[0], "qc", ids[2], "qd" }, plain.Fields);
			// Paged: rows 2 to 3 in the order asked, and the count of all; a multilingual field by its alias.
			var sc = new SearchContext(null, "code", 2, 3, 0, null, "en") { SortDescending = true };
			var page = Functions.Select<Book>(Connection(), AccessLevel.Public, "Items", Functions.Decode(new[] { "id", "code", "pages", "name[de]" }, en), null,
				"WHERE pages = @p", sc, new SqlParameter("@p", 701));
			Assert.Equal(new[] { ids[0], "qc", "701", "Das qc", ids[3], "qb", "701", "Das qb" }, page.Fields);
			Assert.Equal(4, page.ResultCount);
			// The array queries: values of the first columns, by alias, as text, as ints.
			string sql = "SELECT code AS code__en, pages AS pages__en FROM Items WHERE pages >= @p AND code LIKE 'q%' ORDER BY code";
			// The 1 asks for the first column, here code__en, from every row.
			Assert.Equal(new[] { "qa", "qb", "qc", "qd", "qe" }, Functions.ArrayQuery(Command(sql, new SqlParameter("@p", 701)), true, 1));
			// The order of the specs wins over the column order, so pages comes before code in
			// each row.
			Assert.Equal(new[] { "701", "qa" }, Functions.ArrayQueryLU(Command(sql, new SqlParameter("@p", 701)), true, Functions.Decode(new[] { "pages", "code" }, en)).Take(2));
			// At 702 pages only qe matches, and both of its columns come back as text.
			Assert.Equal(new[] { "qe", "702" }, Functions.ArrayQueryString(Command(sql, new SqlParameter("@p", 702)), true));
			Assert.Empty(Functions.ArrayQueryString(Command(sql, new SqlParameter("@p", 999)), true));
			Assert.Equal(new[] { 701, 702 }, Functions.ArrayQueryInt(Command("SELECT DISTINCT pages FROM Items WHERE pages > @p ORDER BY pages"), true, new SqlParameter("@p", 700)));
			// Exists: present, absent; an empty value counts as present.
			Assert.True(Functions.Exists(Connection(), "Items", "code", "qa"));
			Assert.False(Functions.Exists(Connection(), "Items", "code", "zz"));
			Assert.True(Functions.Exists(Connection(), "Items", "code", ""));
		}

		[Fact]
		public void StoredProcedureResults() {
			Books("spa", 901, "spb", 902, "spc", 903);
			// For minPages 902 it returns 2, matching the books at 902 and 903; a closed
			// connection is passed with true here, and an opened one with false below.
			Assert.Equal(2, Functions.StoredProcReturn(new SqlCommand("ItemsFrom", Connection()), true, new SqlParameter("@minPages", 902)));
			using (var connection = Connection()) {
				connection.Open();
				Assert.Equal(3, Functions.StoredProcReturnObject(new SqlCommand("ItemsFrom", connection), false, new SqlParameter("@minPages", 901)));
			}
			// The latest update among the items, in the column res; none gives the time now.
			Assert.Equal(new DateTime(2024, 1, 3), Functions.StoredProcResultDateTime(new SqlCommand("ItemsFrom", Connection()), new SqlParameter("@minPages", 901)));
			Assert.InRange(Functions.StoredProcResultDateTime(new SqlCommand("ItemsFrom", Connection()), new SqlParameter("@minPages", 99999)),
				DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
		}

		[Fact]
		public void RestoreBringsBackTheBackup() {
			var ids = Books("bkup", 801);
			string file = Path.Combine(fixture.Dir, "backup.bak");
			// The backup is taken after bkup is committed and before the later insert and update,
			// which the restore then undoes.
			Functions.BackupDatabase(Connection(), "test", file);
			Assert.True(File.Exists(file));
			Books("after", 802);
			Execute("UPDATE Items SET pages = 803 WHERE id = @id", new SqlParameter("@id", ids[0]));
			Functions.RestoreDatabase(Connection(), "test", file);
			Assert.False(Functions.Exists(Connection(), "Items", "code", "after"));
			Assert.Equal(new[] { "801" }, Query("SELECT pages FROM Items WHERE id = @id", new SqlParameter("@id", ids[0])));
			// A backup that isn't there: SQL Server's error, and the data stays.
			var missing = Assert.Throws<SqlException>(() => Functions.RestoreDatabase(Connection(), "test", Path.Combine(fixture.Dir, "missing.bak")));
			Assert.Equal(3201, missing.Number);
			Assert.True(Functions.Exists(Connection(), "Items", "code", "bkup"));
		}
	}
}
