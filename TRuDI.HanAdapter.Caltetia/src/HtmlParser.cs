using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HtmlAgilityPack;

namespace TRuDI.HanAdapter.Caltetia
{
    /// <summary>
    /// Reads the pages of the gateway's HAN service: error pages, the session id, values by
    /// element id and tables by id.
    /// </summary>
    public static class HtmlParser
    {
        public static HtmlDocument Load(string content)
        {
            var doc = new HtmlDocument();
            doc.LoadHtml(content);
            return doc;
        }

        public static bool IsErrorPage(HtmlDocument doc) => ErrorNode(doc) != null;

        public static string GetErrorMessage(HtmlDocument doc) => Text(ErrorNode(doc));

        /// <summary>The session id of version 1 pages (hidden field "tkn"), or null when the page has none.</summary>
        public static string GetSessionId(HtmlDocument doc)
        {
            return doc.DocumentNode.SelectSingleNode("//input[@name='tkn']")?.GetAttributeValue("value", null);
        }

        /// <summary>The text of the element with that id, or null when there is none.</summary>
        public static string GetValue(HtmlDocument doc, string id) => Text(doc.GetElementbyId(id));

        public static DateTime? GetTime(HtmlDocument doc, string id) => ParseTime(GetValue(doc, id));

        /// <summary>The cells of each row of the table with that id; rows without cells (headers) are left out.</summary>
        public static List<List<string>> GetTableRows(HtmlDocument doc, string id)
        {
            return doc.GetElementbyId(id)?.SelectNodes(".//tr")?
                .Select(row => row.SelectNodes("td")?.Select(Text).ToList())
                .Where(cells => cells != null)
                .ToList() ?? new List<List<string>>();
        }

        /// <summary>A time as the pages write it (ISO 8601 with offset), as local time; null when empty.</summary>
        public static DateTime? ParseTime(string text)
        {
            return string.IsNullOrWhiteSpace(text) ? (DateTime?)null : DateTimeOffset.Parse(text, CultureInfo.InvariantCulture).LocalDateTime;
        }

        private static HtmlNode ErrorNode(HtmlDocument doc) => doc.DocumentNode.SelectSingleNode("//div[@class='error']");

        private static string Text(HtmlNode node) => node == null ? null : HtmlEntity.DeEntitize(node.InnerText).Trim();
    }
}
