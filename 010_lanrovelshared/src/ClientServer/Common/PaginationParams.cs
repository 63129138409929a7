/*
 * Holds a requested page number and page size, with the size capped at fifty.
 */
namespace lanrovel.shared.ClientServer.Common {
    public class PaginationParams {
        private const int MaxPageSize = 50;

        public int Page { get; set; } = 1;
        private int _pageSize = 10;

        public int PageSize {
            get { return _pageSize; }
            // A value of 80 is stored as 50; zero and negative values pass through unchanged.
            set { _pageSize = value > MaxPageSize ? MaxPageSize : value; }
        }
    }
}
