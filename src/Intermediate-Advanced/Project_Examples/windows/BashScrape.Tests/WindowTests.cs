/*
 * Drives Form1 through its named controls: each test opens forms, pumps window messages with
 * Application.DoEvents, and checks which boxes are enabled and what they show. The constructor
 * moves into a fresh temporary folder, so bash-hash.dat written by WriteQdb or by a download is
 * seen only by that test. Dispose releases every opened form, returns to the old folder and
 * deletes the temporary one. Background work is awaited by WaitFor. The download test sends web
 * requests through a local Python HTTP server set as the default proxy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using BashScrape;
using Xunit;

namespace BashScrape.Tests
{
	// The window's tests: each runs in a working folder of its own, where the program keeps bash-hash.dat.
	public class WindowTests : IDisposable
	{
		/// <summary>
		/// Field initialisers run before the constructor changes folder, so this holds the folder
		/// to return to.
		/// </summary>
		string oldDir = Directory.GetCurrentDirectory();
		string dir = Path.Combine(Path.GetTempPath(), "bashscrape-" + Guid.NewGuid().ToString("N"));
		List<Form1> forms = new List<Form1>();

		public WindowTests()
		{
			Directory.CreateDirectory(dir);
			Directory.SetCurrentDirectory(dir);
			// As .NET does under a debugger: a control touched from another thread throws
			Control.CheckForIllegalCrossThreadCalls = true;
		}

		public void Dispose()
		{
			foreach (Form1 f in forms)
				f.Dispose();
			Directory.SetCurrentDirectory(oldDir);
			Directory.Delete(dir, true);
		}

		Form1 Open()
		{
			Form1 f = new Form1();
			forms.Add(f);
			f.Show();
			Application.DoEvents();
			return f;
		}

		static T Find<T>(Form1 f, string name) where T : Control
		{
			// Searches nested controls too; indexing [0] throws if no control has that name.
			return (T)f.Controls.Find(name, true)[0];
		}

		static void WaitFor(Func<bool> done)
		{
			// Polls for up to 30 seconds, pumping messages so work marshalled back to the UI
			// thread can finish; the final assert turns a timeout into a failure.
			DateTime limit = DateTime.Now.AddSeconds(30);
			while (!done() && DateTime.Now < limit) {
				Application.DoEvents();
				System.Threading.Thread.Sleep(10);
			}
			Assert.True(done());
		}

		// Writes bash-hash.dat as saveHashtable does: count, then number, rating, has-text flag and text.
		static void WriteQdb(params object[] quotes)
		{
			using (BinaryWriter w = new BinaryWriter(File.Create("bash-hash.dat"), Encoding.UTF8)) {
				// Arguments come in triples of number, rating and text, so six arguments make a
				// count of 2.
				w.Write(quotes.Length / 3);
				for (int i = 0; i < quotes.Length; i += 3) {
					w.Write((int)quotes[i]);
					w.Write((int)quotes[i + 1]);
					w.Write(true);
					w.Write((string)quotes[i + 2]);
				}
			}
		}

		static void AssertLoaded(Form1 f, bool loaded)
		{
			// The load button is enabled exactly when no quotes are loaded.
			Assert.Equal(!loaded, Find<Button>(f, "cmdLoadSaved").Enabled);
			foreach (string name in new[] { "txtQuoteNum", "txtRating", "txtContent", "txtSearch" })
				Assert.Equal(loaded, Find<TextBox>(f, name).Enabled);
		}

		static void AssertQuote(Form1 f, int num, string text, int rating)
		{
			// The assertions read right after setting the number, so the form updates content and
			// rating during this assignment.
			Find<TextBox>(f, "txtQuoteNum").Text = num.ToString();
			Assert.Equal(text, Find<TextBox>(f, "txtContent").Text);
			Assert.Equal(rating.ToString(), Find<TextBox>(f, "txtRating").Text);
		}

		[Fact]
		public void StartsUnloadedWithoutSavedQdb()
		{
			AssertLoaded(Open(), false);
		}

		[Fact]
		public void LoadSavedLoadsQdbPutInWorkingFolder()
		{
			Form1 f = Open();
			Find<Button>(f, "cmdLoadSaved").PerformClick();
			AssertLoaded(f, false);
			WriteQdb(4, 2, "four", 5, 9, "five");
			Find<Button>(f, "cmdLoadSaved").PerformClick();
			AssertLoaded(f, true);
			AssertQuote(f, 5, "five", 9);
		}

		[Fact]
		public void QuoteNumberShowsQuoteAndRating()
		{
			WriteQdb(1, 10, "first", 2, -3, "second\r\nline", 3, 7, "third");
			Form1 f = Open();
			AssertLoaded(f, true);
			AssertQuote(f, 2, "second\r\nline", -3);
			// An unknown number such as 99 and a non-numeric entry both show "No quote found" with
			// rating 0.
			AssertQuote(f, 99, "No quote found", 0);
			Find<TextBox>(f, "txtQuoteNum").Text = "abc";
			Assert.Equal("No quote found", Find<TextBox>(f, "txtContent").Text);
			Assert.Equal("0", Find<TextBox>(f, "txtRating").Text);
		}

		[Fact]
		public void SearchPanelListsMatchesAndShowsChosenQuote()
		{
			WriteQdb(1, 1, "a Foo here", 2, 2, "nothing", 3, 3, "and fOO there");
			Form1 f = Open();
			Button cmdSearch = Find<Button>(f, "cmdSearch");
			int width = f.Width;
			cmdSearch.PerformClick();
			Assert.Equal(width + 192, f.Width);
			Assert.Equal("Hide <<<", cmdSearch.Text);

			// Typed key by key: only the last search's matches stay
			Find<TextBox>(f, "txtSearch").Text = "o";
			Find<TextBox>(f, "txtSearch").Text = "foo";
			Label lblResults = Find<Label>(f, "lblResults");
			// "o" matches all three quotes, while "foo" matches 1 and 3; waiting for "2 / 3" shows
			// the earlier search's results were replaced.
			WaitFor(() => lblResults.Text == "2 / 3 matches");
			ListBox lbResults = Find<ListBox>(f, "lbResults");
			// Sorted before comparing, because the results may arrive in any order.
			Assert.Equal(new[] { 1, 3 }, lbResults.Items.Cast<int>().OrderBy(n => n));
			lbResults.SelectedIndex = lbResults.Items.IndexOf(3);
			Assert.Equal("3", Find<TextBox>(f, "txtQuoteNum").Text);
			Assert.Equal("and fOO there", Find<TextBox>(f, "txtContent").Text);

			cmdSearch.PerformClick();
			Assert.Equal(width, f.Width);
			Assert.Equal("Search >>>", cmdSearch.Text);
		}

		// Serves the test's own quotes from the bash.org stand-in in stubs/ and downloads them through it.
		[Fact]
		public void DownloadReadsEveryPageAndSavesQdb()
		{
			// Each quote is a "number rating" line, then its text lines, ended by "%". Quote 7
			// must come back with its lines joined by \r\n and with < & " > intact.
			File.WriteAllText("quotes.txt", "7 12\n<Bob> a < b & \"c\" > d\n<Al> ok\n%\n8 -5\nminus\n%\n9 0\nzero\n%\n10 3\nnext page\n");
			string stub = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(stub, "stubs/bash_org.py")))
				stub = Path.GetDirectoryName(stub.TrimEnd('/'));
			// Port 0 gets a free port, which is released so the server can bind it.
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			Process server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(stub, "stubs/bash_org.py") + "\" quotes.txt " + port) { UseShellExecute = false });
			try {
				WaitFor(() => { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch { return false; } });
				WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
				Form1 f = Open();
				TextBox txtCurPage = Find<TextBox>(f, "txtCurPage");
				Button cmdLoadSaved = Find<Button>(f, "cmdLoadSaved");
				Find<Button>(f, "cmdScrape").PerformClick();
				WaitFor(() => txtCurPage.Text == "Database updated" && !cmdLoadSaved.Enabled);
				AssertQuote(f, 7, "<Bob> a < b & \"c\" > d\r\n<Al> ok", 12);
				AssertQuote(f, 8, "minus", -5);
				AssertQuote(f, 9, "zero", 0);
				AssertQuote(f, 10, "next page", 3);
				// A fresh form loading at startup proves the download was saved to bash-hash.dat.
				Form1 g = Open();
				AssertLoaded(g, true);
				AssertQuote(g, 7, "<Bob> a < b & \"c\" > d\r\n<Al> ok", 12);
			} finally {
				// Done in finally so the server never outlives a failing test.
				server.Kill();
			}
		}
	}
}
