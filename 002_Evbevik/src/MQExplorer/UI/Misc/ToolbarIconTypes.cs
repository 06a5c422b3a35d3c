/*
 * Toolbar icon kinds numbered from zero in declaration order, so adding or removing a member
 * changes the numeric value of every member after it.
 */
namespace MQExplorer.UI.Misc
{
    public enum ToolbarIconTypes
    {
        Add,
        AddComputer,
        AddGroup,
        AddMessage,
        AddRemoveColumns,
        BulkPaste,
        Copy,
        Cut,
        Delete,
        Edit,
        EditFilter,
        EditMessage,
        Grouping,
        Load,
        NewTab,
        Paste,
        Refresh,
        Save,
        ArrowGreenRight,
        ArrowBlueLeft,
        Equal,
        NotEqual,
        PageStart,
        PageEnd,
        PageNext,
        PagePrev
    }
}
