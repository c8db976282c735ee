/*
 * Lists the drawable shape kinds and the editor tools, which add Select to them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace RefDrop.Editor;

public enum ShapeType
{
    Arrow,
    Rect,
    Ellipse,
    Text,
    Blur
}

public enum ToolId
{
    Select,
    Arrow,
    Rect,
    Ellipse,
    Text,
    Blur
}
