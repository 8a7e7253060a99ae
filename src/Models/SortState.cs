/*
 * Holds the name of the property to sort by and the sort direction.
 */
using System.ComponentModel;

namespace LanriLor.Models
{
    public class SortState
    {
        public string PropertyName { get; set; } = string.Empty;
        public ListSortDirection Direction { get; set; }
    }
}
