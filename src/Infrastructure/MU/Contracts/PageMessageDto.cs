/*
 * Generic page of results, with counters for the current page, page count, page size, total rows
 * and start index.
 */
using System.Collections.Generic;
using System.Linq;

namespace MonitorIntegracaoFusion.Infrastructure.MU.Contracts
{
    public class PageMessageDto<T>
    {
        public IEnumerable<T> Entities { get; set; }
        /// <summary>
        /// False both for null and for an empty sequence. Any() begins enumerating Entities, so a
        /// lazy query behind it runs again on every read.
        /// </summary>
        public bool HasEntities { get => Entities != null && Entities.Any(); }
        public int ActualPage { get; set; }
        public bool IsLastPage { get; set; }
        public int PageCount { get; set; }
        public int PageSize { get; set; }
        public int RowsCount { get; set; }
        public int StartIndex { get; set; }
    }
}
