/*
 * Plain state objects for searching and sorting sounds. A filter holds tags that include or
 * exclude text plus a global-or-folder scope flag, and the sort state holds a column name and
 * direction.
 */
namespace SoundManager.Components.Pages.MainComponents
{
    /// <summary>
    /// 单个搜索标签
    /// </summary>
    public class SearchTag
    {
        public string Text { get; set; } = string.Empty;
        public bool IsExclude { get; set; }
    }

    /// <summary>
    /// 搜索状态
    /// </summary>
    public class SearchFilter
    {
        public List<SearchTag> Tags { get; set; } = new();

        /// <summary>
        /// true:全局搜索 false:当前文件夹搜索
        /// </summary>
        public bool IsGlobal { get; set; } = true;
    }

    /// <summary>
    /// 当前排序状态
    /// </summary>
    public class SoundSortState
    {
        public string OrderBy { get; set; } = "Name";
        public bool IsAscending { get; set; } = true;
    }
}
