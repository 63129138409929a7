/*
 * Holds one page of results with its page number, size and totals. The counted constructor derives
 * the page total, while the parameterless one yields a single empty page of ten.
 */
using System;
using System.Collections.Generic;

namespace lanrovel.shared.ClientServer.Common {
    public class PagedList<T> {
        public List<T> Items { get; set; }
        public int CurrentPage { get; set; }
        public int TotalPages { get; set; }
        public int PageSize { get; set; }
        public int TotalCount { get; set; }

        public PagedList(List<T> items, int count, int page, int pageSize) {
            Items = items;
            CurrentPage = page;
            PageSize = pageSize;
            TotalCount = count;
            // Rounds up: 45 items at 20 per page give ceiling(2.25) = 3 pages, and a count of 0
            // gives 0 pages.
            TotalPages = (int)Math.Ceiling(count / (double)pageSize);
        }

        /// <summary>
        /// A plain empty result with the given page size.
        /// </summary>
        public static PagedList<T> Empty(int pageSize) => new() { PageSize = pageSize };

        /// <summary>
        /// Also backs Empty, which only replaces PageSize, so an Empty result keeps TotalPages at
        /// 1.
        /// </summary>
        public PagedList() {
            Items = new List<T>();
            CurrentPage = 0;
            PageSize = 10;
            TotalCount = 0;
            TotalPages = 1;
        }
    }
}
