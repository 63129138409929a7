namespace lanrovel.shared.CatalogsMgr {
    /// <summary>
    /// Asks for a signed grant giving a level of access to one catalog for a duration.
    /// </summary>
	public class CatalogGrantRequest {

		/// <summary>
		/// CatalogUid has no default and may be null.
		/// </summary>
		public string CatalogUid { get; set; }

		public string AccessLevel { get; set; } = "ro";

		/// <summary>
		/// The default duration is 14400 seconds, which is 4 hours.
		/// </summary>
		public int DurationInSecs { get; set; } = 14400;
	}
}
