namespace Ironbound.Configuration
{
    /// <summary>
    /// Each member's number comes from its position, so inserting a member shifts every later one.
    /// </summary>
    internal enum HudStyle
    {
        Vanilla,
        Ironbound
    }

    internal enum PanelStyle
    {
        FollowHud,
        Vanilla,
        Ironbound
    }

    internal enum InventoryStyle
    {
        FollowHud,
        Vanilla,
        Ironbound
    }

    internal enum FrameEdges
    {
        Solid,
        Chipped
    }

    internal enum HudBackground
    {
        None,
        Shade,
        Plate
    }

    internal enum ProvisionPlacement
    {
        BesidePower,
        AfterHotbar
    }

    /// <summary>
    /// Row-major, so HudPlacement.Apply reads the column as i % 3 and the row as i / 3, in the
    /// same order as TextAnchor.
    /// </summary>
    internal enum ScreenAnchor
    {
        TopLeft,
        TopCenter,
        TopRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        BottomLeft,
        BottomCenter,
        BottomRight
    }
}
