/*
 * Builds and runs the pack's three-column settings panel inside the game's LobbySettings object,
 * with each control bound to one numbered slot of an int packet. TryCreate builds it once and
 * fills in the fallback values, and every public member checks the static shell first. Host edits
 * reach OnControlChanged, which redoes the layout and raises HostSettingsChanged with a full
 * snapshot. Values written from code set applying, so OnControlChanged returns at once while they
 * are written. A MakeSettings postfix copies the panel's vanilla values into the game's start
 * settings, and a checkpoint summary text can take the controls' place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MuckExpansionPack
{
	/// <summary>
	/// The pack's settings panel in the game's lobby: one control per pack setting plus the vanilla
	/// difficulty, game mode, friendly fire and seed. The host edits it; clients see the host's values.
	/// </summary>
	[HarmonyPatch]
	internal static class MuckPackLobbyUi
	{
		// Slots 1-27 follow MuckPackSettings.ToPacketInts; 28-30 are the vanilla values, 31 the seed.
		private const int DifficultySlot = 28;
		private const int GameModeSlot = 29;
		private const int FriendlyFireSlot = 30;
		private const int SeedSlot = 31;
		/// <summary>
		/// These are the slots of the on/off rows for the Map and Custom panels; RefreshLayout
		/// reads them to decide whether each panel is expanded.
		/// </summary>
		private const int MapEnabledSlot = 8;
		private const int CustomModifiersSlot = 4;
		/// <summary>
		/// Sizes in pixels: three 300-wide columns with 12 between them and at both edges make a
		/// shell 3*312+12 = 948 wide; rows start 48 below the panel top and are each 34 tall.
		/// </summary>
		private const float ColumnWidth = 300.0f;
		private const float Spacing = 12.0f;
		private const float TitleHeight = 48.0f;
		private const float RowHeight = 34.0f;

		private static readonly Color PanelColor = new Color(0.04f, 0.10f, 0.12f, 0.94f);
		private static readonly Color ControlColor = new Color(0.22f, 0.24f, 0.24f, 0.98f);
		private static readonly string[] OffOn = { "Off", "On" };
		/// <summary>
		/// Indexed by panel number 0-2, the same index as Panels and Row.Panel.
		/// </summary>
		private static readonly string[] PanelTitles = { "Gameplay", "Map", "Custom" };
		private static readonly string[] PanelIcons = { "gameplay_style", "map_settings", "custom_modifiers" };
		/// <summary>
		/// Keyed by resource name. A sprite that failed to load is stored as null, so each resource
		/// is read, and warned about, only once.
		/// </summary>
		private static readonly Dictionary<string, Sprite> IconCache = new Dictionary<string, Sprite>();

		/// <summary>
		/// Slots must be unique and must cover every slot from 1 to 31 that is read, because Find
		/// uses First, which throws when no row matches. Order within a panel sets the row's
		/// position, and the first Map and Custom rows are the toggles that stay shown when
		/// collapsed. Rows with null options become text inputs; the others become buttons that
		/// cycle their options, for example 31 boss-night entries for values 0-30.
		/// </summary>
		private static readonly Row[] Rows =
		{
			new Row(0, 2, MuckPackLobbyText.GameplayStyleLabel, null, new[] { MuckPackLobbyText.ClassicGameplayStyleOption, "Rebalanced Muck" }),
			new Row(0, 3, "Rebalanced Muck", null, OffOn),
			new Row(0, 1, "Pack Mode", null, Enum.GetNames(typeof(PackGameMode))),
			new Row(0, DifficultySlot, MuckPackLobbyText.DifficultyLabel, "difficulty", Enum.GetNames(typeof(GameSettings.Difficulty))),
			new Row(0, GameModeSlot, MuckPackLobbyText.GameModeLabel, "game_mode", Enum.GetNames(typeof(GameSettings.GameMode))),
			new Row(0, FriendlyFireSlot, "Friendly Fire", "combat", Enum.GetNames(typeof(GameSettings.FriendlyFire))),
			new Row(0, SeedSlot, MuckPackLobbyText.SeedLabel, "seed", null),
			new Row(0, 5, MuckPackLobbyText.MultiplayerScalingLabel, null, new[] { MuckPackLobbyText.GetMultiplayerScalingOption(PackMultiplayerScaling.Vanilla), MuckPackLobbyText.GetMultiplayerScalingOption(PackMultiplayerScaling.Disabled) }),
			new Row(0, 6, MuckPackLobbyText.NightSpawningLabel, "night_rules", new[] { MuckPackLobbyText.GetNightSpawningOption(PackNightSpawning.Vanilla), MuckPackLobbyText.GetNightSpawningOption(PackNightSpawning.SkipEveryFourthNight) }),
			new Row(0, 7, MuckPackLobbyText.BossNightFrequencyLabel, null, Enumerable.Range(0, 31).Select(MuckPackLobbyText.GetBossNightFrequencyText).ToArray()),
			new Row(0, 27, MuckPackLobbyText.DeathInventoryLabel, "revive_inventory", new[] { MuckPackLobbyText.GetDeathInventoryOption(PackDeathInventoryRule.Vanilla), MuckPackLobbyText.GetDeathInventoryOption(PackDeathInventoryRule.KeepInventory) }),
			new Row(1, MapEnabledSlot, "Map", null, new[] { MuckPackLobbyText.GetMapModifierText(false), MuckPackLobbyText.GetMapModifierText(true) }),
			new Row(1, 9, "Island Size", null, null),
			new Row(1, 10, "Shrines", null, null),
			new Row(1, 11, "Houses", null, null),
			new Row(1, 12, "Structures", null, null),
			new Row(1, 13, "Min Caves", null, null),
			new Row(1, 14, "Max Caves", null, null),
			new Row(1, 15, "Min Camps", null, null),
			new Row(1, 16, "Max Camps", null, null),
			new Row(2, CustomModifiersSlot, "Custom", null, new[] { MuckPackLobbyText.GetCustomModifierText(false), MuckPackLobbyText.GetCustomModifierText(true) }),
			new Row(2, 17, "Movement Speed %", null, null),
			new Row(2, 18, MuckPackLobbyText.PlayerDamageLabel + " %", "player_damage", null),
			new Row(2, 19, "Enemy Health %", null, null),
			new Row(2, 20, "Enemy Damage %", null, null),
			new Row(2, 21, "Day Length %", null, null),
			new Row(2, 22, "Powerup Drops %", null, null),
			new Row(2, 23, "Stamina Drain %", "running_stamina", null),
			new Row(2, 24, "Stamina Regen %", null, null),
			new Row(2, 25, "Jump Stamina %", null, null),
			new Row(2, 26, "Revive Time (s)", null, null)
		};

		/// <summary>
		/// shell is null until TryCreate runs; Unity also reports a destroyed GameObject as null,
		/// so a new lobby object after a reload lets TryCreate build again.
		/// </summary>
		private static GameObject shell;
		private static GameObject content;
		/// <summary>
		/// content holds the three panels and summary holds the checkpoint text; both fill the
		/// shell, and SetLobbyContentVisible shows only one of them.
		/// </summary>
		private static GameObject summary;
		private static readonly RectTransform[] Panels = new RectTransform[3];
		/// <summary>
		/// While this is true, OnControlChanged returns at once.
		/// </summary>
		private static bool applying;

		/// <summary>Raised with the panel's values when the host edits a control.</summary>
		public static Action<MuckPackSettings, int, int, int, string> HostSettingsChanged;

		/// <summary>
		/// The result is false only when a lobby exists and its owner is a different player from
		/// the local one.
		/// </summary>
		public static bool IsLobbyHost()
		{
			SteamManager manager = SteamManager.Instance;
			// With no lobby (main menu) the local player decides alone.
			return manager == null || manager.currentLobby.Id.Value == 0 ||
				manager.currentLobby.Owner.Id.Value == manager.PlayerSteamId.Value;
		}

		/// <summary>
		/// Returns at once on a null lobby or when the panel already exists, so
		/// RefreshLobbySidePanel can call it every time. Panels sit at x = 12 + panel*312 (12, 324,
		/// 636) with height 0 until RefreshLayout sizes them. Controls are built next, then filled
		/// with the fallback settings and Normal difficulty, and then the host/client state is
		/// applied.
		/// </summary>
		public static void TryCreate(LobbySettings lobby)
		{
			if (lobby == null || shell != null)
			{
				return;
			}

			shell = CreateObject("MuckExpansionPack_LobbySettings", lobby.transform, PanelColor);
			content = CreateObject("Content", shell.transform, Color.clear);
			Stretch(content.GetComponent<RectTransform>());
			summary = CreateText(shell.transform, "CheckpointSummary", string.Empty, 20.0f, TextAlignmentOptions.Center).gameObject;
			Stretch(summary.GetComponent<RectTransform>());
			summary.SetActive(false);
			for (int panel = 0; panel < Panels.Length; panel++)
			{
				Panels[panel] = CreateObject(PanelTitles[panel] + "Panel", content.transform, PanelColor).GetComponent<RectTransform>();
				Place(Panels[panel], Spacing + panel * (ColumnWidth + Spacing), -Spacing, ColumnWidth, 0.0f);
				AddIconAndLabel(Panels[panel], PanelIcons[panel], PanelTitles[panel].ToUpperInvariant(), 26.0f, -8.0f,
					MuckPackLobbyIconPolicy.PanelTitleIconWidth, MuckPackLobbyIconPolicy.PanelTitleIconHeight);
			}

			foreach (Row row in Rows)
			{
				CreateControl(row);
			}

			ApplyValues(MuckPackRuntime.GetFallbackSettings(), (int)GameSettings.Difficulty.Normal, 0, 0, string.Empty);
			RefreshAuthorityUi();
		}

		public static void RefreshLobbySidePanel()
		{
			TryCreate(LobbySettings.Instance);
			RefreshAuthorityUi();
		}

		/// <summary>
		/// Slot 0 is always the packet version and has no row; slots 1 to PacketIntCount-1 are read
		/// from the controls. FromPacketInts is given the fallback settings as its second argument.
		/// </summary>
		public static MuckPackSettings ReadSettings()
		{
			if (shell == null)
			{
				return MuckPackRuntime.GetFallbackSettings();
			}

			int[] packet = new int[MuckPackSettings.PacketIntCount];
			packet[0] = MuckPackSettings.PacketVersion;
			for (int slot = 1; slot < packet.Length; slot++)
			{
				packet[slot] = ReadSlot(slot);
			}

			return MuckPackSettings.FromPacketInts(packet, MuckPackRuntime.GetFallbackSettings());
		}

		/// <summary>
		/// Before the panel exists, each vanilla reader returns a fixed value: Normal difficulty,
		/// game mode 0, friendly fire 0 and an empty seed.
		/// </summary>
		public static int ReadVanillaDifficulty()
		{
			return shell == null ? (int)GameSettings.Difficulty.Normal : ReadSlot(DifficultySlot);
		}

		public static int ReadVanillaGameMode()
		{
			return shell == null ? 0 : ReadSlot(GameModeSlot);
		}

		public static int ReadFriendlyFireValue()
		{
			return shell == null ? 0 : ReadSlot(FriendlyFireSlot);
		}

		/// <summary>
		/// The seed is returned as raw text; only the MakeSettings postfix parses it.
		/// </summary>
		public static string ReadSeedText()
		{
			return shell == null ? string.Empty : Find(SeedSlot).Input.text ?? string.Empty;
		}

		/// <summary>
		/// Writes values received from the host into the controls, then reapplies interactivity and
		/// layout. Null settings leave the panel as it is.
		/// </summary>
		public static void ApplyRemoteSettings(MuckPackSettings settings, int difficulty, int gameMode, int friendlyFire, string seed)
		{
			if (shell == null || settings == null)
			{
				return;
			}

			ApplyValues(settings, difficulty, gameMode, friendlyFire, seed);
			RefreshAuthorityUi();
		}

		/// <summary>
		/// Sets only the four vanilla controls, with applying held true while they are written; a
		/// null seed is shown as empty. No layout refresh or change event follows.
		/// </summary>
		public static void ApplyCheckpointVanillaSettings(int difficulty, int gameMode, int friendlyFire, string seed)
		{
			if (shell == null)
			{
				return;
			}

			applying = true;
			SetSlot(DifficultySlot, difficulty);
			SetSlot(GameModeSlot, gameMode);
			SetSlot(FriendlyFireSlot, friendlyFire);
			Find(SeedSlot).Input.text = seed ?? string.Empty;
			applying = false;
		}

		/// <summary>
		/// The seed is cleared and then sent through OnControlChanged, so on the host a blank seed
		/// goes out like a user edit; on a client it stops at the host check.
		/// </summary>
		public static void ClearSeedForNewGame()
		{
			if (shell == null)
			{
				return;
			}

			Find(SeedSlot).Input.text = string.Empty;
			OnControlChanged();
		}

		/// <summary>Only the host edits; clients see the host's values read-only.</summary>
		public static void RefreshAuthorityUi()
		{
			if (shell == null)
			{
				return;
			}

			// Every row, the vanilla rows included, follows the host flag. RefreshLayout gets the
			// same flag because the layout policy takes it as an input.
			bool host = IsLobbyHost();
			foreach (Row row in Rows)
			{
				row.Control.interactable = host;
			}

			RefreshLayout(host);
		}

		public static void SetLobbyShellVisible(bool visible)
		{
			if (shell != null)
			{
				shell.SetActive(visible);
			}
		}

		/// <summary>
		/// Shows either the controls or the summary, never both.
		/// </summary>
		public static void SetLobbyContentVisible(bool visible)
		{
			if (shell != null)
			{
				content.SetActive(visible);
				summary.SetActive(!visible);
			}
		}

		/// <summary>
		/// The text is the loaded checkpoint's summary. When AreContinuationClientsReady reports
		/// false, a blank line and its problem text are appended. The summary is made visible, but
		/// the controls are not hidden here.
		/// </summary>
		public static void ShowCheckpointSummary()
		{
			if (shell == null)
			{
				return;
			}

			string problem;
			bool ready = MuckPackCheckpointRuntime.AreContinuationClientsReady(out problem);
			summary.GetComponent<TextMeshProUGUI>().text = MuckPackCheckpointRuntime.GetLoadedCheckpointSummary() +
				(ready ? string.Empty : "\n\n" + problem);
			summary.SetActive(true);
		}

		/// <summary>
		/// Redraws only while the summary is visible, so a readiness change updates the text
		/// without making the summary appear.
		/// </summary>
		public static void RefreshCheckpointPresentation()
		{
			if (shell != null && summary.activeSelf)
			{
				ShowCheckpointSummary();
			}
		}

		/// <summary>
		/// Keys map to embedded resource names through the icon policy. An unknown key (a null or
		/// empty name) returns null and is not cached. The 2x2 texture is only a starting size,
		/// because LoadImage resizes it to the image. A missing stream or a failed decode gives
		/// null and a warning.
		/// </summary>
		public static Sprite GetIconSprite(string key)
		{
			string resourceName = MuckPackLobbyIconPolicy.GetResourceName(key);
			Sprite sprite;
			if (string.IsNullOrEmpty(resourceName))
			{
				return null;
			}

			if (IconCache.TryGetValue(resourceName, out sprite))
			{
				return sprite;
			}

			using (Stream stream = typeof(MuckPackLobbyUi).Assembly.GetManifestResourceStream(resourceName))
			using (MemoryStream bytes = new MemoryStream())
			{
				Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
				if (stream != null)
				{
					stream.CopyTo(bytes);
				}

				sprite = stream != null && ImageConversion.LoadImage(texture, bytes.ToArray())
					? Sprite.Create(texture, new Rect(0.0f, 0.0f, texture.width, texture.height), new Vector2(0.5f, 0.5f))
					: null;
			}

			if (sprite == null)
			{
				MuckPackRuntime.LogWarning("Lobby menu icon could not be loaded: " + resourceName + ".");
			}

			IconCache[resourceName] = sprite;
			return sprite;
		}

		/// <summary>
		/// The vanilla game builds its start settings from its own lobby fields; the panel's
		/// difficulty, game mode, friendly fire and numeric seed go in first, so that the live
		/// broadcast and a selected checkpoint (applied later) both see the host's choice.
		/// </summary>
		[HarmonyPatch(typeof(SteamLobby), "MakeSettings")]
		[HarmonyPostfix]
		[HarmonyPriority(Priority.First)]
		private static void SteamLobbyMakeSettingsPostfix(GameSettings __result)
		{
			if (__result == null || shell == null)
			{
				return;
			}

			__result.difficulty = (GameSettings.Difficulty)ReadVanillaDifficulty();
			__result.gameMode = (GameSettings.GameMode)ReadVanillaGameMode();
			__result.friendlyFire = (GameSettings.FriendlyFire)ReadFriendlyFireValue();
			// A seed that is not a whole number, a blank one included, leaves the Seed that the
			// game already set in __result.
			int seed;
			if (int.TryParse(ReadSeedText(), out seed))
			{
				__result.Seed = seed;
			}
		}

		/// <summary>
		/// Each slot from 1 up to the length of ToPacketInts goes into its row; slot 0 is the
		/// version and has no row. Every slot that array emits needs a matching Row, or Find
		/// throws. The four vanilla values are written afterwards.
		/// </summary>
		private static void ApplyValues(MuckPackSettings settings, int difficulty, int gameMode, int friendlyFire, string seed)
		{
			int[] packet = settings.ToPacketInts();
			applying = true;
			for (int slot = 1; slot < packet.Length; slot++)
			{
				SetSlot(slot, packet[slot]);
			}

			applying = false;
			ApplyCheckpointVanillaSettings(difficulty, gameMode, friendlyFire, seed);
		}

		/// <summary>
		/// Called from button clicks, input end-edit and ClearSeedForNewGame. It does nothing while
		/// applying is true or on a client. On the host the layout first follows the Map and Custom
		/// toggles, and then subscribers get a snapshot read back from every control.
		/// </summary>
		private static void OnControlChanged()
		{
			if (applying || !IsLobbyHost())
			{
				return;
			}

			RefreshLayout(true);
			if (HostSettingsChanged != null)
			{
				HostSettingsChanged(ReadSettings(), ReadVanillaDifficulty(), ReadVanillaGameMode(), ReadFriendlyFireValue(), ReadSeedText());
			}
		}

		/// <summary>
		/// The gameplay panel is always expanded; Map and Custom follow slots 8 and 4. The shell
		/// width is fixed at 948, and the heights and y position come from the policy. Rows are
		/// counted separately for each panel, so index 0 is that panel's first row.
		/// </summary>
		private static void RefreshLayout(bool host)
		{
			bool mapExpanded = ReadSlot(MapEnabledSlot) != 0;
			bool customExpanded = ReadSlot(CustomModifiersSlot) != 0;
			MuckPackLobbyLayout layout = MuckPackLobbyLayoutPolicy.Resolve(mapExpanded, customExpanded, host);
			RectTransform shellRect = shell.GetComponent<RectTransform>();
			shellRect.sizeDelta = new Vector2(Panels.Length * (ColumnWidth + Spacing) + Spacing, layout.ShellHeight);
			shellRect.anchoredPosition = new Vector2(0.0f, layout.ShellAnchoredY);
			float[] heights = { layout.GameplayPanelHeight, layout.MapPanelHeight, layout.CustomPanelHeight };
			bool[] expanded = { true, mapExpanded, customExpanded };
			for (int panel = 0; panel < Panels.Length; panel++)
			{
				Panels[panel].sizeDelta = new Vector2(ColumnWidth, heights[panel]);
				int index = 0;
				foreach (Row row in Rows.Where(candidate => candidate.Panel == panel))
				{
					// A collapsed panel keeps only its on/off row.
					row.Root.SetActive(expanded[panel] || index == 0);
					index++;
				}
			}
		}

		/// <summary>
		/// A row's y comes from its index among its panel's rows: Pack Mode, the third gameplay
		/// row, sits at -48 - 2*34 = -116. The control box starts at x 160, is 130 wide and is 4
		/// shorter than the row. Each click on a button adds one to Value, and SetValue wraps it to
		/// 0 after the last option.
		/// </summary>
		private static void CreateControl(Row row)
		{
			int index = Rows.Where(candidate => candidate.Panel == row.Panel).ToList().IndexOf(row);
			RectTransform rect = CreateObject(row.Label, Panels[row.Panel], Color.clear).GetComponent<RectTransform>();
			Place(rect, 0.0f, -TitleHeight - index * RowHeight, ColumnWidth, RowHeight);
			row.Root = rect.gameObject;
			AddIconAndLabel(rect, row.Icon, row.Label, 16.0f, 0.0f,
				MuckPackLobbyIconPolicy.SectionHeaderIconWidth, MuckPackLobbyIconPolicy.SectionHeaderIconHeight);

			GameObject control = CreateObject("Control", rect, ControlColor);
			Place(control.GetComponent<RectTransform>(), 160.0f, -2.0f, 130.0f, RowHeight - 4.0f);
			row.Text = CreateText(control.transform, "Value", string.Empty, 15.0f, TextAlignmentOptions.Center);
			Stretch(row.Text.GetComponent<RectTransform>());
			if (row.Options == null)
			{
				row.Input = control.AddComponent<TMP_InputField>();
				row.Input.textViewport = control.GetComponent<RectTransform>();
				row.Input.textComponent = row.Text;
				row.Input.targetGraphic = control.GetComponent<Image>();
				row.Input.onEndEdit.AddListener(value => OnControlChanged());
				row.Control = row.Input;
				return;
			}

			Button button = control.AddComponent<Button>();
			button.targetGraphic = control.GetComponent<Image>();
			button.onClick.AddListener(() =>
			{
				row.SetValue(row.Value + 1);
				OnControlChanged();
			});
			row.Control = button;
		}

		/// <summary>
		/// Button rows return their option index. Input rows parse their text, and text that is not
		/// an integer, an empty field included, gives the fallback settings' value for this slot.
		/// Slots 28-30 are button rows, so only pack input rows reach that lookup.
		/// </summary>
		private static int ReadSlot(int slot)
		{
			Row row = Find(slot);
			if (row.Input == null)
			{
				return row.Value;
			}

			int value;
			return int.TryParse(row.Input.text, out value) ? value : MuckPackRuntime.GetFallbackSettings().ToPacketInts()[slot];
		}

		/// <summary>
		/// Input rows show the number as text; button rows go through SetValue, which turns an
		/// out-of-range value into option 0.
		/// </summary>
		private static void SetSlot(int slot, int value)
		{
			Row row = Find(slot);
			if (row.Input != null)
			{
				row.Input.text = value.ToString();
			}
			else
			{
				row.SetValue(value);
			}
		}

		private static Row Find(int slot)
		{
			return Rows.First(row => row.Slot == slot);
		}

		/// <summary>
		/// The label starts 8 pixels in, or after the icon plus a 6-pixel gap when an icon loads.
		/// It always ends at x 160, where the controls begin, and is as tall as the icon or one
		/// row, whichever is larger. A null key skips the icon lookup.
		/// </summary>
		private static void AddIconAndLabel(RectTransform parent, string iconKey, string label, float fontSize, float top, float iconWidth, float iconHeight)
		{
			float labelLeft = 8.0f;
			Sprite icon = iconKey == null ? null : GetIconSprite(iconKey);
			if (icon != null)
			{
				Image image = CreateObject("Icon", parent, Color.white).GetComponent<Image>();
				image.sprite = icon;
				image.preserveAspect = true;
				Place(image.rectTransform, labelLeft, top, iconWidth, iconHeight);
				labelLeft += iconWidth + 6.0f;
			}

			TextMeshProUGUI text = CreateText(parent, "Label", label, fontSize, TextAlignmentOptions.Left);
			Place(text.rectTransform, labelLeft, top, 160.0f - labelLeft, Math.Max(iconHeight, RowHeight));
		}

		/// <summary>
		/// Only objects with some alpha take raycasts, so the clear row holders never catch clicks.
		/// </summary>
		private static GameObject CreateObject(string name, Transform parent, Color color)
		{
			GameObject value = new GameObject(name, typeof(RectTransform), typeof(Image));
			value.transform.SetParent(parent, false);
			Image image = value.GetComponent<Image>();
			image.color = color;
			image.raycastTarget = color.a > 0.0f;
			return value;
		}

		/// <summary>
		/// Text never takes raycasts, so clicks reach the button or input underneath it;
		/// auto-sizing lets long labels shrink down to 10 points.
		/// </summary>
		private static TextMeshProUGUI CreateText(Transform parent, string name, string value, float fontSize, TextAlignmentOptions alignment)
		{
			GameObject textObject = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
			textObject.transform.SetParent(parent, false);
			TextMeshProUGUI text = textObject.GetComponent<TextMeshProUGUI>();
			text.text = value;
			text.fontSize = fontSize;
			text.alignment = alignment;
			text.color = Color.white;
			text.enableWordWrapping = true;
			text.enableAutoSizing = true;
			text.fontSizeMin = 10.0f;
			text.raycastTarget = false;
			return text;
		}

		/// <summary>
		/// Anchors and pivot sit at the parent's top-left corner, so a negative top moves the rect
		/// down.
		/// </summary>
		private static void Place(RectTransform rect, float left, float top, float width, float height)
		{
			rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.0f, 1.0f);
			rect.anchoredPosition = new Vector2(left, top);
			rect.sizeDelta = new Vector2(width, height);
		}

		/// <summary>
		/// Fills the parent completely with no margins.
		/// </summary>
		private static void Stretch(RectTransform rect)
		{
			rect.anchorMin = Vector2.zero;
			rect.anchorMax = Vector2.one;
			rect.offsetMin = Vector2.zero;
			rect.offsetMax = Vector2.zero;
		}

		/// <summary>
		/// Holds a row's fixed definition plus the UI references that CreateControl fills in. Input
		/// is set only for rows without options, and Control holds whichever selectable was made.
		/// </summary>
		private sealed class Row
		{
			public Row(int panel, int slot, string label, string icon, string[] options)
			{
				Panel = panel;
				Slot = slot;
				Label = label;
				Icon = icon;
				Options = options;
			}

			public int Panel { get; }
			public int Slot { get; }
			public string Label { get; }
			public string Icon { get; }
			public string[] Options { get; }
			public int Value { get; private set; }
			public GameObject Root;
			public TextMeshProUGUI Text;
			public TMP_InputField Input;
			public Selectable Control;

			/// <summary>
			/// Out-of-range values, including one past the last option after a click, become 0. It
			/// is only ever called on rows that have Options.
			/// </summary>
			public void SetValue(int value)
			{
				Value = value >= 0 && value < Options.Length ? value : 0;
				Text.text = Options[Value];
			}
		}
	}
}
