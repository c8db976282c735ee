namespace RefDrop.Views;

/// <summary>The eight resize grips of a region selection, clockwise from the top-left corner.</summary>
internal enum Handle { TopLeft, Top, TopRight, Right, BottomRight, Bottom, BottomLeft, Left }
