// Host commands: the player's typed input (keys, mouse, pointer, text) and the game's own actions (spawn, give, use, damage, death, console), each returning what it prints.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Host
{
    public sealed partial class Session
    {
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        /// <summary>
        /// Runs one command line and returns what it prints (empty for none). Blank lines and
        /// "#" comments do nothing. Input commands run the frame that takes the input.
        /// </summary>
        public string Run(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) return "";
            int space = line.IndexOf(' ');
            string name = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            string[] args = rest.Length == 0 ? new string[0] : rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (name)
            {
                case "wait": Frames(args.Length > 0 ? Mathf.RoundToInt(Number(args[0]) * 50f) : 1); return "";
                case "key": return Key(rest);
                case "hold": SetKeys(rest, true); EngineHost.Frame(); return "";
                case "release": SetKeys(rest, false); EngineHost.Frame(); return "";
                case "mouse": EngineHost.MouseDelta(new Vector2(Number(args[0]), Number(args[1]))); EngineHost.Frame(); return "";
                case "stick": EngineHost.Stick(new Vector2(Number(args[0]), Number(args[1]))); EngineHost.Frame(); return "";
                case "scroll": EngineHost.Scroll(Number(args[0])); EngineHost.Frame(); return "";
                case "type": EngineHost.Type(rest.Replace("\\n", "\n").Replace("\\b", "\b")); EngineHost.Frame(); return "";
                case "click": return Pointer(rest, "click", PointerEventData.InputButton.Left);
                case "rclick": return Pointer(rest, "click", PointerEventData.InputButton.Right);
                case "mclick": return Pointer(rest, "click", PointerEventData.InputButton.Middle);
                case "hover": return Pointer(rest, "enter", PointerEventData.InputButton.Left);
                case "ui": return UiTree.Print(rest);
                case "spawn": return Spawn(args);
                case "build": return Build(rest);
                case "move": return Move(args);
                case "look": return Look(rest);
                case "give": return Give(args);
                case "put": return Put(args);
                case "equip": return Equip(rest);
                case "use": return Use(rest);
                case "hurt": return Hurt(Number(args[0]), args.Length > 1 ? args[1] : "damage");
                case "die": return Die();
                case "attack": return Attack();
                case "inv": return rest.Length == 0 ? RequirePlayer() ?? Inventory(Player.GetInventory()) : Inventory(Container(rest)?.GetInventory(), rest);
                case "player": return RequirePlayer() ?? Describe(Player);
                case "console": return ConsoleLine(rest);
                case "language": return Language(rest);
                case "disconnect": return Leave();
                case "quit": Quit(); return "";
                default: return "unknown command: " + name;
            }
        }

        private static float Number(string text) => float.Parse(text, NumberStyles.Float, Invariant);

        private string RequirePlayer() => Player ? null : "no local player";

        // Input

        private static string Key(string keys)
        {
            SetKeys(keys, true);
            EngineHost.Frame();
            SetKeys(keys, false);
            EngineHost.Frame();
            return "";
        }

        /// <summary>Holds or releases each key of "LeftControl+F" (engine KeyCode names; digits stand for Alpha keys).</summary>
        private static void SetKeys(string keys, bool held)
        {
            foreach (string key in keys.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                string name = key.Length == 1 && char.IsDigit(key[0]) ? "Alpha" + key : key;
                EngineHost.SetKey((KeyCode)Enum.Parse(typeof(KeyCode), name, true), held);
            }
        }

        /// <summary>Moves the pointer onto the named object and clicks there (or only moves there, for hover).</summary>
        private static string Pointer(string target, string action, PointerEventData.InputButton button)
        {
            GameObject found = UiTree.Find(target);
            if (!found) return "no visible UI object " + target;
            // The pointer goes where the object shows; what takes it there is what lies on top.
            GameObject at = UiTree.At(UiTree.Centre(found));
            if (!at) at = found;
            bool taken = action == "enter" ? ExecuteEvents.GetEventHandler<IPointerEnterHandler>(at)
                : ExecuteEvents.GetEventHandler<IPointerClickHandler>(at) || ExecuteEvents.GetEventHandler<IPointerDownHandler>(at);
            string path = UiTree.Path(at.transform);
            EngineHost.Pointer(at, action, button);
            EngineHost.Frame();
            return taken ? "" : "nothing takes the pointer at " + path;
        }

        // World

        /// <summary>Places a copy of a prefab (2 m in front of the player when no place is given) and names it for look and put.</summary>
        private string Spawn(string[] args)
        {
            if (args.Length == 0) return "usage: spawn PREFAB [NAME] [X Y Z]";
            GameObject prefab = ZNetScene.instance.GetPrefab(args[0]);
            if (!prefab) return "no prefab " + args[0];
            string name = args.Length == 2 || args.Length == 5 ? args[1] : args[0];
            int at = args.Length >= 5 ? 2 : 1;
            Vector3 position = args.Length >= 4
                ? new Vector3(Number(args[at]), Number(args[at + 1]), Number(args[at + 2]))
                : Player ? Player.transform.position + Player.transform.rotation * Vector3.forward * 2f : Vector3.zero;
            GameObject spawned = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
            string key = name;
            for (int i = 2; named.TryGetValue(key, out GameObject other) && other; i++) key = name + i;
            named[key] = spawned;
            EngineHost.Frame();
            return "spawned " + args[0] + " as " + key + " at " + Format(position);
        }

        /// <summary>The player builds a piece in front of itself, as placing it with the hammer does: it needs and takes the piece's resources; it is named as spawn names.</summary>
        private string Build(string name)
        {
            if (RequirePlayer() is string missing) return missing;
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            Piece piece = prefab ? prefab.GetComponent<Piece>() : null;
            if (!piece) return "no piece " + name;
            var before = new HashSet<Piece>(UnityEngine.Object.FindObjectsOfType<Piece>());
            bool built = Player.TryPlacePiece(piece);
            Piece placed = UnityEngine.Object.FindObjectsOfType<Piece>().FirstOrDefault(p => !before.Contains(p));
            EngineHost.Frame();
            if (!built || !placed) return "cannot build " + name;
            // The built piece is named as a spawned one is, so look and put can reach each of several.
            string key = name;
            for (int i = 2; named.TryGetValue(key, out GameObject other) && other; i++) key = name + i;
            named[key] = placed.gameObject;
            return "built " + name + " as " + key + " at " + Format(placed.transform.position);
        }

        private string Move(string[] args)
        {
            if (RequirePlayer() is string missing) return missing;
            Player.transform.position = new Vector3(Number(args[0]), Number(args[1]), Number(args[2]));
            EngineHost.Frame();
            return "";
        }

        /// <summary>A named world object: one the host spawned, else a live networked object of that prefab; "NAME/PART" is a part of it (a station's switch).</summary>
        public GameObject Find(string name)
        {
            int slash = name.IndexOf('/');
            if (slash > 0)
            {
                GameObject whole = Find(name.Substring(0, slash));
                Transform part = whole ? whole.transform.Find(name.Substring(slash + 1)) : null;
                return part ? part.gameObject : null;
            }
            if (named.TryGetValue(name, out GameObject go) && go) return go;
            foreach (ZNetView view in UnityEngine.Object.FindObjectsOfType<ZNetView>())
            {
                if (string.Equals(Utils.GetPrefabName(view.gameObject), name, StringComparison.OrdinalIgnoreCase)) return view.gameObject;
            }
            return null;
        }

        private Container Container(string name)
        {
            GameObject go = Find(name);
            return go ? go.GetComponentInChildren<Container>() : null;
        }

        /// <summary>Aims the crosshair at the object; the player hovers it within reach and the HUD shows its text.</summary>
        private string Look(string name)
        {
            if (RequirePlayer() is string missing) return missing;
            GameObject target = Find(name);
            if (!target) return "nothing named " + name;
            Player.m_lookTarget = target;
            EngineHost.Frame();
            if (!Player.GetHoverObject()) return name + " is out of reach";
            if (Hud.instance) return Hud.instance.m_hoverName.text;
            Hoverable hoverable = target.GetComponentInParent<Hoverable>();
            return hoverable != null ? Localization.instance.Localize(hoverable.GetHoverText()) : "";
        }

        private string Give(string[] args)
        {
            if (RequirePlayer() is string missing) return missing;
            return Add(Player.GetInventory(), args, 0);
        }

        private string Put(string[] args)
        {
            if (args.Length < 2) return "usage: put NAME ITEM [N]";
            Container container = Container(args[0]);
            if (!container) return "no container " + args[0];
            return Add(container.GetInventory(), args, 1);
        }

        /// <summary>Creates items of a prefab in an inventory, one full stack at a time, as the game's AddItem does.</summary>
        private string Add(Inventory inventory, string[] args, int at)
        {
            if (args.Length <= at) return "usage: ITEM [N] [QUALITY]";
            GameObject prefab = ObjectDB.instance.GetItemPrefab(args[at]);
            if (!prefab) return "no item " + args[at];
            int count = args.Length > at + 1 ? int.Parse(args[at + 1], Invariant) : 1;
            int quality = args.Length > at + 2 ? int.Parse(args[at + 2], Invariant) : 1;
            int stackSize = Math.Max(1, prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
            int added = 0;
            while (added < count)
            {
                int stack = Math.Min(stackSize, count - added);
                if (inventory.AddItem(prefab.name, stack, quality, 0, 0L, "", new Vector2i(-1, -1), false, true, false) == null) break;
                added += stack;
            }
            EngineHost.Frame();
            return added < count ? "added " + added + " of " + count + " " + prefab.name + ": no room" : "";
        }

        private ItemDrop.ItemData Item(string name)
        {
            foreach (ItemDrop.ItemData item in Player.GetInventory().GetAllItems())
            {
                if (string.Equals(ItemName(item), name, StringComparison.OrdinalIgnoreCase) || item.m_shared.m_name == name
                    || string.Equals(Localization.instance.Localize(item.m_shared.m_name), name, StringComparison.OrdinalIgnoreCase)) return item;
            }
            return null;
        }

        private string Equip(string name)
        {
            if (RequirePlayer() is string missing) return missing;
            ItemDrop.ItemData item = Item(name);
            if (item == null) return "no " + name + " carried";
            bool done = Player.EquipItem(item);
            EngineHost.Frame();
            return done ? "" : "could not equip " + name;
        }

        private string Use(string name)
        {
            if (RequirePlayer() is string missing) return missing;
            ItemDrop.ItemData item = Item(name);
            if (item == null) return "no " + name + " carried";
            Player.UseItem(null, item, false);
            EngineHost.Frame();
            return "";
        }

        /// <summary>A hit of one damage type (a DamageTypes field without "m_": damage, poison, fire…), taken as the game takes any hit.</summary>
        private string Hurt(float damage, string type)
        {
            if (RequirePlayer() is string missing) return missing;
            var hit = new HitData();
            object damages = hit.m_damage;
            System.Reflection.FieldInfo field = typeof(HitData.DamageTypes).GetField("m_" + type.ToLowerInvariant());
            if (field == null) return "no damage type " + type;
            field.SetValue(damages, damage);
            hit.m_damage = (HitData.DamageTypes)damages;
            Player.Damage(hit);
            EngineHost.Frame();
            return "health " + Fixed(Player.GetHealth()) + "/" + Fixed(Player.GetMaxHealth());
        }

        /// <summary>A hit no one survives, so the game's death runs (skills, grave, message); then the player respawns where it fell.</summary>
        private string Die()
        {
            if (RequirePlayer() is string missing) return missing;
            var hit = new HitData();
            hit.m_damage.m_damage = 1e6f;
            Player.Damage(hit);
            EngineHost.Frame();
            TombStone grave = UnityEngine.Object.FindObjectsOfType<TombStone>().LastOrDefault(t => t.GetOwner() == Player.GetPlayerID());
            Player.Respawn();
            EngineHost.Frame();
            return grave ? "died; tombstone at " + Format(grave.transform.position) : "died";
        }

        /// <summary>The attack button for one frame: the player swings at what it hovers.</summary>
        private string Attack()
        {
            if (RequirePlayer() is string missing) return missing;
            Key("Mouse0");
            return "stamina " + Fixed(Player.GetStamina()) + "/" + Fixed(Player.GetMaxStamina());
        }

        /// <summary>Types the line into the game's console and presses Enter there; prints what the console wrote back.</summary>
        private string ConsoleLine(string text)
        {
            global::Console console = global::Console.instance;
            if (!console) return "no console";
            if (!global::Console.IsVisible()) Key("F5");
            var before = new List<string>(console.GetOutput());
            EngineHost.Pointer(console.m_input.gameObject, "select");
            // A frame between lines, so Enter is pressed anew rather than held from the last line.
            EngineHost.Frame();
            EngineHost.Type(text + "\n");
            EngineHost.Frame();
            List<string> after = console.GetOutput();
            int added = Added(before, after);
            IEnumerable<string> lines = after.Skip(after.Count - added);
            if (lines.FirstOrDefault() == text) lines = lines.Skip(1);
            return string.Join("\n", lines);
        }

        /// <summary>The client leaves the server it joined, as the game's logout does: ZNet.Disconnect of the server's peer.</summary>
        private static string Leave()
        {
            ZNetPeer server = ZNet.instance ? ZNet.instance.GetServerPeer() : null;
            if (server == null) return "not connected to a server";
            ZNet.instance.Disconnect(server);
            EngineHost.Frame();
            return "";
        }

        /// <summary>How many lines were appended to a buffer that drops its oldest lines when full.</summary>
        private static int Added(List<string> before, List<string> after)
        {
            for (int added = Math.Max(0, after.Count - before.Count); added <= after.Count; added++)
            {
                int kept = after.Count - added;
                if (kept <= before.Count && after.Take(kept).SequenceEqual(before.Skip(before.Count - kept))) return added;
            }
            return after.Count;
        }

        /// <summary>Picks the game's language, as its settings menu does.</summary>
        private static string Language(string language)
        {
            if (Localization.instance == null) return "no localization";
            Localization.instance.SetLanguage(language);
            EngineHost.Frame();
            return "";
        }

        // Reports

        private string Inventory(Inventory inventory, string name = null)
        {
            if (inventory == null) return "no container " + name;
            var text = new StringBuilder();
            foreach (ItemDrop.ItemData item in inventory.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x))
            {
                if (text.Length > 0) text.Append('\n');
                text.Append(ItemName(item)).Append(' ').Append(item.m_gridPos).Append(" x").Append(item.m_stack).Append(" q").Append(item.m_quality);
                if (Player && Player.IsItemEquiped(item)) text.Append(" equipped");
                if (item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability()) text.Append(" worn ").Append(Fixed(item.m_durability)).Append('/').Append(Fixed(item.GetMaxDurability()));
            }
            return text.Length > 0 ? text.ToString() : "empty";
        }

        private static string Describe(Player player)
        {
            var text = new StringBuilder();
            text.Append("health ").Append(Fixed(player.GetHealth())).Append('/').Append(Fixed(player.GetMaxHealth()));
            text.Append(" stamina ").Append(Fixed(player.GetStamina())).Append('/').Append(Fixed(player.GetMaxStamina()));
            text.Append(" eitr ").Append(Fixed(player.GetEitr())).Append('/').Append(Fixed(player.GetMaxEitr())).Append('\n');
            text.Append("position ").Append(Format(player.transform.position)).Append('\n');
            text.Append("pvp ").Append(player.IsPVPEnabled() ? "on" : "off").Append('\n');
            text.Append("skills ").Append(List(player.GetSkills().GetSkillList()
                .Where(s => s.m_level > 0f).Select(s => s.m_info.m_skill + " " + Fixed(s.m_level)))).Append('\n');
            text.Append("effects ").Append(List(player.GetSEMan().GetStatusEffects().Select(e => e.name + (e.m_ttl > 0f ? " " + StatusEffect.GetTimeString(e.GetRemaningTime()) : ""))));
            return text.ToString();
        }

        private static string List(IEnumerable<string> parts) => parts.Any() ? string.Join(", ", parts) : "none";

        private static string ItemName(ItemDrop.ItemData item) => item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name;

        private static string Fixed(float value) => value.ToString("0.#", Invariant);

        private static string Format(Vector3 v) => string.Format(Invariant, "{0:0.##} {1:0.##} {2:0.##}", v.x, v.y, v.z);
    }
}
