/*
 * Checks what the example site's pages render and serve through the shared Site fixture: the
 * progress control's startup script with a per-request key, the four embedded web resources,
 * labels taken from a localization file, design-time sample output, and the character rules of
 * Format.Ext. The last two tests build objects in-process instead of going over HTTP.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.UI;
using Xunit;

namespace DrameTec.FileUpload.Tests
{
	[Collection("Site")]
	public class PageTests
	{
		private readonly Site site;

		public PageTests(Site site)
		{
			this.site = site;
		}

		[Fact]
		public void PageRendersAFreshKeyAndTheAllowedFormats()
		{
			string page = site.Get("/Default.aspx");
			string key = Site.KeyIn(page);
			Assert.NotEqual("", key);
			// A second page load must render a different key, so keys are not reused between
			// requests.
			Assert.NotEqual(key, site.NewKey());
			Assert.Contains("new DrameTec.FileUploadProgress(\"Progress\",\"" + key + "\",", page);
			Assert.Contains(",[[\"txt\",1000],[\"bin\",-1]],null);", page);
			Assert.Contains("new DrameTec.StatusPanel.Instance(\"Status\");", page);
		}

		[Fact]
		public void WebResourcesAreServedWithTheirContentTypes()
		{
			// in the page's order: the control's script and style, the panel's script, the progress image
			string[] expected = {
				"text/javascript", "DrameTec.FileUploadProgress = function",
				"text/css", ".FileUploadProgress_ProgressBar {",
				"text/javascript", "DrameTec.StatusPanel.Instance = function",
				"image/gif", "GIF89a" };
			// The match stops at the closing quote of the attribute; exactly four URLs are
			// expected, and in document order each pairs with expected[2*i], a content type, and
			// expected[2*i+1], a fragment of the body.
			MatchCollection urls = Regex.Matches(site.Get("/Default.aspx"), "/WebResource\\.axd[^\"]+");
			Assert.Equal(4, urls.Count);
			for (int i = 0; i < 4; i++)
			{
				// The page HTML-encodes & as &amp; inside attributes, which must be undone before
				// the URL is requested.
				string answer = site.Get(urls[i].Value.Replace("&amp;", "&"));
				Assert.Contains("200 OK", answer);
				Assert.Contains("Content-Type: " + expected[2 * i], answer);
				Assert.Contains(expected[2 * i + 1], answer);
			}
		}

		[Fact]
		public void LocalizationFileLabelsAreShown()
		{
			string page = site.Get("/Localized.aspx?file=labels.xml");
			Assert.Contains("200 OK", page);
			Assert.Contains("Gesamt&nbsp;<span id=\"Progress_PrimaryTotal\">", page);
			Assert.Contains("&nbsp;&nbsp;abgelehnt</span>", page);
			Assert.Contains(">Last uploaded file</span>", page);

			// A malformed localization file must fail the whole page with a 500 whose text names
			// the parsing error.
			page = site.Get("/Localized.aspx?file=malformed.xml");
			Assert.Contains("500 Internal Server Error", page);
			Assert.Contains("FileUploadProgress Localization parsing error: ", page);
		}

		/// <summary>
		/// Site that reports DesignMode as true, so the control can be rendered as a designer
		/// would; every service lookup returns null.
		/// </summary>
		private class DesignSite : ISite
		{
			public IComponent Component { get { return null; } }
			public IContainer Container { get { return null; } }
			public bool DesignMode { get { return true; } }
			public string Name { get; set; }
			public object GetService(Type serviceType) { return null; }
		}

		[Fact]
		public void DesignTimeRenderingShowsSampleValues()
		{
			Page page = new Page();
			FileUploadProgress progress = new FileUploadProgress();
			progress.ID = "Progress";
			progress.Site = new DesignSite();
			page.Controls.Add(progress);
			StringWriter text = new StringWriter();
			progress.RenderControl(new HtmlTextWriter(text));
			string html = text.ToString();
			Assert.Contains("<span id=\"Progress_PrimaryPercent\">50</span>", html);
			Assert.Contains("<span id=\"Progress_TimeElapsed\">00:00:10s</span>", html);
			Assert.Contains("<span id=\"Progress_CurrentOperationText\">text.txt</span>", html);
			Assert.DoesNotContain("new DrameTec.FileUploadProgress(", html);
		}

		[Fact]
		public void FormatExtRefusesTheCharactersItLists()
		{
			Format format = new Format();
			format.Ext = "TXT";
			Assert.Equal("txt", format.Ext);
			// Each of these characters must throw, and a refused value must leave the earlier one
			// in place, as the last assertion checks.
			foreach (string ext in new string[] { "a&b", "a?b", "a=b", "a\\b", "a/b", "a\"b" })
				Assert.Throws<Exception>(() => format.Ext = ext);
			Assert.Equal("txt", format.Ext);
		}
	}
}
