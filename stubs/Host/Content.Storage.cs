// Host content for the nearby-chest jobs: a private chest, a ward its creator switches on and off, and a cart that holds a chest.

namespace Host
{
    public static partial class Content
    {
        private static void Storage()
        {
            Word("piece_use", "Use");
            var personal = Prefab("piece_chest_private", typeof(ZNetView), typeof(Piece), typeof(Container));
            Piece(personal, "$piece_chest_private", "Personal chest", ("Wood", 10));
            Container box = personal.GetComponent<Container>();
            box.m_name = "$piece_chest_private";
            box.m_privacy = true;
            var ward = Prefab("guard_stone", typeof(ZNetView), typeof(Piece), typeof(PrivateArea));
            Piece(ward, "$piece_guardstone", "Ward", ("Wood", 5));
            ward.GetComponent<PrivateArea>().m_name = "$piece_guardstone";
            Word("piece_guardstone_active", "Active");
            Word("piece_guardstone_inactive", "Inactive");
            var cart = Prefab("Cart", typeof(ZNetView), typeof(Piece), typeof(Vagon), typeof(Container));
            Piece(cart, "$tool_cart", "Cart", ("Wood", 10));
            Container load = cart.GetComponent<Container>();
            load.m_name = "$tool_cart";
            load.m_wagon = cart.GetComponent<Vagon>();
        }
    }
}
