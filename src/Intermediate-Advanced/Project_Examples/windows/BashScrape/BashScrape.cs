/*
 * Downloads each browse page of a quote site up to a page count read from the first page, pulls
 * each quote's number, rating and text out of the HTML, and keeps them in a Hashtable keyed by
 * number that is saved to and reloaded from a binary file. Scraping runs on a worker thread that
 * walks each page with a Scraper cursor and sends UI updates back through Invoke. The form looks
 * up a quote by number and runs a live search on a second worker thread, which posts results to
 * the UI thread and stops when a newer query sets a shared exit flag.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;

using System.Net;
using System.IO;
using System.Text;
using System.Threading;

namespace BashScrape
{
	/// <summary>
	/// One stored quote; a rating string that doesn't parse becomes 0, so the loader can pass ""
	/// and overwrite the rating afterwards.
	/// </summary>
	[Serializable()]
	public class DBQuote
	{
		public int rating;
		public string quote;

		public DBQuote(string rating, string quote)
		{
			this.rating = 0;
			try {
				this.rating = int.Parse(rating);
			} catch {}
			this.quote = quote;
		}

		/// <summary>
		/// Case-insensitive substring test done by lower-casing both sides; an empty search string
		/// matches any quote with text, and a null quote never matches.
		/// </summary>
		public bool searchMatch(string str)
		{
			if (quote != null && quote.ToLower().IndexOf(str.ToLower()) != -1)
				return true;
			else
				return false;
		}
	}

	public class Form1 : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button cmdScrape;
		private System.Windows.Forms.TextBox txtCurPage;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.TextBox txtQuoteNum;
		private System.Windows.Forms.Button cmdLoadSaved;
		private System.Windows.Forms.TextBox txtContent;
		private System.Windows.Forms.TextBox txtRating;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Button cmdSearch;
		private System.Windows.Forms.Panel UIPanel1;
		private System.Windows.Forms.TextBox txtSearch;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.ListBox lbResults;
		private System.Windows.Forms.Panel UIPanel2;
		private System.Windows.Forms.Label lblResults;

	
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Maps int quote number to DBQuote; replaced whole by a finished scrape or a load, and
		/// read by the lookup box and the search thread.
		/// </summary>
		private Hashtable currentDBTable = null;
		private Thread thrScrape = null;
		private Mutex mutex = new Mutex();

		private bool searchMode = false;
		private string searchText = "";
		private Thread searchThread = null;

		/// <summary>
		/// Set by the UI thread and polled by the search thread after each quote it posts.
		/// </summary>
		private bool searchThreadShouldExit = false;

		public Form1()
		{
			InitializeComponent();
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.cmdScrape = new System.Windows.Forms.Button();
			this.txtCurPage = new System.Windows.Forms.TextBox();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.txtQuoteNum = new System.Windows.Forms.TextBox();
			this.txtContent = new System.Windows.Forms.TextBox();
			this.cmdLoadSaved = new System.Windows.Forms.Button();
			this.txtRating = new System.Windows.Forms.TextBox();
			this.label3 = new System.Windows.Forms.Label();
			this.cmdSearch = new System.Windows.Forms.Button();
			this.UIPanel1 = new System.Windows.Forms.Panel();
			this.UIPanel2 = new System.Windows.Forms.Panel();
			this.txtSearch = new System.Windows.Forms.TextBox();
			this.label4 = new System.Windows.Forms.Label();
			this.lbResults = new System.Windows.Forms.ListBox();
			this.lblResults = new System.Windows.Forms.Label();
			this.UIPanel1.SuspendLayout();
			this.UIPanel2.SuspendLayout();
			this.SuspendLayout();
			// 
			// cmdScrape
			// 
			this.cmdScrape.Location = new System.Drawing.Point(0, 0);
			this.cmdScrape.Name = "cmdScrape";
			this.cmdScrape.Size = new System.Drawing.Size(136, 24);
			this.cmdScrape.TabIndex = 0;
			this.cmdScrape.Text = "Download QDB";
			this.cmdScrape.Click += new System.EventHandler(this.cmdScrape_Click);
			// 
			// txtCurPage
			// 
			this.txtCurPage.Location = new System.Drawing.Point(216, 8);
			this.txtCurPage.Name = "txtCurPage";
			this.txtCurPage.ReadOnly = true;
			this.txtCurPage.Size = new System.Drawing.Size(144, 20);
			this.txtCurPage.TabIndex = 2;
			this.txtCurPage.Text = "";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(136, 8);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(80, 16);
			this.label1.TabIndex = 3;
			this.label1.Text = "Current Page:";
			this.label1.TextAlign = System.Drawing.ContentAlignment.BottomRight;
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(8, 40);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(48, 24);
			this.label2.TabIndex = 4;
			this.label2.Text = "Quote #";
			this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// txtQuoteNum
			// 
			this.txtQuoteNum.Location = new System.Drawing.Point(56, 40);
			this.txtQuoteNum.Name = "txtQuoteNum";
			this.txtQuoteNum.Size = new System.Drawing.Size(112, 20);
			this.txtQuoteNum.TabIndex = 5;
			this.txtQuoteNum.Text = "";
			this.txtQuoteNum.TextChanged += new System.EventHandler(this.txtQuoteNum_TextChanged);
			// 
			// txtContent
			// 
			this.txtContent.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.txtContent.Location = new System.Drawing.Point(0, 80);
			this.txtContent.Multiline = true;
			this.txtContent.Name = "txtContent";
			this.txtContent.Size = new System.Drawing.Size(520, 316);
			this.txtContent.TabIndex = 6;
			this.txtContent.Text = "";
			// 
			// cmdLoadSaved
			// 
			this.cmdLoadSaved.Location = new System.Drawing.Point(376, 0);
			this.cmdLoadSaved.Name = "cmdLoadSaved";
			this.cmdLoadSaved.Size = new System.Drawing.Size(136, 24);
			this.cmdLoadSaved.TabIndex = 7;
			this.cmdLoadSaved.Text = "Load Saved QDB";
			this.cmdLoadSaved.Click += new System.EventHandler(this.cmdLoadSaved_Click);
			// 
			// txtRating
			// 
			this.txtRating.Location = new System.Drawing.Point(224, 40);
			this.txtRating.Name = "txtRating";
			this.txtRating.Size = new System.Drawing.Size(136, 20);
			this.txtRating.TabIndex = 8;
			this.txtRating.Text = "";
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(176, 40);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(48, 24);
			this.label3.TabIndex = 9;
			this.label3.Text = "Rating:";
			this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// cmdSearch
			// 
			this.cmdSearch.Location = new System.Drawing.Point(376, 40);
			this.cmdSearch.Name = "cmdSearch";
			this.cmdSearch.Size = new System.Drawing.Size(136, 24);
			this.cmdSearch.TabIndex = 10;
			this.cmdSearch.Text = "Search >>>";
			this.cmdSearch.Click += new System.EventHandler(this.cmdSearch_Click);
			// 
			// UIPanel1
			// 
			this.UIPanel1.Anchor = System.Windows.Forms.AnchorStyles.Top;
			this.UIPanel1.Controls.Add(this.cmdScrape);
			this.UIPanel1.Controls.Add(this.txtCurPage);
			this.UIPanel1.Controls.Add(this.label1);
			this.UIPanel1.Controls.Add(this.label2);
			this.UIPanel1.Controls.Add(this.txtQuoteNum);
			this.UIPanel1.Controls.Add(this.cmdSearch);
			this.UIPanel1.Controls.Add(this.cmdLoadSaved);
			this.UIPanel1.Controls.Add(this.txtRating);
			this.UIPanel1.Controls.Add(this.label3);
			this.UIPanel1.Location = new System.Drawing.Point(4, 8);
			this.UIPanel1.Name = "UIPanel1";
			this.UIPanel1.Size = new System.Drawing.Size(512, 64);
			this.UIPanel1.TabIndex = 11;
			// 
			// UIPanel2
			// 
			this.UIPanel2.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.UIPanel2.Controls.Add(this.lblResults);
			this.UIPanel2.Controls.Add(this.lbResults);
			this.UIPanel2.Controls.Add(this.label4);
			this.UIPanel2.Controls.Add(this.txtSearch);
			this.UIPanel2.Location = new System.Drawing.Point(528, 8);
			this.UIPanel2.Name = "UIPanel2";
			this.UIPanel2.Size = new System.Drawing.Size(176, 392);
			this.UIPanel2.TabIndex = 12;
			// 
			// txtSearch
			// 
			this.txtSearch.Location = new System.Drawing.Point(8, 24);
			this.txtSearch.Name = "txtSearch";
			this.txtSearch.Size = new System.Drawing.Size(160, 20);
			this.txtSearch.TabIndex = 0;
			this.txtSearch.Text = "";
			this.txtSearch.TextChanged += new System.EventHandler(this.txtSearch_TextChanged);
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(8, 8);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(128, 16);
			this.label4.TabIndex = 1;
			this.label4.Text = "Search For:";
			// 
			// lbResults
			// 
			this.lbResults.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left);
			this.lbResults.IntegralHeight = false;
			this.lbResults.Location = new System.Drawing.Point(0, 72);
			this.lbResults.Name = "lbResults";
			this.lbResults.Size = new System.Drawing.Size(176, 303);
			this.lbResults.Sorted = true;
			this.lbResults.TabIndex = 2;
			this.lbResults.SelectedIndexChanged += new System.EventHandler(this.lbResults_SelectedIndexChanged);
			// 
			// lblResults
			// 
			this.lblResults.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
			this.lblResults.Location = new System.Drawing.Point(0, 376);
			this.lblResults.Name = "lblResults";
			this.lblResults.Size = new System.Drawing.Size(184, 16);
			this.lblResults.TabIndex = 3;
			this.lblResults.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// Form1
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(520, 396);
			this.Controls.Add(this.UIPanel2);
			this.Controls.Add(this.UIPanel1);
			this.Controls.Add(this.txtContent);
			this.MinimumSize = new System.Drawing.Size(520, 424);
			this.Name = "Form1";
			this.Text = "Bash Scrape";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.Form1_Closing);
			this.Load += new System.EventHandler(this.Form1_Load);
			this.UIPanel1.ResumeLayout(false);
			this.UIPanel2.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		[STAThread]
		static void Main() 
		{
			Application.Run(new Form1());
		}

		private string getURL(string url)
		{
			// Create a webrequest object and extact contents as string

			WebRequest req = WebRequest.Create(url);
			WebResponse resp = req.GetResponse();
			Stream respStream = resp.GetResponseStream();

			// Reads the whole body as UTF-8 in one call.
			StreamReader sr = new StreamReader(respStream, System.Text.Encoding.UTF8);
			string resultString = sr.ReadToEnd();

			respStream.Close();
			resp.Close();

			return resultString;
		}

		private string convertHtmlEntities(string str)
		{
			// Convert some common HTML entities to renderable text
			str = str.Replace("&lt;", "<");
			str = str.Replace("&gt;", ">");
			str = str.Replace("&quot;", "\"");
	
			// Raw line breaks go before the br tags become CRLF, so only br tags produce lines in
			// the output.
			str = str.Replace("\r", "");
			str = str.Replace("\n", "");
			str = str.Replace("  ", " ");
	
			str = str.Replace("<br />", "\r\n");
			str = str.Replace("<br>", "\r\n");
			str = str.Replace("&nbsp;", " ");
			// Runs last so an escaped entity stays literal, e.g. "&amp;lt;" ends as "&lt;" rather
			// than "<".
			str = str.Replace("&amp;", "&");

			return str;
		}

		private void saveHashtable(string filename, Hashtable table)
		{
			// Write the table to disk
			FileStream fs = new FileStream(filename, FileMode.Create);
			BinaryWriter writer = new BinaryWriter(fs, Encoding.UTF8);
			try {
				// Format: entry count, then per entry the id, the rating, a has-text flag and,
				// when set, the length-prefixed text; loadHashtable must read in this same order.
				writer.Write(table.Count);
				foreach (DictionaryEntry entry in table) {
					DBQuote q = (DBQuote)entry.Value;
					writer.Write((int)entry.Key);
					writer.Write(q.rating);
					writer.Write(q.quote != null);
					if (q.quote != null)
						writer.Write(q.quote);
				}
				writer.Flush();
			} catch (IOException e) {
				MessageBox.Show("Failed to serialize. Reason: " + e.Message);
			} finally {
				fs.Close();
			}
		}

		private Hashtable loadHashtable(string filename)
		{
			// Attempt to deserialize
			FileStream fs = new FileStream(filename, FileMode.Open);
			BinaryReader reader = new BinaryReader(fs, Encoding.UTF8);
			Hashtable table = null;
			try {
				Hashtable read = new Hashtable();
				// A failed open throws to the caller; a read error inside the loop shows a message
				// and returns null.
				int count = reader.ReadInt32();
				for (int i = 0; i < count; i++) {
					int id = reader.ReadInt32();
					DBQuote q = new DBQuote("", null);
					q.rating = reader.ReadInt32();
					if (reader.ReadBoolean())
						q.quote = reader.ReadString();
					read[id] = q;
				}
				table = read;
			} catch (IOException e) {
				MessageBox.Show("Failed to serialize. Reason: " + e.Message);
			} finally {
				fs.Close();
			}
			return table;
		}

		private void scrapeThread()
		{
			// First retrieve top list
			Hashtable table = new Hashtable();

			string str;

			str = getURL("http://www.bash.org/?browse=1");
			// Cuts at the end of the page's form and reads the text after its last value="
			// attribute as the page count; if it doesn't parse, maxPage stays 0, no pages are
			// fetched and an empty table is saved.
			str = str.Substring(0, str.IndexOf("</form></center></font>"));
			int startIndex = str.LastIndexOf("value=\"")+"value=\"".Length;
			string temp = str.Substring(startIndex, str.IndexOf("\">", startIndex)-startIndex);
			int maxPage = 0;
			try {
				maxPage = int.Parse(temp);
			} catch {}


			for (int i = 1; i <= maxPage; i++) {
				// Controls may only be touched on the UI thread, so each update goes through a
				// synchronous Invoke.
				Invoke(new MethodInvoker(delegate { txtCurPage.Text = i.ToString(); }));
				str = getURL("http://www.bash.org/?browse=" + i.ToString());
				str = convertHtmlEntities(str);

				Scraper sc = new Scraper(str);

				while (true) {
					// The cursor only moves forward, so each quote's rating and text are found
					// after its number and before the next quote's number; the loop ends when no
					// more numbers are found.
					string num = sc.containedString("title=\"Permanent link to this quote.\"><b>#", "</b></a>");
					if (num == null) break;
					string rating = sc.containedString("+</a>(", ")<");
					string quote = sc.containedString("<p class=\"qt\">", "</p>");

					int id = int.Parse(num);

					table.Add(id, new DBQuote(rating, quote));
				}
			}
			Invoke(new MethodInvoker(delegate { txtCurPage.Text = "Database updated"; }));
			saveHashtable("bash-hash.dat", table);
			currentDBTable = table;
			Invoke(new MethodInvoker(delegate { SetUIState(true); }));
			// Clearing this lets the next click start a fresh scrape.
			thrScrape = null;

		}

		private void cmdScrape_Click(object sender, System.EventArgs e)
		{
			// The mutex makes the check-and-start a single step, so two clicks can't start two
			// scrape threads.
			mutex.WaitOne();
			if (thrScrape == null) {
				thrScrape = new Thread(new ThreadStart(this.scrapeThread));
				thrScrape.Start();
			} else 
				MessageBox.Show("Scrape already in progress");
			mutex.ReleaseMutex();
		}

		private void cmdLoadSaved_Click(object sender, System.EventArgs e)
		{
			Form1_Load(sender, e);
		}

		private void txtQuoteNum_TextChanged(object sender, System.EventArgs e)
		{
			int num = 0;
			try {
				num = int.Parse(txtQuoteNum.Text);
				// Unknown numbers show "No quote found" with rating 0; text that isn't a number
				// throws inside the try and leaves the display as it was.
				DBQuote q = new DBQuote("", "No quote found");
				if (currentDBTable != null)
					if (currentDBTable.ContainsKey(num))
						q = (DBQuote)currentDBTable[num];
				txtContent.Text = q.quote;
				txtRating.Text = q.rating.ToString();
			} catch {}
		}

		private void SetUIState(bool loaded)
		{
			if (loaded) {
				cmdLoadSaved.Enabled = false;
				txtQuoteNum.Enabled = true;
				txtRating.Enabled = true;
				txtContent.Enabled = true;
				txtSearch.Enabled = true;
			} else {
				cmdLoadSaved.Enabled = true;
				txtQuoteNum.Enabled = false;
				txtRating.Enabled = false;
				txtContent.Enabled = false;
				txtSearch.Enabled = false;
			}
		}

		private void Form1_Load(object sender, System.EventArgs e)
		{
			bool loaded = false;
			try {
				// A missing file throws here, so loaded stays false and only the download path
				// stays enabled.
				currentDBTable = loadHashtable("bash-hash.dat");
				loaded = true;
			} catch {
				
			}
			SetUIState(loaded);
		}

		private void cmdSearch_Click(object sender, System.EventArgs e)
		{
			// Panels are anchored left only while the width changes, so resizing moves neither
			// panel nor stretches the text box; the full anchors return afterwards.
			txtContent.Anchor = AnchorStyles.Left;
			UIPanel1.Anchor = AnchorStyles.Left;
			UIPanel2.Anchor = AnchorStyles.Left;

			if (searchMode) {
				// The minimum shrinks before the width does, and grows after it does, because
				// Width can't go below MinimumSize; e.g. 712 down to 520 needs the minimum at 520
				// first.
				Size s = this.MinimumSize;
				s.Width -= 192;
				this.MinimumSize = s;
				this.Width -= 192;
				cmdSearch.Text = "Search >>>";
			}
			else {
				this.Width += 192;
				Size s = this.MinimumSize;
				s.Width += 192;
				this.MinimumSize = s;
				cmdSearch.Text = "Hide <<<";
			}

			txtContent.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
			UIPanel1.Anchor = AnchorStyles.Top;
			UIPanel2.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;

			searchMode = !searchMode;
		}

		private void searchFunc()
		{
			foreach (int num in currentDBTable.Keys) {
				DBQuote curQuote = (DBQuote)currentDBTable[num];
				bool match = curQuote.searchMatch(searchText);
				// Shown on the UI thread; waiting for it ends when the thread should exit
				IAsyncResult shown = BeginInvoke(new MethodInvoker(delegate {
					if (match)
						lbResults.Items.Add(num);
					int matchCount = lbResults.Items.Count;
					int totalCount = currentDBTable.Count;
					lblResults.Text = matchCount.ToString() + " / " + totalCount.ToString() + " matches";
				}));
				// Polling with a timeout instead of blocking matters: txtSearch_TextChanged joins
				// this thread on the UI thread, which then can't run the queued delegate, so only
				// the exit flag lets this loop end.
				while (!shown.AsyncWaitHandle.WaitOne(10, false) && !searchThreadShouldExit) {}

				if (searchThreadShouldExit) break;
			}
		}

		private void txtSearch_TextChanged(object sender, System.EventArgs e)
		{
			if (currentDBTable == null) return;

			// Kill off old thread in case of a search query
			searchThreadShouldExit = true;
			try {
				// On the first search searchThread is null; the resulting exception is swallowed.
				searchThread.Join();
			} catch {}

			searchThreadShouldExit = false;
			searchText = txtSearch.Text;
			// Cleared behind the results that the old thread has queued
			BeginInvoke(new MethodInvoker(lbResults.Items.Clear));

			searchThread = new Thread(new ThreadStart(searchFunc));
			searchThread.Start();
		}

		private void lbResults_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if (lbResults.SelectedItem == null) return;
			// Items are boxed int quote numbers; setting the text fires txtQuoteNum_TextChanged,
			// which shows the quote.
			int num = (int)lbResults.SelectedItem;
			txtQuoteNum.Text = num.ToString();
		}

		private void Form1_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Aborts any running worker so the process can exit; failures are ignored.
			try {
				if (thrScrape != null)
					thrScrape.Abort();
			} catch {}
			try {
				if (searchThread != null)
					searchThread.Abort();
			} catch {}
		}
	} // Form1

	/// <summary>
	/// Forward-only cursor over one string for pulling successive delimited values.
	/// </summary>
	public class Scraper
	{
		string str;
		int curIndex;
	
		public Scraper(string scrapeString)
		{
			str = scrapeString;
			curIndex = 0;
		}
		
		/// <summary>
		/// Returns the text between the next start key at or after the cursor and the first end key
		/// after it, then moves the cursor past that end key. For
		/// "&lt;b&gt;1&lt;/b&gt;&lt;b&gt;2&lt;/b&gt;" with "&lt;b&gt;" and "&lt;/b&gt;" it returns
		/// "1", then "2", then null; a null result leaves the cursor where it was.
		/// </summary>
		public string containedString(string start, string end)
		{
			int index = str.IndexOf(start, curIndex);
			if (index == -1)
				return null;
			else {
				index += start.Length; // We don't want the result to contain the start key
				int endIndex = str.IndexOf(end, index);

				if (endIndex == -1)
					return null;
				else {
					curIndex = endIndex + end.Length;
				}
				return str.Substring(index, endIndex-index);
			}
		}
	} // Scraper
}
