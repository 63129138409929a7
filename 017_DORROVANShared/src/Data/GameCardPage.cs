using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using DORROVAN.Shared.Localization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DORROVAN.Shared.Data
{
	/// <summary>
	/// The browsable game card page: one page per playable game, with its art and
	/// a data file beside it.
	/// </summary>
	public static class GameCardPage
	{
		/// <summary>The page a local opener loads; the template is stored as <see cref="TemplatePath"/>.</summary>
		public const string PageExtension = ".html";
		/// <summary>The card's art.</summary>
		public const string ImageFile = "welcome.jpg";
		/// <summary>The sidecar the site opens to find the page's grant.</summary>
		public const string DataFile = "card.json";
		/// <summary>The page template.</summary>
		public const string TemplatePath = "gamecard.template.html";
		/// <summary>The prefix of a card's UID.</summary>
		public const string UidPrefix = "GC";

		/// <summary>The game name (og:title / h1).</summary>
		public const int MaxNameLength = 80;
		/// <summary>The document <c>&lt;title&gt;</c>.</summary>
		public const int MaxTitleLength = 100;
		/// <summary>The folder and address element.</summary>
		public const int MaxSlugLength = 60;
		/// <summary>The meta description and og:description.</summary>
		public const int MaxDescriptionLength = 300;

		/// <summary>The optional-art block the template keeps or cuts.</summary>
		private const string ImageBlockStart = "<!--IF_IMAGE-->";
		private const string ImageBlockEnd = "<!--END_IF_IMAGE-->";

		/// <summary>The data file served for a revoked card.</summary>
		public const string RevokedData = "{\"revoked\":true}";

		/// <summary>The only page path shape that is produced or accepted.</summary>
		private static readonly Regex s_PagePath = new("^(?:g|gt/[0-9]{8})/[A-Za-z0-9_-]{1,35}/[A-Za-z0-9_-]{1,60}\\z", RegexOptions.CultureInvariant);

		private static readonly Regex s_Playfield = new("^[A-Za-z0-9_-]{1,80}\\z", RegexOptions.CultureInvariant);
		private static readonly Regex s_GrantBase = new("^https?://[^\\s\"<>]+/\\z", RegexOptions.CultureInvariant);
		private static readonly Regex s_GrantId = new("^grant-[A-Za-z0-9_-]{1,56}\\z", RegexOptions.CultureInvariant);
		private static readonly Regex s_GrantCode = new("^[A-Z]{4}(-[A-Z]{4}){3}\\z", RegexOptions.CultureInvariant);

		#region Address

		// The store folder and the page address are one string; named groups carry only the ingredients.
		private static readonly Regex s_StoreFolder = new(
			"^/catalogs/v1/public/(?:_test/(?<date>[0-9]{8})/)?gamecards/(?<uid>[A-Za-z0-9_-]{1,35})/?\\z",
			RegexOptions.CultureInvariant);

		/// <summary>
		/// The address element for a game name: ASCII letters, digits and '_' kept,
		/// accents dropped, every other run becomes one '-'. "play" when nothing is left.
		/// </summary>
		public static string PageSlug(string gameName)
		{
			var slug = new StringBuilder();
			string decomposed = (gameName ?? "").Normalize(NormalizationForm.FormD);

			foreach (char c in decomposed)
			{
				// After FormD decomposition, "é" becomes "e" plus a non-spacing mark; skipping the
				// mark keeps the base letter.
				if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;

				// The c < 128 test keeps only ASCII letters and digits; char.IsLetterOrDigit alone
				// would also accept other scripts.
				if (c < 128 && (char.IsLetterOrDigit(c) || c == '_')) slug.Append(c);
				else if (slug.Length > 0 && slug[slug.Length - 1] != '-') slug.Append('-');

				// The check follows the append, so the slug stops at exactly MaxSlugLength chars
				// before trimming.
				if (slug.Length >= MaxSlugLength) break;
			}

			// Trimming after the loop removes a trailing '-' left by the last run and any leading
			// or trailing '_', so the slug may end shorter than MaxSlugLength.
			string result = slug.ToString().Trim('-', '_');
			return result.Length > 0 ? result : "play";
		}

		/// <summary>The page's file name for a slug.</summary>
		public static string PageFile(string slug) => slug + PageExtension;

		/// <summary>
		/// What a served <c>card.json</c> says to open. Lenient on extra keys, strict on
		/// the two ids: null unless both match their grammar. <c>page</c> is kept only
		/// when it is a valid page path.
		/// </summary>
		public static OpenInvite InviteOf(string cardData)
		{
			try
			{
				// Any valid JSON that is not an object, such as an array or a bare string, is
				// rejected here; malformed JSON is caught below.
				if (JToken.Parse(cardData ?? "") is not JObject doc) return null;

				string grantId = StringAt(doc, "grant_id");
				string grantCode = StringAt(doc, "grant_code");
				string page = StringAt(doc, "page");
				// Both ids must match before any link is built; the page is optional and dropped
				// rather than failing the whole invite.
				return s_GrantId.IsMatch(grantId ?? "") && s_GrantCode.IsMatch(grantCode ?? "")
					? new OpenInvite($"{grantId}/{grantCode}", IsPagePath(page) ? page : null)
					: null;
			}
			catch (JsonException) { return null; }
		}

		/// <summary>
		/// The address to open. Null when it is not to be opened.
		/// </summary>
		public static string InviteLinkOf(string cardData) => InviteOf(cardData)?.Link;

		/// <summary>
		/// Where a published card's data file is found, from its own page path: beside
		/// the page folder.
		/// </summary>
		public static string CardDataUrl(string gamesPublicRoot, string pagePath)
		{
			if (string.IsNullOrWhiteSpace(gamesPublicRoot) || !IsPagePath(pagePath)) return null;
			// The data file sits in the folder holding the page file: "g/AB12/my-game" gives root
			// + "/g/AB12/card.json". IsPagePath guarantees a '/' is present.
			return (gamesPublicRoot.TrimEnd('/') + "/" + pagePath[..pagePath.LastIndexOf('/')] + "/" + DataFile);
		}

		/// <summary>IsPagePath is the shared grammar every producer and consumer names.</summary>
		public static bool IsPagePath(string path) => path != null && s_PagePath.IsMatch(path);

		/// <summary>
		/// The site path inside the games root, not including it. Null when the store
		/// folder is not a card folder or the result is not a valid page path.
		/// </summary>
		public static string PagePath(string storeFolder, string slug)
		{
			Match m = s_StoreFolder.Match(storeFolder ?? "");
			if (!m.Success) return null;
			string page = m.Groups["date"].Success
				? "gt/" + m.Groups["date"].Value + "/" + m.Groups["uid"].Value + "/" + slug
				: "g/" + m.Groups["uid"].Value + "/" + slug;
			// The uid and date come from the store-folder grammar, but the slug is unchecked until
			// this match against the page-path grammar.
			return IsPagePath(page) ? page : null;
		}

		/// <summary>
		/// Where a try-out challenge goes: the card's own page when it has one, the
		/// app's grant address otherwise. The seed is always appended, the playfield
		/// only when it is well-formed.
		/// </summary>
		public static string ChallengeUrl(string appBaseUrl, string gamesPublicRoot, OpenInvite invite, int seed, string playfield)
		{
			// A page path that fails the grammar falls back to the grant address rather than
			// building a link from it.
			string at = !string.IsNullOrWhiteSpace(gamesPublicRoot) && IsPagePath(invite.PagePath)
				? gamesPublicRoot.TrimEnd('/') + "/" + invite.PagePath
				: appBaseUrl.TrimEnd('/') + "/apps/grants/" + invite.Link;
			at += "?seed=" + seed.ToString(CultureInfo.InvariantCulture);
			// The playfield is appended unencoded, so only values matching the letters, digits,
			// '_' and '-' grammar are added.
			if (playfield != null && s_Playfield.IsMatch(playfield)) at += "&playfield=" + playfield;
			return at;
		}

		/// <summary>
		/// The public address of a file in a card's store folder. Null when the root is
		/// missing or the folder is not a card folder.
		/// </summary>
		public static string PublicUrl(string publicRoot, string storeFolder, string fileName)
		{
			if (string.IsNullOrWhiteSpace(publicRoot) || string.IsNullOrEmpty(storeFolder)) return null;
			Match m = s_StoreFolder.Match(storeFolder);
			if (!m.Success) return null;

			string root = publicRoot.TrimEnd('/');
			string uid = m.Groups["uid"].Value;
			// The file name is appended as given; only the root and the store folder are checked.
			return m.Groups["date"].Success
				? $"{root}/gt/{m.Groups["date"].Value}/{uid}/{fileName}"
				: $"{root}/g/{uid}/{fileName}";
		}
		#endregion

		#region Text

		/// <summary>The fields round-tripped off a page we wrote: what is built versus what it says.</summary>
		public sealed record Values(
			string Title, string GameName, string OwnerName, string Description,
			string PageUrl, string GrantBaseUrl, string ImageUrl, int ImageWidth, int ImageHeight);

		/// <summary>Everything the page says, read back; null when its title, <c>og:url</c> or grant base is missing or malformed.</summary>
		public static Values ValuesOf(string pageHtml, string gameName)
		{
			if (string.IsNullOrEmpty(pageHtml)) return null;

			string title = Meta("property", "og:title", pageHtml);
			string pageUrl = Meta("property", "og:url", pageHtml);
			string grantBase = Meta("name", "dorrovan-grant-base", pageHtml);

			// The grant base must be an http or https address ending in '/', so later joins need
			// no slash of their own.
			if (string.IsNullOrEmpty(title) || string.IsNullOrEmpty(pageUrl) || grantBase == null || !s_GrantBase.IsMatch(grantBase))
				return null;

			string image = Meta("property", "og:image", pageHtml);
			// A missing or non-numeric size leaves the value at 0, which Fill then writes as an
			// empty attribute.
			int.TryParse(Meta("property", "og:image:width", pageHtml), out int width);
			int.TryParse(Meta("property", "og:image:height", pageHtml), out int height);

			return new Values(
				title, gameName,
				"",
				Meta("property", "og:description", pageHtml) ?? "",
				pageUrl, grantBase,
				string.IsNullOrEmpty(image) ? null : image, width, height);
		}

		private static string Meta(string attr, string name, string html)
		{
			// Matches the exact <meta> form the template writes.
			Match m = Regex.Match(html, $"<meta {attr}=\"{Regex.Escape(name)}\" content=\"([^\"]*)\">", RegexOptions.CultureInvariant);
			return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value) : null;
		}

		/// <summary>
		/// Fill the template. Every value passes <see cref="Clean"/> then HTML encoding,
		/// and a missing image cuts the section that needs it rather than printing an
		/// empty tag.
		/// </summary>
		public static string Fill(string template, Values v)
		{
			if (template == null) throw new ArgumentNullException(nameof(template));

			string html = template;

			// Cut the OPTIONAL image block too while cutting the unused blocks below:
			// the two concerns differ, so RemoveBlocks carries no hardcoded delimiter
			// pair, and the delimited body must not be printed with the markers left in.
			bool hasImage = !string.IsNullOrEmpty(v.ImageUrl);
			// With no image, the whole optional block is cut with its markers; with one, only the
			// markers go and the body stays.
			if (!hasImage) html = RemoveBlocks(html, ImageBlockStart, ImageBlockEnd);
			else html = html.Replace(ImageBlockStart, "").Replace(ImageBlockEnd, "");
			// Runs after the image markers are handled so that every remaining HTML comment,
			// including the template's own notes, is stripped and never served.
			html = RemoveBlocks(html, "<!--", "-->");

			var map = new Dictionary<string, string>
			{
				["{{TITLE}}"] = Clean(v.Title, MaxTitleLength),
				["{{GAME_NAME}}"] = Clean(v.GameName, MaxNameLength),
				["{{OWNER_NAME}}"] = Clean(v.OwnerName, MaxNameLength),
				["{{DESCRIPTION}}"] = Clean(v.Description, MaxDescriptionLength),
				["{{PAGE_URL}}"] = v.PageUrl ?? "",
				["{{GRANT_BASE_URL}}"] = v.GrantBaseUrl ?? "",
				["{{IMAGE_URL}}"] = v.ImageUrl ?? "",
				["{{IMAGE_W}}"] = v.ImageWidth > 0 ? v.ImageWidth.ToString() : "",
				["{{IMAGE_H}}"] = v.ImageHeight > 0 ? v.ImageHeight.ToString() : "",
				["{{TWITTER_CARD}}"] = hasImage ? "summary_large_image" : "summary"
			};

			// Values are HTML-encoded at insertion, so a placeholder text typed into a name is
			// encoded and never becomes markup; placeholders are replaced in dictionary order.
			foreach (KeyValuePair<string, string> pair in map)
				html = html.Replace(pair.Key, WebUtility.HtmlEncode(pair.Value));

			return html;
		}

		/// <summary>
		/// The data file served next to the card: the project, the grant id and code,
		/// and the card's own page path when it is a valid one.
		/// </summary>
		public static string Data(string projectUid, string grantId, string grantCode, string pagePath = null)
		{
			var doc = new Dictionary<string, string> { ["project_uid"] = projectUid, ["grant_id"] = grantId, ["grant_code"] = grantCode };
			// The page key is written only for a valid page path, matching what InviteOf accepts
			// when reading it back.
			if (IsPagePath(pagePath)) doc["page"] = pagePath;
			return JsonConvert.SerializeObject(doc);
		}

		/// <summary>
		/// The catalog entry's description of an open invite.
		/// </summary>
		public static string EntryDescription(string projectUid, string grantId) =>
			$"Open invite {grantId} of {projectUid}";
		#endregion

		#region Name and finds

		/// <summary>The localized page title for a game name.</summary>
		public static string Title(string gameName) => string.Format(Localizer.Get("game_card_title"), Clean(gameName, MaxNameLength));

		/// <summary>The typed text, trimmed with white-space runs collapsed to one space; the fallback when nothing was typed.</summary>
		public static string OrDefault(string typed, string fallback)
		{
			// Inner runs of spaces, tabs or line breaks become one space so the typed name is a
			// single line.
			if (!string.IsNullOrWhiteSpace(typed)) return Regex.Replace(typed.Trim(), "\\s+", " ");
			return fallback;
		}

		/// <summary>
		/// A description for this game: a localized frame around the cleaned fields.
		/// <paramref name="maxSeats"/> of 1 reads as solo.
		/// </summary>
		public static string Description(string gameName, string ownerName, int maxSeats)
		{
			string name = Clean(gameName, MaxNameLength);
			string owner = Clean(ownerName, MaxNameLength);

			// maxSeats of 1 reads as solo; every other value, including 0 or negatives, uses the
			// multi text.
			string text = string.Format(Localizer.Get(maxSeats == 1 ? "game_card_description_solo" : "game_card_description_multi"), name);
			if (owner.Length > 0) text += " " + string.Format(Localizer.Get("game_card_designed_by"), owner);
			return text;
		}

		/// <summary>Pixel dimensions from a JPEG's own frame header. Null when not a decodable JPEG.</summary>
		public static (int width, int height)? ReadJpegSize(byte[] bytes)
		{
			if (bytes == null || bytes.Length < 4 || bytes[0] != 0xFF || bytes[1] != 0xD8)
				return null;

			int i = 2;
			while (i + 3 < bytes.Length)
			{
				if (bytes[i] != 0xFF) return null;
				byte marker = bytes[i + 1];
				// A run of 0xFF bytes is fill before a marker; step one byte so the next loop sees
				// the real marker.
				if (marker == 0xFF) { i++; continue; }
				if (marker == 0xD9 || marker == 0xDA) return null; // EOI / SOS: no frame header before the image data
				int length = (bytes[i + 2] << 8) | bytes[i + 3];
				// A length under 2 could not cover its own length field and would stall or move
				// the walk backwards.
				if (length < 2) return null;

				// SOFn markers: 196 is DHT, 200 JPG, 204 DAC.
				if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
				{
					// The frame header holds the segment length, precision, then height and width
					// as big-endian 16-bit values at offsets 5-6 and 7-8; this check keeps index 8
					// inside the array.
					if (i + 8 >= bytes.Length) return null;
					int height = (bytes[i + 5] << 8) | bytes[i + 6];
					int width = (bytes[i + 7] << 8) | bytes[i + 8];
					return width > 0 && height > 0 ? ((int, int)?)(width, height) : null;
				}

				// Skip the two marker bytes plus the segment, whose length counts its own two
				// length bytes; a length of 16 at i = 2 moves i to 20.
				i += 2 + length;
			}

			return null;
		}

		/// <summary>Remove every <paramref name="start"/>...<paramref name="end"/> span, delimiters included, leaving the rest untouched.</summary>
		private static string RemoveBlocks(string html, string start, string end)
		{
			var result = new StringBuilder(html.Length);
			int i = 0;

			while (true)
			{
				int open = html.IndexOf(start, i, StringComparison.Ordinal);
				if (open < 0)
				{
					result.Append(html, i, html.Length - i);
					break;
				}

				// The search for the end starts at the opening, so a delimiter pair that overlaps
				// is not matched twice; with no end, the rest is kept unchanged.
				int close = html.IndexOf(end, open, StringComparison.Ordinal);
				if (close < 0)
				{
					result.Append(html, i, html.Length - i);
					break;
				}

				result.Append(html, i, open - i);
				i = close + end.Length;
			}

			return result.ToString();
		}

		/// <summary>
		/// Drop control characters and bidirectional control characters (text the
		/// browser would display reordered), then cut to <paramref name="max"/> with
		/// an ellipsis. ZWJ and friends stay: they compose emoji.
		/// </summary>
		private static string Clean(string s, int max)
		{
			if (string.IsNullOrWhiteSpace(s)) return "";

			var keep = new StringBuilder(s.Length);
			foreach (char c in s.Trim())
			{
				// Dropping happens after the trim and before the length check, so removed
				// characters never count against max.
				if (char.IsControl(c) || IsBidiControl(c)) continue;
				keep.Append(c);
			}
			string t = keep.ToString();
			if (t.Length <= max) return t;
			// Never end a kept string on a lone high surrogate.
			int cut = max;
			// Cutting between a surrogate pair would leave half a character; stepping back one
			// keeps the pair whole, so the result may be one char shorter than max before the
			// ellipsis.
			if (char.IsHighSurrogate(t[cut - 1])) cut--;
			// The ellipsis is added after the cut, so the result can be max + 1 chars long.
			return t.Substring(0, cut).TrimEnd() + "…";
		}

		private static bool IsBidiControl(char c) =>
			c == '\u200E' || c == '\u200F' || c == '\u061C'    // LRM RLM ALM
			|| (c >= '\u202A' && c <= '\u202E')                 // LRE RLE PDF LRO RLO
			|| (c >= '\u2066' && c <= '\u2069');                // LRI RLI FSI PDI
		#endregion

		#region the served card.json, parsed

		private static string StringAt(JObject doc, string key)
		{
			JToken t = doc[key];
			// Only JSON strings count; a number or object under the key reads as absent rather
			// than being converted.
			return t != null && t.Type == JTokenType.String ? (string)doc[key] : null;
		}
		#endregion

		#region requests
		public sealed record OpenInvite(string Link, string PagePath);
		#endregion
	}
}
