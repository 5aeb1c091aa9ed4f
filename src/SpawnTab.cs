/*
 * Builds a list of spawnable entries from the current ObjectDB's items and ZNetScene's character
 * prefabs, and draws a three-pane tab each frame: category buttons, a searchable icon grid and a
 * detail panel. Draw calls Build first, which rebuilds only when ObjectDB.instance changes, so
 * everything else can assume Entries matches the loaded world. The grid refilters Entries into
 * Shown only when the search text or category has changed; clearing _shownSearch forces a
 * refilter. The detail panel composes a spawn command for Widgets.Command, records successful
 * spawns in Recent, and saves favourites to Plugin.SpawnFavourites as comma-separated prefab
 * names.
 */
using System.Collections.Generic;
using UnityEngine;

namespace OdinsEye
{
    /// <summary>Spawn anything from the game's database: every item, food, drink
    /// and material, and every creature prefab, filtered by a search box.
    ///
    /// Built from ObjectDB.m_items for items, skipping those without a localized
    /// name, and from ZNetScene's prefabs for creatures, skipping the player.</summary>
    internal static class SpawnTab
    {
        internal enum Category { Favourites, Recent, All, Weapons, Armor, Ammo, Food, Materials, Tools,
                                 Trophies, Other, Creatures, ItemSets }
        /// <summary>
        /// The order here is the top-to-bottom order of the buttons in DrawCategories.
        /// </summary>
        private static readonly Category[] Categories =
        {
            Category.Favourites, Category.Recent, Category.All, Category.Weapons, Category.Armor,
            Category.Ammo, Category.Food, Category.Materials, Category.Tools, Category.Trophies,
            Category.Other, Category.Creatures, Category.ItemSets,
        };

        private class Entry
        {
            internal string Prefab;
            internal string Name;
            internal string Search;
            internal Sprite Icon;
            internal Category Category;
            internal bool Creature;
            internal bool Boss;
            internal int MaxQuality = 1;    // an item's quality levels, a creature's star levels
            internal int MaxStack = 1;      // how many fit in one stack, and so one spawn
        }

        /// <summary>
        /// Entries holds every built entry, sorted by Name; Shown is the filtered subset the grid
        /// draws, rebuilt by Filter.
        /// </summary>
        private static readonly List<Entry> Entries = new List<Entry>();
        private static readonly List<Entry> Shown = new List<Entry>();
        private static List<string> _itemSets;
        /// <summary>
        /// The ObjectDB that Entries was built from; a different instance, such as after loading
        /// another world, triggers a rebuild.
        /// </summary>
        private static ObjectDB _builtFor;
        private static Category _category = Category.All;
        private static string _search = "";
        /// <summary>
        /// A null search and a category of -1, which matches no real category, make the first
        /// Filter call always rebuild Shown.
        /// </summary>
        private static string _shownSearch;
        private static Category _shownCategory = (Category)(-1);

        private static Entry _selected;
        private static string _selectedSet;
        private static Vector2 _scroll;
        private static Vector2 _setScroll;
        private static int _amount = 1;
        private static int _level = 1;      // an item's quality, or a creature's stars
        private static bool _toInventory = true;
        private static bool _tamed;

        /// <summary>
        /// Loaded lazily from the config on first access through Favourites.
        /// </summary>
        private static HashSet<string> _favourites;
        private static readonly List<string> Recent = new List<string>();
        /// <summary>
        /// Recent is newest first and is kept only in this static list, so it starts empty each
        /// session.
        /// </summary>
        private const int MaxRecent = 24;

        private const float CatW = 118;
        private const float DetailW = 230;
        private const float Cell = 54;
        private const float Gap = 10;
        private const float SearchH = 28;
        private const string SearchControl = "OdinsEye_SpawnSearch";

        private static HashSet<string> Favourites
        {
            get
            {
                // RemoveEmptyEntries drops blanks, so "a,,b" gives {a, b} and an empty setting
                // gives an empty set.
                if (_favourites == null)
                    _favourites = new HashSet<string>(Plugin.SpawnFavourites.Value.Split(
                        new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries));
                return _favourites;
            }
        }

        private static void SetFavourite(string prefab, bool on)
        {
            if (on) Favourites.Add(prefab); else Favourites.Remove(prefab);
            // Writes back the whole set, in HashSet order rather than the order favourites were
            // added; clearing _shownSearch makes the Favourites view refilter.
            Plugin.SpawnFavourites.Value = string.Join(",", Favourites);
            _shownSearch = null;
        }

        internal static void Draw(Rect r)
        {
            Build();
            DrawCategories(new Rect(r.x, r.y, CatW, r.height));
            // The grid gets what is left after the category column, the detail column and 20
            // pixels of gaps: a 900-wide tab gives 900 - 118 - 230 - 20 = 532.
            Rect left = new Rect(r.x + CatW + Gap, r.y, r.width - CatW - DetailW - 20, r.height);
            Rect right = new Rect(r.xMax - DetailW, r.y, DetailW, r.height);
            if (_category == Category.ItemSets)
            {
                DrawSets(left);
                DrawSetDetail(right);
                return;
            }
            DrawGrid(left);
            DrawDetail(right);
        }

        private static void Build()
        {
            ObjectDB db = ObjectDB.instance;
            // Nothing to build without an ObjectDB, and nothing to redo when Entries already
            // belongs to this one.
            if (db == null || db == _builtFor) return;
            _builtFor = db;
            Entries.Clear();
            // The old Entry objects are discarded, so the selection and the cached filter must not
            // point at them.
            _selected = null;
            _shownSearch = null;

            foreach (GameObject go in db.m_items)
            {
                ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
                if (drop == null) continue;
                ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                string name = Localization.instance.Localize(shared.m_name);
                // Skips items whose localized name is empty or still starts with "$", meaning it
                // was not translated.
                if (string.IsNullOrEmpty(name) || name.StartsWith("$")) continue;

                // Mathf.Max(1, ...) keeps quality and stack at least 1, so the detail panel's caps
                // and level picker never work with zero.
                Entries.Add(new Entry
                {
                    Prefab = go.name,
                    Name = name,
                    Search = (name + " " + go.name).ToLowerInvariant(),
                    Icon = shared.m_icons != null && shared.m_icons.Length > 0 ? shared.m_icons[0] : null,
                    Category = CategoryOf(shared.m_itemType),
                    MaxQuality = Mathf.Max(1, shared.m_maxQuality),
                    MaxStack = Mathf.Max(1, shared.m_maxStackSize),
                });
            }

            // Creatures: every networked prefab with a Character, except the player.
            if (ZNetScene.instance != null)
                foreach (GameObject go in ZNetScene.instance.m_prefabs)
                {
                    Character c = go != null ? go.GetComponent<Character>() : null;
                    // Only prefabs with a Character qualify, and the player prefab is left out.
                    if (c == null || go.GetComponent<Player>() != null) continue;
                    string name = Localization.instance.Localize(c.m_name);
                    // Unlike items, a creature with no usable translated name stays in the list
                    // under its prefab name.
                    if (string.IsNullOrEmpty(name) || name.StartsWith("$")) name = go.name;
                    // MaxQuality 3 gives creatures the levels None, 1 star and 2 stars in the
                    // detail panel.
                    Entries.Add(new Entry
                    {
                        Prefab = go.name,
                        Name = name,
                        Search = (name + " " + go.name).ToLowerInvariant(),
                        Category = Category.Creatures,
                        MaxQuality = 3,
                        Creature = true,
                        Boss = c.m_boss,
                    });
                }

            // Ordinal comparison orders by character code, so uppercase sorts before lowercase and
            // no culture rules apply.
            Entries.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));

            // The premade sets are in the game, so read the names off the game's own instance.
            _itemSets = ItemSets.instance != null ? ItemSets.instance.GetSetNames() : new List<string>();
            // Set names come from the game's ItemSets instance, or an empty list without one, and
            // are sorted for display.
            _itemSets.Sort();
        }

        /// <summary>
        /// Maps the game's item types to tab categories; any type not listed falls to Other.
        /// </summary>
        private static Category CategoryOf(ItemDrop.ItemData.ItemType type)
        {
            switch (type)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return Category.Weapons;
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                    return Category.Armor;
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return Category.Ammo;
                case ItemDrop.ItemData.ItemType.Consumable:
                    return Category.Food;
                case ItemDrop.ItemData.ItemType.Material:
                    return Category.Materials;
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Tool:
                    return Category.Tools;
                case ItemDrop.ItemData.ItemType.Trophy:
                    return Category.Trophies;
                default:
                    return Category.Other;
            }
        }

        private static void Filter()
        {
            // Runs every frame from DrawGrid but does real work only when the search or category
            // changed.
            if (_shownSearch == _search && _shownCategory == _category) return;
            _shownSearch = _search;
            _shownCategory = _category;
            Shown.Clear();
            // Search was lowercased in Build, so this is a case-insensitive substring match:
            // "Bronze" matches an entry whose Search contains "bronze".
            string q = _search.Trim().ToLowerInvariant();
            if (_category == Category.Recent)
            {
                // Newest first, as spawned, rather than alphabetical.
                foreach (string prefab in Recent)
                {
                    // A linear lookup per recent prefab; a prefab no longer in Entries is silently
                    // left out.
                    Entry e = Entries.Find(x => x.Prefab == prefab);
                    if (e != null && (q.Length == 0 || e.Search.Contains(q))) Shown.Add(e);
                }
                // Scroll goes back to the top whenever the list changes.
                _scroll = Vector2.zero;
                return;
            }
            foreach (Entry e in Entries)
            {
                // Favourites cross category lines: a weapon, an animal and a wood all
                // live in one list, which is the point of having them.
                if (_category == Category.Favourites && !Favourites.Contains(e.Prefab)) continue;
                // All and Favourites skip the category match; every other category needs an exact
                // match.
                if (_category != Category.All && _category != Category.Favourites
                    && e.Category != _category) continue;
                // Creatures are left out of `All`: only their own category and
                // favourites show them.
                if (_category == Category.All && e.Creature) continue;
                if (q.Length == 0 || e.Search.Contains(q)) Shown.Add(e);
            }
            _scroll = Vector2.zero;
        }

        private static void DrawCategories(Rect r)
        {
            float y = r.y;
            // Buttons are at most SearchH tall, else share the height after 4-pixel gaps: 400 high
            // gives (400 - 48) / 13 ≈ 27.1.
            float height = Mathf.Min(SearchH, (r.height - (Categories.Length - 1) * 4) / Categories.Length);
            foreach (Category c in Categories)
            {
                string label = c == Category.ItemSets ? "Item sets" : c.ToString();
                if (Widgets.Choice(new Rect(r.x, y, r.width, height), label, c == _category))
                    _category = c;
                y += height + 4;
            }
        }

        private static void DrawGrid(Rect r)
        {
            _search = Widgets.SearchField(new Rect(r.x, r.y, r.width, SearchH), _search,
                                          SearchControl, "Search by name...");
            Filter();

            Rect list = new Rect(r.x, r.y + SearchH + 6, r.width, r.height - SearchH - 6);
            Ui.Inset(list);
            Rect view = new Rect(list.x + 4, list.y + 4, list.width - 8, list.height - 8);
            // Subtracts 18 for the scrollbar before fitting cells: a 524-wide view gives (524 -
            // 18) / 54 = 9.37, so 9 columns, never fewer than 1.
            int columns = Mathf.Max(1, Mathf.FloorToInt((view.width - 18) / Cell));
            // Ceiling division: 100 entries in 9 columns need 12 rows.
            int rows = (Shown.Count + columns - 1) / columns;
            Rect content = new Rect(0, 0, columns * Cell, rows * Cell);

            _scroll = GUI.BeginScrollView(view, _scroll, content);
            // Only visible rows are drawn: first comes from the scroll offset, and last adds one
            // extra row for partly visible ones.
            int first = Mathf.Max(0, Mathf.FloorToInt(_scroll.y / Cell));
            // With no entries, rows is 0 and last is -1, so the loop draws nothing.
            int last = Mathf.Min(rows - 1, first + Mathf.CeilToInt(view.height / Cell) + 1);
            for (int row = first; row <= last; row++)
                for (int col = 0; col < columns; col++)
                {
                    int index = row * columns + col;
                    // Ends the last, partly filled row.
                    if (index >= Shown.Count) break;
                    // Cells are placed on a 54-pixel pitch but drawn 4 pixels smaller, leaving the
                    // gap between them.
                    DrawCell(new Rect(col * Cell, row * Cell, Cell - 4, Cell - 4), Shown[index]);
                }
            GUI.EndScrollView();

            // Drawn after the scroll view so the hint sits over the empty list; the wording
            // depends on the category.
            if (Shown.Count == 0)
            {
                string why = _category == Category.Favourites
                    ? "No favourites yet: pick something and tick Favourite."
                    : _category == Category.Recent ? "Nothing spawned yet this session."
                    : "Nothing matches.";
                Ui.Label(new Rect(view.x + 8, view.y + 4, view.width, 24),
                         "<color=#b9ad98>" + why + "</color>", Ui.Small);
            }
        }

        private static GUIStyle _cellText;
        private static GUIStyle CellText
        {
            get
            {
                // Built once, on first use, from Ui.SmallCenter with wrapping and a 10-point font
                // so a name fits a cell that has no icon.
                if (_cellText == null)
                {
                    _cellText = new GUIStyle(Ui.SmallCenter) { wordWrap = true, fontSize = 10 };
                }
                return _cellText;
            }
        }

        private static void DrawCell(Rect r, Entry e)
        {
            bool selected = e == _selected;
            // An empty button covers the whole cell and the icon or name is drawn over it
            // afterwards.
            if (GUI.Button(r, GUIContent.none)) Select(e);
            if (selected) Ui.Accent(new Rect(r.x + 3, r.yMax - 5, r.width - 6, 2), Ui.GoldColor);

            if (e.Icon != null)
                Ui.Icon(new Rect(r.x + 7, r.y + 7, r.width - 14, r.height - 14), e.Icon);
            else
                GUI.Label(new Rect(r.x + 2, r.y + 2, r.width - 4, r.height - 4), e.Name, CellText);
        }

        private static void Select(Entry e)
        {
            _selected = e;
            // Level and amount reset because caps differ per entry; DrawDetail clamps the amount
            // again anyway.
            _level = 1;
            _amount = 1;   // the stack size differs per item
        }

        private static GUIStyle _titleText;
        /// <summary>
        /// Built once on first use; wrapping lets long names take a second line.
        /// </summary>
        private static GUIStyle TitleText { get { return _titleText ?? (_titleText = new GUIStyle(Ui.Text) { wordWrap = true }); } }

        private static void DrawDetail(Rect r)
        {
            Ui.Inset(r);
            float x = r.x + Gap;
            float w = r.width - 20;
            float y = r.y + Gap;

            if (_selected == null)
            {
                GUI.Label(new Rect(x, y, w, 80), "<color=#b9ad98>Pick something to spawn. Search by its name or its prefab name.</color>", Widgets.Wrap);
                return;
            }
            Entry e = _selected;

            if (e.Icon != null) Ui.Icon(new Rect(x, y, 48, 48), e.Icon);
            float tx = e.Icon != null ? x + 56 : x;
            GUI.Label(new Rect(tx, y, w - (tx - x), 30), "<b>" + e.Name + "</b>", TitleText);
            Ui.Label(new Rect(tx, y + SearchH, w - (tx - x), 20), "<color=#b9ad98>" + e.Prefab + "</color>", Ui.Small);
            // Moves below the 48-pixel icon and the two title lines.
            y += Cell;

            bool fav = Favourites.Contains(e.Prefab);
            // The toggle returns its new state, so a value differing from fav means it was clicked
            // this frame.
            if (GUI.Toggle(new Rect(x, y, w, 22), fav, "Favourite") != fav) SetFavourite(e.Prefab, !fav);
            y += 26;

            // Creatures cap at 20; items at their stack size limited to 1..100, so a stack of 50
            // allows 50 and 999 allows 100.
            int cap = e.Creature ? 20 : Mathf.Clamp(e.MaxStack, 1, 100);
            Ui.Label(new Rect(x, y, w, 20), "Amount", Ui.Small);
            y += 20;
            if (GUI.Button(new Rect(x, y, 30, 26), "-")) _amount = Mathf.Max(1, _amount - 1);
            Ui.Label(new Rect(x + 34, y, 50, 26), string.Format("<b>{0}</b>", _amount), Ui.TextCenter);
            if (GUI.Button(new Rect(x + 88, y, 30, 26), "+")) _amount = Mathf.Min(cap, _amount + 1);
            // Sets the amount to the cap; an entry capped at 1 just shows "1".
            if (GUI.Button(new Rect(x + 124, y, w - 124, 26), cap > 1 ? string.Format("Max ({0})", cap) : "1"))
                _amount = cap;
            // Re-clamping every frame keeps the amount within the current entry's cap.
            _amount = Mathf.Clamp(_amount, 1, cap);
            y += 32;

            // The picker appears only with more than one level, so single-quality items keep
            // _level at 1.
            if (e.MaxQuality > 1)
            {
                Ui.Label(new Rect(x, y, w, 20), e.Creature ? "Stars" : "Quality", Ui.Small);
                y += 20;
                int levels = e.MaxQuality;
                // Splits the width evenly after 4-pixel gaps: w 210 with 3 levels gives (210 - 8)
                // / 3 ≈ 67.3 per button.
                float cell = (w - (levels - 1) * 4) / levels;
                for (int q = 1; q <= levels; q++)
                {
                    // Level 1 is a creature without stars; each level above adds one.
                    string tag = !e.Creature ? q.ToString()
                        : q == 1 ? "None" : q == 2 ? "1 star" : string.Format("{0} stars", q - 1);
                    if (Widgets.Choice(new Rect(x + (q - 1) * (cell + 4), y, cell, 26), tag, _level == q))
                        _level = q;
                }
                y += 32;
            }

            if (!e.Creature)
            {
                _toInventory = GUI.Toggle(new Rect(x, y + 2, w, 24), _toInventory, "Straight into inventory");
                y += 30;
            }
            else if (!e.Boss)
            {
                _tamed = Widgets.CheatSwitch(new Rect(x, y + 2, w, 24), "Tamed", _tamed);
                y += 30;
            }

            // For example "spawn Wood 20 1"; items also get " 0.5 p" when Straight into inventory
            // is ticked.
            string command = string.Format("spawn {0} {1} {2}", e.Prefab, _amount, _level)
                             + (!e.Creature && _toInventory ? " 0.5 p" : "");
            // The spawn button is anchored to the bottom of the panel.
            float button = r.yMax - Gap - 34;
            string title = e.Creature ? string.Format("Spawn {0} in front of you", _amount)
                       : string.Format("Spawn {0}", _amount);
            string why = !e.Creature ? "Spawns in front of you."
                : e.Boss ? "A boss: it fights hard and can wreck buildings. Asks first."
                : _tamed && Cheats.Allowed ? "Spawns tamed: friendly, and follows you like a tamed animal if it can."
                : "Spawns hostile in front of you.";
            // Every creature the command added gets tamed, not just one of them.
            if (e.Creature && !e.Boss && _tamed && Cheats.Allowed)
            {
                // The character count is taken before the command runs; after a click the loop
                // reads the same list object, so any character at an index from before onwards
                // counts as spawned by it.
                List<Character> all = Character.GetAllCharacters();
                int before = all.Count;
                // Tamed spawns take this branch and get no confirmation, since bosses never reach
                // it.
                if (Widgets.Command(new Rect(x, button, w, 34), title, command))
                {
                    for (int i = before; i < all.Count; i++)
                        if (all[i] != null && !all[i].IsPlayer()) CreaturesTab.SetTamed(all[i], true);
                    Remember(e.Prefab);
                }
            }
            else if (Widgets.Command(new Rect(x, button, w, 34), title, command,
                confirm: e.Boss ? "Spawn " + e.Name + "? Bosses fight hard and can wreck buildings." : null))
                Remember(e.Prefab);
            // The explanation fills whatever space is left between the controls and the button.
            GUI.Label(new Rect(x, y, w, button - y - 4), "<color=#b9ad98>" + why + "</color>", Widgets.Wrap);
        }

        private static void Remember(string prefab)
        {
            // Removing first moves a repeat to the front instead of duplicating it; past 24
            // entries the oldest is dropped.
            Recent.Remove(prefab);
            Recent.Insert(0, prefab);
            if (Recent.Count > MaxRecent) Recent.RemoveAt(Recent.Count - 1);
            // Refilters only when the Recent view is showing.
            if (_category == Category.Recent) _shownSearch = null;
        }

        private static void DrawSets(Rect r)
        {
            Ui.Inset(r);
            Rect view = new Rect(r.x + 4, r.y + 4, r.width - 8, r.height - 8);
            // Rows are spaced SearchH (28) apart but drawn 25 high; a null set list gives zero
            // content height.
            Rect content = new Rect(0, 0, view.width - 20, (_itemSets?.Count ?? 0) * SearchH);
            _setScroll = GUI.BeginScrollView(view, _setScroll, content);
            if (_itemSets != null)
                for (int i = 0; i < _itemSets.Count; i++)
                    if (Widgets.Choice(new Rect(0, i * SearchH, content.width, 25), _itemSets[i], _itemSets[i] == _selectedSet))
                        _selectedSet = _itemSets[i];
            GUI.EndScrollView();
        }

        private static void DrawSetDetail(Rect r)
        {
            Ui.Inset(r);
            float x = r.x + Gap;
            float w = r.width - 20;
            float y = r.y + Gap;
            GUI.Label(new Rect(x, y, w, 90), "<color=#b9ad98>The game's premade gear sets, for testing a stage of the game: weapons, armour, food and tools of that tier.</color>", Widgets.Wrap);
            // The give buttons appear only once a set has been picked.
            if (_selectedSet == null) return;
            float button = r.yMax - Gap - 34;
            // The keep variant sits above the other and has no confirmation; only the variant that
            // drops carried items asks first.
            Widgets.Command(new Rect(x, button - 40, w, 34), "Give, keep my items",
                            "itemset " + _selectedSet + " keep");
            Widgets.Command(new Rect(x, button, w, 34), "Give, drop my items",
                            "itemset " + _selectedSet,
                            confirm: "Drop everything you carry on the ground and equip this set?");
        }
    }
}
