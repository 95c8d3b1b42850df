/*
 * Shows the local player's active summons as a HUD panel, and exposes map icons and map settings
 * through properties. Initialize binds the per-user settings and loads two embedded PNG sprites.
 * Each Tick call checks whether the HUD and local player objects are still the same ones. It then
 * gathers the player's ready summons and trolls at most every 0.25 seconds of real time. On first
 * need it builds a panel by cloning the enemy HUD's base row, and redraws the rows only when
 * something is marked dirty. Tick, ClearPanel and Shutdown share the static panel, row, list and
 * cache fields, and Shutdown releases the sprites as well.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TorviTor {
	/// <summary>Personal map and HUD presentation for active summons. This module creates no Valheim prefabs and never changes AI/energy behavior.</summary>
	internal static class SummonPresentation {
		/// <summary>
		/// Build always creates this many row objects whatever the configured limit, and the limit
		/// setting's range stops at this value.
		/// </summary>
		internal const int MaximumRows = 10;
		/// <summary>
		/// Panel layout in UI units: the header is 23, each row adds 27, and the overflow line adds
		/// 19, so three rows with overflow give 23 + 81 + 19 = 123.
		/// </summary>
		private const float HeaderHeight = 23f;
		private const float RowHeight = 27f;
		private const float OverflowHeight = 19f;

		internal static Sprite Icon { get { return icon; } }
		internal static Sprite SpiritIcon { get { return spiritIcon; } }

		/// <summary>
		/// Before Initialize binds the entries, the map and HUD default to shown and names to
		/// hidden.
		/// </summary>
		internal static bool ShowOnMap { get { return showMap == null || showMap.Value; } }
		internal static bool ShowNames { get { return mapNames != null && mapNames.Value; } }
		/// <summary>
		/// A bound value of 2.0 comes back as 1.5, and a non-finite one comes back as 0.65.
		/// </summary>
		internal static float Scale { get { return SafeScale(mapScale == null ? 0.65f : mapScale.Value, 0.4f, 1.5f, 0.65f); } }
		internal static bool ShowHud { get { return showHud == null || showHud.Value; } }

		/// <summary>
		/// Tick reads hudOffsetX, hudOffsetY and hudScale without null checks once a panel exists,
		/// so this has to run before the HUD can be positioned.
		/// </summary>
		internal static void Initialize(ConfigFile config) {
			showMap = config.Bind("Mapa local", "ShowSummons", true, Describe("Mapa", "Mostrar esqueletos y espíritus", "Mostrar escoltas invocados vivos registrados a jugadores en zonas cargadas por alguien de la partida. Preferencia personal.", 1991));
			mapScale = config.Bind("Mapa local", "SummonIconScale", 0.65f, Describe("Mapa", "Tamaño de iconos de invocaciones", "Tamaño respecto al marcador nativo; 0.65 es menor que los iconos de lobos por defecto.", 1990, new AcceptableValueRange<float>(0.4f, 1.5f)));
			mapNames = config.Bind("Mapa local", "ShowSummonNames", false, Describe("Mapa", "Mostrar nombres de invocaciones", "Mostrar todos los nombres al acercar el mapa grande. Desactivado, solo se muestra el nombre bajo el cursor.", 1989));
			showHud = config.Bind("Interfaz local", "ShowSummonHud", true, Describe("Interfaz y Audio", "Mostrar panel de tus invocaciones", "Muestra tus esqueletos, espíritus y el trol de ceniza cargados. Se oculta en el mapa grande y al abrir el inventario o una mesa de fabricación.", 998));
			hudRowLimit = config.Bind("Interfaz local", "SummonHudRows", MaximumRows, Describe("Interfaz y Audio", "Máximo de barras de invocaciones", "Cantidad de barras visibles. Un contador indica cuántas invocaciones adicionales tienes. El trol aparece primero para mostrar su tiempo restante.", 999, new AcceptableValueRange<int>(1, MaximumRows)));
			hudScale = config.Bind("Interfaz local", "SummonHudScale", 1f, Describe("Interfaz y Audio", "Escala del panel de invocaciones", "Escala del panel respecto a la interfaz del juego.", 997, new AcceptableValueRange<float>(0.6f, 1.5f)));
			hudOffsetX = config.Bind("Interfaz local", "SummonHudOffsetX", 24f, Describe("Interfaz y Audio", "Panel de invocaciones: margen derecho", "Separación desde el borde derecho, en unidades de la interfaz.", 996, new AcceptableValueRange<float>(0f, 1200f)));
			hudOffsetY = config.Bind("Interfaz local", "SummonHudOffsetY", 120f, Describe("Interfaz y Audio", "Panel de invocaciones: margen inferior", "Separación desde el borde inferior, en unidades de la interfaz.", 995, new AcceptableValueRange<float>(0f, 1000f)));
			LoadIcon();
			LoadSpiritIcon();
		}

		/// <summary>
		/// IsAdminOnly is false, so every entry built here stays a personal preference; category,
		/// display name and order only shape how a configuration manager lists it.
		/// </summary>
		internal static ConfigDescription Describe(string category, string name, string description, int order, AcceptableValueBase range = null) {
			return new ConfigDescription(description, range, new ConfigurationManagerAttributes { IsAdminOnly = false, Category = category, DispName = name, Order = order });
		}

		/// <summary>
		/// Returns fallback for NaN or infinity, and otherwise clamps, so (0.2, 0.4, 1.5, 0.65)
		/// gives 0.4.
		/// </summary>
		private static float SafeScale(float value, float minimum, float maximum, float fallback) {
			return !float.IsNaN(value) && !float.IsInfinity(value) ? Mathf.Clamp(value, minimum, maximum) : fallback;
		}

		/// <summary>
		/// Copies the embedded resource into a byte array because LoadImage takes bytes; the 2x2
		/// texture is only a starting size that LoadImage replaces with the PNG's size. The sprite
		/// pivots on its centre at 100 pixels per unit.
		/// </summary>
		private static void LoadIcon() {
			try {
				using (Stream stream = typeof(SummonPresentation).Assembly.GetManifestResourceStream("TorviTor.SkeletonMapIcon.png") ?? throw new InvalidDataException("Falta el icono de invocaciones."))
				using (MemoryStream memory = new MemoryStream()) {
					stream.CopyTo(memory);
					texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "SagaCompanions summon icon texture" };
					texture.filterMode = FilterMode.Bilinear; texture.wrapMode = TextureWrapMode.Clamp;
					// A false result throws so that the catch block below releases the texture
					// that was just made.
					if (!ImageConversion.LoadImage(texture, memory.ToArray(), true)) throw new InvalidDataException("PNG de invocaciones inválido.");
					icon = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
					icon.name = "SagaCompanions summoned skeleton";
					WolfPlugin.Log.LogInfo(string.Format("SAGACOMPANIONS_SUMMON_ICON size={0}x{1} scale={2}", texture.width, texture.height, Scale));
				}
			} catch (Exception error) {
				// Any failure destroys the partial objects and nulls both fields, so Icon reads as
				// null rather than pointing at a half-built sprite.
				if (icon) UnityEngine.Object.Destroy(icon); if (texture) UnityEngine.Object.Destroy(texture); icon = null; texture = null;
				WolfPlugin.Log.LogWarning("No se pudo cargar el icono de invocaciones: " + error.Message);
			}
		}

		/// <summary>
		/// Same steps as LoadIcon for the spirit sprite, except it writes no success log and checks
		/// the logger for null before warning.
		/// </summary>
		private static void LoadSpiritIcon() {
			try {
				using (Stream stream = typeof(SummonPresentation).Assembly.GetManifestResourceStream("TorviTor.SpiritMapIcon.png") ?? throw new InvalidDataException("Falta el icono de espíritus."))
				using (MemoryStream memory = new MemoryStream()) {
					stream.CopyTo(memory);
					spiritTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "SagaCompanions spirit icon texture" };
					spiritTexture.filterMode = FilterMode.Bilinear; spiritTexture.wrapMode = TextureWrapMode.Clamp;
					if (!ImageConversion.LoadImage(spiritTexture, memory.ToArray(), true)) throw new InvalidDataException("PNG de espíritus inválido.");
					spiritIcon = Sprite.Create(spiritTexture, new Rect(0f, 0f, spiritTexture.width, spiritTexture.height), new Vector2(0.5f, 0.5f), 100f);
					spiritIcon.name = "SagaCompanions summoned animal spirit";
				}
			} catch (Exception error) {
				if (spiritIcon) UnityEngine.Object.Destroy(spiritIcon); if (spiritTexture) UnityEngine.Object.Destroy(spiritTexture); spiritIcon = null; spiritTexture = null;
				if (WolfPlugin.Log != null) WolfPlugin.Log.LogWarning("No se pudo cargar el icono de espíritus: " + error.Message);
			}
		}

		/// <summary>
		/// Every condition must hold, so an owned count of zero hides the panel even when all other
		/// checks pass.
		/// </summary>
		internal static bool ShouldShowHud(bool active, bool preference, bool playerAlive, bool nativeVisible, bool largeMap, bool inventory, bool menu, bool building, int count) {
			return active && preference && playerAlive && nativeVisible && !largeMap && !inventory && !menu && !building && count > 0;
		}

		/// <summary>
		/// Returns min(limit, max(0, count)): with a limit of 10, a count of 13 gives 10 rows and
		/// OverflowCount gives 3, while a negative count gives 0.
		/// </summary>
		internal static int VisibleRows(int count) { return Math.Min(hudRowLimit == null ? MaximumRows : hudRowLimit.Value, Math.Max(0, count)); }
		internal static int OverflowCount(int count) { return Math.Max(0, count - VisibleRows(count)); }
		/// <summary>
		/// Orders by UserID and then by ID, which keeps row order the same from one refresh to the
		/// next.
		/// </summary>
		internal static int CompareIdentities(ZDOID left, ZDOID right) { int user = left.UserID.CompareTo(right.UserID); return user != 0 ? user : left.ID.CompareTo(right.ID); }

		/// <summary>
		/// Expires is filled only for trolls and stays 0 for other kinds.
		/// </summary>
		private readonly struct Entry {
			internal readonly ZDOID Id; internal readonly Character Character; internal readonly string Name; internal readonly Kind Kind; internal readonly double Expires;
			internal Entry(ZDOID id, Character character, string name, Kind kind, double expires = 0) { Id=id; Character=character; Name=name; Kind=kind; Expires=expires; }
		}

		/// <summary>
		/// Rebuilds owned from scratch from both state lists, keeping only entries that are still
		/// alive as Unity objects, belong to owner and are Ready. The sort puts trolls first: with
		/// a troll on the left and a skeleton on the right, false.CompareTo(true) is -1. Entries of
		/// the same group fall back to identity order.
		/// </summary>
		private static void CollectOwned(long owner) {
			owned.Clear();
			foreach (SummonState state in SummonState.All) if (state && state.OwnerId == owner && state.Ready) owned.Add(new Entry(state.Data.m_uid, state.Character, state.Caption, state.IsSpiritSummon ? Kind.Spirit : Kind.Skeleton));
			foreach (TrollState state in TrollState.All) if (state && state.OwnerId == owner && state.Ready) owned.Add(new Entry(state.Data.m_uid, state.Character, "Trol de ceniza", Kind.Troll, state.Expires));
			owned.Sort((left, right) => { int troll = (right.Kind == Kind.Troll).CompareTo(left.Kind == Kind.Troll); return troll != 0 ? troll : CompareIdentities(left.Id, right.Id); });
			// The count is kept apart from the list so that Tick and LogDiagnostics can read it
			// after the list is cleared.
			ownedCount = owned.Count;
		}

		private static readonly List<Entry> owned = new List<Entry>();
		private static readonly List<Row> rows = new List<Row>(MaximumRows);

		/// <summary>
		/// Order matters here. Identity changes are handled first, then the settings gate, then the
		/// throttled collection, the visibility checks, lazy building, and finally the refresh and
		/// placement.
		/// </summary>
		internal static void Tick() {
			Hud hud = Hud.instance; Player local = Player.m_localPlayer;
			// The panel hangs under the old HUD root, so a new HUD or player discards it and
			// clears the fault flag to allow one more build attempt.
			if (hud != trackedHud || local != trackedPlayer) { ClearPanel(); trackedHud = hud; trackedPlayer = local; buildFaulted = false; }
			bool active = SummonSettings.AnyActive || TrollSettings.Active;
			// When the feature is off or the player is dead, the cached list is emptied, so
			// nothing stale shows when it comes back.
			if (!active || !ShowHud || !local || local.IsDead()) { owned.Clear(); ownedCount = 0; Hide(); return; }
			// realtimeSinceStartup ignores time scale, so collection runs at most four times a
			// second even while the game is paused or slowed.
			float now = Time.realtimeSinceStartup; bool dirty = now >= nextRefresh; if (dirty) { nextRefresh = now + 0.25f; CollectOwned(local.GetPlayerID()); }
			// playerAlive is passed as true because the check above has already returned for a
			// dead or missing player. A failed check hides the panel but keeps it for reuse.
			if (!ShouldShowHud(active, ShowHud, true, hud && hud.IsVisible(), Minimap.instance && Minimap.instance.m_mode == Minimap.MapMode.Large, InventoryGui.IsVisible(), Menu.IsVisible(), Hud.IsPieceSelectionVisible(), ownedCount)) { Hide(); return; }
			if (!panel && !buildFaulted) {
				// Returns without setting buildFaulted when the native pieces are not there yet,
				// so the build is tried again on the next call.
				if (!hud.m_rootObject || !EnemyHud.instance || !EnemyHud.instance.m_baseHud) return;
				// A failed build sets buildFaulted and is not retried until the HUD or player
				// object changes; ClearPanel also drops any rows already added.
				try { Build(hud, EnemyHud.instance.m_baseHud); dirty = true; }
				catch (Exception error) { ClearPanel(); buildFaulted = true; WolfPlugin.Log.LogWarning("Panel de invocaciones no disponible: " + error.Message); }
			}
			// Rows may hold stale values while the panel was hidden, so reactivating it forces a
			// refresh.
			if (!panel) return; if (!panel.gameObject.activeSelf) { panel.gameObject.SetActive(true); dirty = true; }
			if (dirty) RefreshRows();
			// X is negated because the panel is anchored and pivoted at the bottom-right corner,
			// so a positive setting moves it left.
			panel.anchoredPosition = new Vector2(-hudOffsetX.Value, hudOffsetY.Value);
			panel.localScale = Vector3.one * SafeScale(hudScale.Value, 0.6f, 1.5f, 1f);
		}

		/// <summary>
		/// The CanvasGroup and the per-graphic settings turn off raycasts, so the panel never
		/// catches clicks. Row index i sits at y = -23 - 27i under the top centre, so row 2 is at
		/// -77. Rows need a Name text and a Health rect, plus either the friendly fast bar or the
		/// plain fast bar; otherwise Build throws.
		/// </summary>
		private static void Build(Hud hud, GameObject nativeRow) {
			GameObject panelObject = new GameObject("SagaCompanionsSummons", typeof(RectTransform), typeof(CanvasGroup)); panel = panelObject.GetComponent<RectTransform>();
			panel.SetParent(hud.m_rootObject.transform, false); panel.pivot = panel.anchorMin = panel.anchorMax = new Vector2(1f, 0f); panel.sizeDelta = new Vector2(240f, HeaderHeight);
			CanvasGroup group = panelObject.GetComponent<CanvasGroup>(); group.interactable = false; group.blocksRaycasts = false;
			TMP_Text template = nativeRow.transform.Find("Name")?.GetComponent<TMP_Text>(); if (template is null) throw new InvalidDataException("Falta Name en la barra nativa.");
			heading = Label(template, "Invocaciones", Vector2.zero, 18f); heading.color = new Color(1f, 0.83f, 0.4f, 1f);
			overflow = Label(template, "", Vector2.zero, 15f);
			for (int index = 0; index < MaximumRows; ++index) {
				GameObject rowObject = UnityEngine.Object.Instantiate(nativeRow, panel, false); rowObject.name = "SummonRow" + index; rowObject.SetActive(false);
				RectTransform root = rowObject.GetComponent<RectTransform>(); root.pivot = new Vector2(0.5f, 1f); root.anchorMin = root.anchorMax = new Vector2(0.5f, 1f);
				root.anchoredPosition = new Vector2(0f, -HeaderHeight - index * RowHeight); root.localScale = Vector3.one; root.sizeDelta = new Vector2(216f, RowHeight);
				foreach (string child in new string[] { "level_2", "level_3", "Alerted", "Aware" }) { Transform value = rowObject.transform.Find(child); if (value) value.gameObject.SetActive(false); }
				TMP_Text name = rowObject.transform.Find("Name")?.GetComponent<TMP_Text>(); RectTransform health = rowObject.transform.Find("Health") as RectTransform;
				GuiBar fast = rowObject.transform.Find("Health/health_fast_friendly")?.GetComponent<GuiBar>(); GuiBar vanillaFast = rowObject.transform.Find("Health/health_fast")?.GetComponent<GuiBar>(); GuiBar slow = rowObject.transform.Find("Health/health_slow")?.GetComponent<GuiBar>();
				if (!name || !health || (!fast && !vanillaFast)) throw new InvalidDataException("Barra nativa incompleta.");
				name.richText = false; name.raycastTarget = false; name.fontSize = 15f; name.alignment = TextAlignmentOptions.Center; name.enableWordWrapping = false;
				name.enableAutoSizing = true; name.fontSizeMin = 11f; name.fontSizeMax = 15f; name.overflowMode = TextOverflowModes.Ellipsis;
				RectTransform label = name.rectTransform; label.pivot = new Vector2(0.5f, 1f); label.anchorMin = label.anchorMax = new Vector2(0.5f, 1f); label.anchoredPosition = Vector2.zero; label.sizeDelta = new Vector2(208f, 16f);
				health.pivot = health.anchorMin = health.anchorMax = new Vector2(0.5f, 1f); health.anchoredPosition = new Vector2(0f, -16f); health.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 190f);
				// The plain fast bar is shown only when the friendly one is absent, so exactly one
				// fast bar is visible.
				if (fast) fast.gameObject.SetActive(true); if (vanillaFast) vanillaFast.gameObject.SetActive(!fast); if (slow) slow.gameObject.SetActive(true);
				if (fast) fast.SetWidth(190f); if (vanillaFast) vanillaFast.SetWidth(190f); if (slow) slow.SetWidth(190f); foreach (Graphic graphic in rowObject.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;
				rows.Add(new Row { Root = rowObject, Name = name, Fast = fast ? fast : vanillaFast, Slow = slow, Health = health });
			}
		}

		/// <summary>
		/// Clones the native name text as a font template; heading and overflow both start at the
		/// top, and RefreshRows later moves the overflow line below the last row.
		/// </summary>
		private static TMP_Text Label(TMP_Text source, string value, Vector2 position, float fontSize) {
			TMP_Text label = UnityEngine.Object.Instantiate(source, panel, false); label.name = "SummonLabel"; label.text = value; label.richText = false; label.raycastTarget = false; label.fontSize = fontSize;
			label.alignment = TextAlignmentOptions.Center; label.enableWordWrapping = false; label.overflowMode = TextOverflowModes.Ellipsis; RectTransform rect = label.rectTransform;
			rect.pivot = new Vector2(0.5f, 1f); rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f); rect.anchoredPosition = position; rect.sizeDelta = new Vector2(238f, 22f); label.gameObject.SetActive(true); return label;
		}

		/// <summary>
		/// Heading, overflow text and panel size change only when the row or overflow count
		/// changes; the -1 starting values force that on the first call after a build.
		/// </summary>
		private static void RefreshRows() {
			int count = VisibleRows(owned.Count), extra = OverflowCount(owned.Count);
			if (count != lastRowCount || extra != lastOverflow) {
				heading.text = "Invocaciones (" + owned.Count + ")"; overflow.text = extra == 1 ? "+1 invocación" : "+" + extra + " invocaciones"; overflow.gameObject.SetActive(extra > 0);
				// With 12 owned and a limit of 10, the height is 23 + 270 = 293, the overflow line
				// sits at -293, and the panel is 312 tall.
				float height = HeaderHeight + count * RowHeight; overflow.rectTransform.anchoredPosition = new Vector2(0f, -height); panel.sizeDelta = new Vector2(240f, height + (extra > 0 ? OverflowHeight : 0f)); lastRowCount = count; lastOverflow = extra;
			}
			double now = WolfState.Now;
			for (int index = 0; index < rows.Count; ++index) {
				// Row index matches the owned index, so a dead or destroyed character hides its
				// slot without moving later entries up.
				Row row = rows[index]; bool visible = index < count && owned[index].Character && !owned[index].Character.IsDead();
				if (visible != row.Root.activeSelf) row.Root.SetActive(visible);
				// Non-troll rows get -1 seconds, which Display uses only for its change check.
				if (visible) { Entry entry = owned[index]; row.Display(entry.Kind, entry.Name, entry.Character.GetHealth(), entry.Character.GetMaxHealth(), entry.Kind == Kind.Troll ? RemainingSeconds(entry.Expires, now) : -1); }
			}
		}

		/// <summary>
		/// Clamps to the range 0 to int.MaxValue and rounds up, so 61.2 seconds left gives 62,
		/// shown as 1:02.
		/// </summary>
		private static int RemainingSeconds(double expires, double now) { return (int)Math.Ceiling(Math.Min(int.MaxValue, Math.Max(0d, expires - now))); }
		/// <summary>
		/// Only deactivates the panel, so Tick can show it again without rebuilding.
		/// </summary>
		private static void Hide() { if (panel && panel.gameObject.activeSelf) panel.gameObject.SetActive(false); }

		/// <summary>
		/// Destroying the panel object also removes the cloned rows and labels. Resetting
		/// nextRefresh and the -1 cache values makes the next Tick collect and lay out from
		/// scratch.
		/// </summary>
		private static void ClearPanel() {
			if (panel) UnityEngine.Object.Destroy(panel.gameObject); panel = null; overflow = null; heading = null; rows.Clear(); owned.Clear(); ownedCount = 0; nextRefresh = 0f; lastRowCount = lastOverflow = -1;
		}

		/// <summary>
		/// Also releases both map sprites, so Icon and SpiritIcon read null afterwards until
		/// Initialize runs again.
		/// </summary>
		internal static void Shutdown() {
			ClearPanel(); trackedHud = null; trackedPlayer = null; buildFaulted = false;
			if (icon) UnityEngine.Object.Destroy(icon); if (texture) UnityEngine.Object.Destroy(texture); icon = null; texture = null;
			if (spiritIcon) UnityEngine.Object.Destroy(spiritIcon); if (spiritTexture) UnityEngine.Object.Destroy(spiritTexture); spiritIcon = null; spiritTexture = null;
		}

		/// <summary>
		/// Writes the current settings, counts and sprite readiness as one key=value log line.
		/// </summary>
		internal static void LogDiagnostics() {
			WolfPlugin.Log.LogInfo(string.Format("SAGACOMPANIONS_SUMMON_PRESENTATION active={0} localOwned={1} hudPreference={2} hudVisible={3} rows={4} overflow={5} mapPreference={6} iconReady={7} spiritIconReady={8} mapScale={9:0.##}", SummonSettings.AnyActive || TrollSettings.Active, ownedCount, ShowHud, panel && panel.gameObject.activeInHierarchy, VisibleRows(ownedCount), OverflowCount(ownedCount), ShowOnMap, (bool)icon, (bool)spiritIcon, Scale));
		}

		/// <summary>
		/// Caches the last kind, name, rounded health and seconds, so colours and text change only
		/// when the shown values change.
		/// </summary>
		private sealed class Row {
			internal GameObject Root; internal TMP_Text Name; internal GuiBar Fast; internal GuiBar Slow; internal RectTransform Health; private Kind? style; private Graphic outline; private string lastName; private int lastCurrent = -1; private int lastMaximum = -1; private int lastSeconds = -1;
			internal void Display(Kind kind, string name, float current, float maximum, int seconds) {
				if (style != kind) {
					// The troll frame is made once per row the first time a troll lands there, and
					// is then only turned on or off.
					if (kind == Kind.Troll && !outline) outline = CreateTrollFrame(Health); if (outline) outline.gameObject.SetActive(kind == Kind.Troll);
					switch (kind) {
						case Kind.Spirit: { Color color = new Color(0.42f, 0.81f, 1f); Fast.SetColor(color); if (Slow) Slow.SetColor(Color.Lerp(color, Color.white, 0.5f)); break; }
						// Skeletons return the bars to their own default colours.
						case Kind.Skeleton: Fast.ResetColor(); if (Slow) Slow.ResetColor(); break;
						// The default case covers Troll.
						default: { Color color = new Color(0.73f, 0.41f, 0.97f); Fast.SetColor(color); if (Slow) Slow.SetColor(Color.Lerp(color, Color.white, 0.5f)); break; }
					}
					style = kind;
				}
				// A non-positive or non-finite maximum becomes 1 and a non-finite current becomes
				// 0, then current is clamped, so 150 of 120 shows as 120/120.
				if (float.IsNaN(maximum) || float.IsInfinity(maximum) || maximum <= 0f) maximum = 1f; if (float.IsNaN(current) || float.IsInfinity(current)) current = 0f; current = Mathf.Clamp(current, 0f, maximum);
				// Bars are set on every call so they follow health, while the text below is
				// skipped when nothing rounded has changed.
				Fast.SetMaxValue(maximum); Fast.SetValue(current); if (Slow) { Slow.SetMaxValue(maximum); Slow.SetValue(current); }
				int shown = Mathf.CeilToInt(current), cap = Mathf.CeilToInt(maximum);
				if (lastName == name && lastCurrent == shown && lastMaximum == cap && lastSeconds == seconds) return;
				lastName = name; lastCurrent = shown; lastMaximum = cap; lastSeconds = seconds; string text = name ?? "Invocación"; if (text.Length > 48) text = text.Substring(0, 48);
				// Minutes and zero-padded seconds, so 125 gives 2:05.
				if (kind == Kind.Troll) text += string.Format("  {0}:{1:00}", seconds / 60, seconds % 60);
				Name.text = text + "  " + shown + "/" + cap;
			}
			/// <summary>
			/// Copies the Health rect's layout and takes its sibling index, which places the frame
			/// just before Health so it draws behind the bar. Returns the Image so Display can
			/// toggle it.
			/// </summary>
			private static Graphic CreateTrollFrame(RectTransform health) {
				GameObject outlineObject = new GameObject("TrollFrame", typeof(RectTransform), typeof(Image), typeof(Outline)); RectTransform frame = (RectTransform)outlineObject.transform;
				frame.SetParent(health.parent, false); frame.SetSiblingIndex(health.GetSiblingIndex()); frame.anchorMin = health.anchorMin; frame.anchorMax = health.anchorMax; frame.pivot = health.pivot;
				frame.anchoredPosition = health.anchoredPosition; frame.localScale = health.localScale; frame.sizeDelta = health.sizeDelta; Image image = outlineObject.GetComponent<Image>();
				image.color = new Color(0.12f, 0.07f, 0.16f); image.raycastTarget = false; Outline outline = outlineObject.GetComponent<Outline>(); outline.effectColor = new Color(0.86f, 0.65f, 1f); outline.effectDistance = new Vector2(1f, -1f); return image;
			}
		}

		private enum Kind { Skeleton, Spirit, Troll }
		private static Hud trackedHud; private static Player trackedPlayer; private static RectTransform panel; private static TMP_Text heading; private static TMP_Text overflow;
		/// <summary>
		/// lastRowCount and lastOverflow use -1 as a never-laid-out value that no real count can
		/// match.
		/// </summary>
		private static Texture2D texture; private static Sprite icon; private static Texture2D spiritTexture; private static Sprite spiritIcon; private static float nextRefresh; private static int lastRowCount = -1; private static int lastOverflow = -1; private static int ownedCount; private static bool buildFaulted;
		private static ConfigEntry<bool> showMap; private static ConfigEntry<bool> mapNames; private static ConfigEntry<bool> showHud; private static ConfigEntry<int> hudRowLimit; private static ConfigEntry<float> mapScale; private static ConfigEntry<float> hudScale; private static ConfigEntry<float> hudOffsetX; private static ConfigEntry<float> hudOffsetY;
	}
}
