using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using Dorvara.Utilities.Database;
using Xunit;

namespace DatabaseTests {
	[CollectionDefinition("database")]
	public class DatabaseCollection : ICollectionFixture<DatabaseFixture> { }

	// Starts the SQL Server stand-in (stubs/sqlserver/tds_server.py) on a free port with a new data file,
	// points Functions.ConnectionString at it and creates the tables and the stored procedure.
	public class DatabaseFixture : IDisposable {
		public readonly string Dir = Path.Combine(Path.GetTempPath(), "DatabaseTests-" + Process.GetCurrentProcess().Id);
		readonly Process server;

		const string Schema = @"
CREATE TABLE Authors (id INT IDENTITY(1,1) PRIMARY KEY, nick NVARCHAR(50));
CREATE TABLE Items (id INT IDENTITY(1,1) PRIMARY KEY, code NVARCHAR(50), pages INT, active BIT,
	dateCreate SMALLDATETIME, dateLastUpdate SMALLDATETIME, price DECIMAL(10,2), title XML, name XML);
CREATE TABLE Books (id INT PRIMARY KEY, idAuthor INT, secret NVARCHAR(50), views INT DEFAULT 0, note NVARCHAR(100));";

		// Returns how many items have at least @minPages pages, and selects the latest update among them as res.
		const string Procedure = @"
CREATE PROCEDURE ItemsFrom @minPages INT AS
BEGIN
	SELECT MAX(dateLastUpdate) AS res FROM Items WHERE pages >= @minPages
	RETURN (SELECT COUNT(*) FROM Items WHERE pages >= @minPages)
END";

		public DatabaseFixture() {
			if (Directory.Exists(Dir))
				Directory.Delete(Dir, true);
			Directory.CreateDirectory(Dir);
			var root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
			while (!File.Exists(Path.Combine(root.FullName, "stubs", "sqlserver", "tds_server.py")))
				root = root.Parent;
			var script = Path.Combine(root.FullName, "stubs", "sqlserver", "tds_server.py");
			server = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" --port 0 --data \"" + Path.Combine(Dir, "test.db") + "\"") {
				UseShellExecute = false, RedirectStandardOutput = true
			});
			string line = server.StandardOutput.ReadLine();
			if (line == null || !line.StartsWith("listening on 127.0.0.1:"))
				throw new InvalidOperationException("the SQL Server stand-in did not start: " + line);
			Functions.ConnectionString = "Data Source=127.0.0.1," + line.Substring(23) + ";Initial Catalog=test;User ID=sa;Password=x;";
			Execute(Schema);
			Execute(Procedure);
		}

		public static void Execute(string sql, params SqlParameter[] parameters) {
			using (var connection = new SqlConnection(Functions.ConnectionString)) {
				connection.Open();
				var command = new SqlCommand(sql, connection);
				command.Parameters.AddRange(parameters);
				command.ExecuteNonQuery();
			}
		}

		// Runs the writes in a transaction and commits them; closing the connection rolls back on failure.
		public static void Commit(Action<Transaction> write) {
			var t = Functions.CreateTransaction();
			try {
				write(t);
				t.SqlTransaction.Commit();
			} finally {
				t.SqlConnection.Close();
			}
		}

		// The values of a query's rows, row after row, as text.
		public static string[] Query(string sql, params SqlParameter[] parameters) {
			var command = new SqlCommand(sql, new SqlConnection(Functions.ConnectionString));
			command.Parameters.AddRange(parameters);
			return Functions.ArrayQueryString(command, true);
		}

		public void Dispose() {
			SqlConnection.ClearAllPools();
			server.Kill();
			server.WaitForExit();
			Directory.Delete(Dir, true);
		}
	}
}
