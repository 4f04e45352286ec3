using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Hosting;
using Dorvara.Utilities.Database;
using Xunit;

namespace DatabaseTests {
	public class Note : PersistentInformation {
		[Persistent] public string title;
		[Persistent(allowXml = true)] public string body;
	}

	// Runs inside a request of the ASP.NET application that WebTests hosts (web.config maps *.test to it).
	public class WebHandler : IHttpHandler {
		public bool IsReusable { get { return false; } }

		public void ProcessRequest(HttpContext context) {
			var note = new Note();
			note.SetValue("title", "<b>A&B</b>");
			note.SetValue("body", "<b>A&B</b>");
			context.Response.Write(string.Join("|", Functions.Localize("hello", "en"), Functions.Localize("nokey", "en"),
				Functions.Localize("hello", "fr"), note.title, note.body));
		}
	}

	// Lives in the application's domain; ApplicationHost finds this type in the application folder's bin/.
	public class WebHost : MarshalByRefObject {
		// ProcessRequest may queue the request, so wait for its end.
		class Request : SimpleWorkerRequest {
			public readonly ManualResetEvent Done = new ManualResetEvent(false);
			public Request(string page, TextWriter output) : base(page, "", output) { }
			public override void EndOfRequest() { Done.Set(); }
		}

		public string Get(string page) {
			var output = new StringWriter();
			var request = new Request(page, output);
			HttpRuntime.ProcessRequest(request);
			request.Done.WaitOne(20000);
			return output.ToString();
		}

		// The runtime's own scratch folder (<user>-temp-aspnet-0 under the temporary folder), for the test to delete.
		public string CachePath() {
			return AppDomain.CurrentDomain.SetupInformation.CachePath;
		}
	}

	public class WebTests {
		[Fact]
		public void LocalizesAndEncodesInsideARequest() {
			string dir = Path.Combine(Path.GetTempPath(), "WebTests"), cache = null;
			Directory.CreateDirectory(Path.Combine(dir, "lang"));
			Directory.CreateDirectory(Path.Combine(dir, "bin"));
			try {
				foreach (var dll in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "Dorvara.*.dll"))
					File.Copy(dll, Path.Combine(dir, "bin", Path.GetFileName(dll)));
				File.WriteAllText(Path.Combine(dir, "lang", "server.en.xml"), "<strings><str key='hello'>Hello <i>world</i></str></strings>");
				File.WriteAllText(Path.Combine(dir, "web.config"), "<configuration><system.web><httpHandlers>" +
					"<add verb='*' path='*.test' type='DatabaseTests.WebHandler, Dorvara.Utilities.Tests'/></httpHandlers></system.web></configuration>");
				var host = (WebHost)ApplicationHost.CreateApplicationHost(typeof(WebHost), "/", dir);
				cache = host.CachePath();
				// Requests that first ask for a language at the same time each get it.
				string expected = "Hello <i>world</i>|(?) nokey|(? language not supported)|&lt;b&gt;A&amp;B&lt;/b&gt;|<b>A&B</b>";
				var replies = Task.WhenAll(Enumerable.Range(0, 4).Select(i => Task.Factory.StartNew(() => host.Get("run.test"), TaskCreationOptions.LongRunning))).Result;
				Assert.Equal(Enumerable.Repeat(expected, 4), replies);
			} finally {
				Directory.Delete(dir, true);
				if (cache != null)
					Directory.Delete(cache, true);
			}
			var note = new Note();
			note.SetValue("title", "<b>");
			Assert.Equal("<b>", note.title);
			Assert.Equal("(?)", Functions.Localize("hello", "en"));
		}
	}
}
