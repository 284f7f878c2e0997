namespace Dalrafen.Abp.ORMCore.Data;

/// <summary>
/// One page of a list: the rows of page <see cref="PageIndex"/> (from 1) and the count of all matching rows.
/// </summary>
public class PageListModel<T>
{
    public PageListModel(long totalCount, List<T> list, int pageIndex, int pageSize)
    {
        TotalCount = totalCount;
        List = list;
        PageIndex = pageIndex;
        PageSize = pageSize;
    }

    public long TotalCount { get; }

    public List<T> List { get; }

    public int PageIndex { get; }

    public int PageSize { get; }
}
