/*
 * Mirrors the native build menu's state into plain lists for a custom view and sends user actions
 * back to native private methods through reflection. Refresh takes a search query. It re-reads the
 * selected list, the visible category tags, the heading and the repair piece. Then it walks the
 * native piece buttons, filling one cached Entry per Piece with name, search text, buildability,
 * favourite and free state, and how many times it can be built. Visible is the subset matching
 * every query term and the availability setting. The other methods forward choices, hovers, clicks
 * and favourite toggles to the native menu.
 */
using System.Reflection;
using HarmonyLib;

namespace Ironbound.UI.Windows;

internal sealed class BuildMenuData(BuildUi owner, Ironbound.Configuration.InterfaceSettings settings)
{
    /// <summary>
    /// Reflection handles are resolved once per type load and shared by all instances.
    /// </summary>
    private static readonly FieldInfo Buttons = AccessTools.Field(typeof(BuildUi), "m_pieceButtons");
    private static readonly FieldInfo Tags = AccessTools.Field(typeof(BuildUi), "m_tagButtons");
    private static readonly FieldInfo ShowAll = AccessTools.Field(typeof(BuildUi), "m_showAllTagsButton");
    private static readonly FieldInfo TagToggle = AccessTools.Field(typeof(BuildUiTagButton), "m_toggledOnObject");
    private static readonly FieldInfo TagName = AccessTools.Field(typeof(BuildUiTagButton), "m_displayName");
    private static readonly FieldInfo NativeIcon = AccessTools.Field(typeof(BuildUiPieceButton), "m_icon");
    private static readonly FieldInfo NativeUpgrade = AccessTools.Field(typeof(BuildUiPieceButton), "m_upgradeArrow");
    private static readonly FieldInfo CurrentList = AccessTools.Field(typeof(BuildUi), "m_currentPieceList");
    private static readonly FieldInfo Special = AccessTools.Field(typeof(BuildUi), "m_specialPieceButton");
    private static readonly System.Action<BuildUi, int, bool> SelectList = AccessTools.MethodDelegate<System.Action<BuildUi, int, bool>>(AccessTools.Method(typeof(BuildUi), "SelectPieceList"));
    private static readonly System.Action<BuildUi, BuildUiPieceButton> HoverPiece = AccessTools.MethodDelegate<System.Action<BuildUi, BuildUiPieceButton>>(AccessTools.Method(typeof(BuildUi), "OnHoverPiece"));
    private static readonly System.Action<BuildUiPieceButton> ClickPiece = AccessTools.MethodDelegate<System.Action<BuildUiPieceButton>>(AccessTools.Method(typeof(BuildUiPieceButton), "OnClickButton"));
    private static readonly System.Action<BuildUi, Piece> SelectPiece = AccessTools.MethodDelegate<System.Action<BuildUi, Piece>>(AccessTools.Method(typeof(BuildUi), "OnSelectPiece"));
    private static readonly System.Func<BuildUi, Piece, bool> IsFavorite = AccessTools.MethodDelegate<System.Func<BuildUi, Piece, bool>>(AccessTools.Method(typeof(BuildUi), "IsFavoritePiece"));
    private static readonly System.Func<BuildUi, Piece, int, bool> AddFavorite = AccessTools.MethodDelegate<System.Func<BuildUi, Piece, int, bool>>(AccessTools.Method(typeof(BuildUi), "ToggleFavorite"));
    private static readonly System.Action<BuildUi, Piece> RemoveFavorite = AccessTools.MethodDelegate<System.Action<BuildUi, Piece>>(AccessTools.Method(typeof(BuildUi), "RemoveFromFavorites"));
    /// <summary>
    /// Entries persist across Refresh calls, so their per-refresh fields are overwritten each time;
    /// only the localised text is computed once.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<Piece, Entry> cache = new();
    private ZNetScene scene;

    /// <summary>
    /// The native index of the current piece list; 1, 2 and 3 map to named headings in Refresh.
    /// </summary>
    internal int Tab;
    internal string Heading = "Building";
    internal Piece Repair;
    internal bool NearbyAllowed;
    internal readonly System.Collections.Generic.List<Entry> Pieces = new(), Visible = new();
    internal readonly System.Collections.Generic.List<Category> Categories = new();
    internal readonly System.Collections.Generic.Dictionary<string, Stock> Materials = new();

    internal sealed class Entry
    {
        internal Piece Piece;
        internal BuildUiPieceButton Source;
        internal string Name = "", Description = "", Search = "";
        internal bool Buildable, Favorite, Free;
        internal int Capacity;
        internal UnityEngine.Sprite UpgradeIcon;
    }

    internal sealed class Category
    {
        internal BuildUiTagButton Source;
        internal bool Selected;
        internal string Name = "";
    }

    /// <summary>
    /// Bag and Chests are kept apart for display; Total is their sum.
    /// </summary>
    internal readonly struct Stock(int bag, int chests)
    {
        internal readonly int Bag = bag, Chests = chests;
        internal int Total => Bag + Chests;
    }

    internal Entry Read(Piece piece)
    {
        // Text is localised only on the first read of a piece.
        if (cache.TryGetValue(piece, out Entry entry)) return entry;
        entry = new Entry { Piece = piece, Name = Local(piece.m_name), Description = Local(piece.m_description) };
        // Including the names of required materials lets a search for a material find the pieces
        // that use it.
        entry.Search = entry.Name + " " + entry.Description;
        foreach (Piece.Requirement requirement in piece.m_resources)
            if (requirement.m_resItem) entry.Search += " " + Local(requirement.m_resItem.m_itemData.m_shared.m_name);
        cache.Add(piece, entry);
        return entry;
    }

    internal void Refresh(string query)
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        // A new scene instance clears the cache so entries from the previous scene are not reused.
        if (scene != ZNetScene.instance) { scene = ZNetScene.instance; cache.Clear(); }
        Tab = (int)CurrentList.GetValue(owner); Categories.Clear();
        BuildUiTagButton all = ShowAll.GetValue(owner) as BuildUiTagButton;
        // Show-all comes first, and the loop below skips it so it is not listed twice.
        if (all && all.gameObject.activeInHierarchy) AddCategory(all);
        if (Tags.GetValue(owner) is System.Collections.Generic.List<BuildUiTagButton> tags)
            foreach (BuildUiTagButton tag in tags)
                if (tag && tag != all && tag.gameObject.activeInHierarchy) AddCategory(tag);
        Heading = Tab switch { 1 => "Materials", 2 => "Recent", 3 => "Favourites", _ => "Building" };
        // A selected category overrides the tab heading; if several are selected, the last one
        // wins.
        foreach (Category category in Categories) if (category.Selected) Heading = category.Name;
        Repair = Special.GetValue(owner) is BuildUiPieceButton special && special ? special.Piece : null;
        Pieces.Clear(); Visible.Clear(); Materials.Clear();
        // Nearby counting needs the storage feature enabled and a registry present. The using
        // scope is disposed when Refresh returns and stays null when not allowed.
        NearbyAllowed = Ironbound.Features.NearbyStorage.StorageRuntime.Settings is { Enabled.Value: true } && Ironbound.Features.NearbyStorage.StorageRuntime.Registry != null;
        using Ironbound.Features.NearbyStorage.ResourceScope nearby = NearbyAllowed && settings.BuildCountNearby.Value ? new(player, Ironbound.Features.NearbyStorage.StorageRuntime.Registry!, false, false) : null;
        // An empty query yields no terms, so every piece matches.
        string[] terms = query.Trim().Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
        // If the field is not a list, Refresh returns with Pieces and Visible empty.
        if (Buttons.GetValue(owner) is not System.Collections.Generic.List<BuildUiPieceButton> buttons) return;
        foreach (BuildUiPieceButton button in buttons)
        {
            if (!button || !button.Piece) continue;
            Entry entry = Read(button.Piece);
            entry.Source = button;
            entry.UpgradeIcon = NativeUpgrade.GetValue(button) is UnityEngine.UI.Image arrow ? arrow.sprite : null;
            UnityEngine.Color color = NativeIcon.GetValue(button) is UnityEngine.UI.Image icon ? icon.color : UnityEngine.Color.white;
            // A piece counts as buildable only when its native icon is near white; any tint marks
            // it unavailable.
            entry.Buildable = color.r > 0.95f && color.g > 0.95f && color.b > 0.95f;
            entry.Favorite = IsFavorite(owner, entry.Piece);
            entry.Free = player.NoCostCheat() || (ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(entry.Piece.FreeBuildKey()));
            // Capacity is the minimum over requirements of floor(total / amount). For 10 wood and
            // 4 stone with 25 wood and 7 stone held, that is min(2, 1) = 1.
            entry.Capacity = int.MaxValue;
            foreach (Piece.Requirement requirement in entry.Piece.m_resources)
            {
                if (!requirement.m_resItem || requirement.m_amount <= 0) continue;
                string name = requirement.m_resItem.m_itemData.m_shared.m_name;
                // Each material is counted once per Refresh and shared by every piece that needs
                // it.
                if (!Materials.TryGetValue(name, out Stock stock))
                {
                    int bag = player.GetInventory().CountItems(name);
                    int chests = nearby?.Count(name, -1, true) ?? 0;
                    // Bag is stored as the inventory count minus the nearby count, so Total equals
                    // the inventory count.
                    stock = new Stock(bag - chests, chests);
                    Materials.Add(name, stock);
                }
                entry.Capacity = UnityEngine.Mathf.Min(entry.Capacity, stock.Total / requirement.m_amount);
            }
            // No counted requirement leaves Capacity at its start value, so the piece is treated
            // as free.
            if (entry.Capacity == int.MaxValue) entry.Free = true;
            // Free pieces report 0, so a Capacity of 0 means either free or unaffordable; check
            // Free to tell them apart.
            if (entry.Free) entry.Capacity = 0;
            Pieces.Add(entry);
            bool match = true;
            foreach (string term in terms)
                if (entry.Search.IndexOf(term, System.StringComparison.CurrentCultureIgnoreCase) < 0) { match = false; break; }
            // Pieces keeps every entry; only Visible is filtered by the query and the availability
            // setting.
            if (!match || (settings.BuildOnlyAvailable.Value && !entry.Buildable)) continue;
            Visible.Add(entry);
        }
    }

    private void AddCategory(BuildUiTagButton source)
    {
        string name = TagName.GetValue(source) as string;
        // Falls back to the button's current text when the display name field is empty or not a
        // string.
        if (string.IsNullOrEmpty(name)) name = source.CurrentText;
        Categories.Add(new Category { Source = source, Name = Local(name), Selected = TagToggle.GetValue(source) is UnityEngine.GameObject toggledOn && toggledOn.activeSelf });
    }

    internal void SwitchTab(int index) => SelectList(owner, index, true);
    /// <summary>
    /// Selection is forwarded only when the local player's build tool reports the piece as
    /// available.
    /// </summary>
    internal void Choose(Piece piece) { if (Player.m_localPlayer && Player.m_localPlayer.GetBuildTool() && Player.m_localPlayer.GetBuildTool().IsPieceAvailable(piece)) SelectPiece(owner, piece); }
    /// <summary>
    /// Native buttons can be reused for other pieces, so a Source that now shows a different piece
    /// is treated as no hover.
    /// </summary>
    internal void Hover(Entry entry) => HoverPiece(owner, entry != null && entry.Source && entry.Source.Piece == entry.Piece ? entry.Source : null);
    internal void Click(Entry entry) { if (entry.Source && entry.Source.Piece == entry.Piece) ClickPiece(entry.Source); }
    internal void Favorite(Piece piece)
    {
        // Removes the piece when it is already a favourite and adds it otherwise. The native
        // buttons are then rebuilt so they show the change.
        if (IsFavorite(owner, piece)) RemoveFavorite(owner, piece); else AddFavorite(owner, piece, -1);
        AccessTools.Method(typeof(BuildUi), "UpdatePieceButtons").Invoke(owner, null);
    }
    /// <summary>
    /// Null text is localised as an empty string.
    /// </summary>
    internal static string Local(string text) => Localization.instance.Localize(text ?? "");
}
