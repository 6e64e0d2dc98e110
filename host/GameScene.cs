// The objects that the "Game" scene holds in the engine, built in code with blank art, every public
// field that the scripts read set as the inspector would.
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public static class GameScene
{
	/// <summary>
	/// Enum.GetNames lists the names in value order, so races [i] names (CharController.Race)i,
	/// which is the pairing the icon tables below rely on; classes does the same for
	/// CharController.Class.
	/// </summary>
	static readonly string [] races = Enum.GetNames (typeof (CharController.Race));
	static readonly string [] classes = Enum.GetNames (typeof (CharController.Class));

	static GameObject Node (string name, Transform parent, params Type [] components)
	{
		GameObject node = new GameObject (name);
		node.transform.SetParent (parent);
		foreach (Type t in components)
			node.AddComponent (t);
		return node;
	}

	/// <summary>
	/// A node whose children are read by index: "name:T" a Text, "name:I" an Image, "-" an empty child.
	/// </summary>
	static GameObject Panel (string name, Transform parent, string children)
	{
		// Entries are split on commas, then on a colon: an entry with no colon gives a bare child,
		// "T" gives a Text and any other letter an Image. For "-,-,Price:T" the panel gets two
		// bare children named "-" and then Price as the third, so the fillers keep later children
		// at the indexes that GetChild reads, such as 2 and 3 of a shop item and 6 of the unit
		// popup.
		GameObject panel = Node (name, parent);
		foreach (string child in children.Split (',')) {
			string [] part = child.Split (':');
			Node (part [0], panel.transform, part.Length < 2 ? new Type [0] : new [] { part [1] == "T" ? typeof (Text) : typeof (Image) });
		}
		return panel;
	}

	static GameObject Button (string name, Transform parent, Action onClick)
	{
		GameObject button = Node (name, parent, typeof (Image), typeof (Button));
		button.GetComponent<Button> ().onClick.AddListener (onClick);
		return button;
	}

	/// <summary>
	/// Returns its argument so that a construction can be wrapped. An inactive object hides itself
	/// and everything below it from FindObjectsOfType, so its buttons cannot be clicked and its
	/// texts are not printed.
	/// </summary>
	static GameObject Inactive (GameObject g)
	{
		g.SetActive (false);
		return g;
	}

	/// <summary>
	/// Because the index is the lambda's own parameter, each listener built inside make keeps its
	/// own i.
	/// </summary>
	static T [] Many<T> (int count, Func<int, T> make)
	{
		return Enumerable.Range (0, count).Select (make).ToArray ();
	}

	/// <summary>
	/// The collider spans 0.5 each way in x and z and 0.1 up and down, so cells one unit apart tile
	/// with no gap: a cell at (2, 0, 3) covers x 1.5 to 2.5 and z 2.5 to 3.5.
	/// </summary>
	static CellController Cell (string name, Vector3 position)
	{
		CellController cell = Node (name, null, typeof (BoxCollider)).AddComponent<CellController> ();
		cell.tag = "Cell";
		cell.transform.position = position;
		cell.GetComponent<BoxCollider> ().size = new Vector3 (1, 0.2f, 1);
		return cell;
	}

	static Sprite Blank (string name)
	{
		return new Sprite { name = name };
	}

	/// <summary>
	/// Runs each time the Game scene loads, after every earlier object has been destroyed, so the
	/// scene and its unit templates are rebuilt from Characters.csv. Order matters: raceIcons must
	/// be filled before the book buttons take their sprites.
	/// </summary>
	public static void Build ()
	{
		// Camera.main finds this camera by its tag, so it must exist before the next line.
		new GameObject ("Main Camera").AddComponent<Camera> ().tag = "MainCamera";
		Camera.main.transform.position = new Vector3 (3.5f, 20, 3);

		CanvasController canvas = Node ("Canvas", null, typeof (AudioSource)).AddComponent<CanvasController> ();
		GameController game = Node ("GameController", null, typeof (AudioSource)).AddComponent<GameController> ();
		canvas.gameController = game;
		game.canvasController = canvas;
		canvas.audioFx = game.audioFx = Many (5, i => new AudioClip { name = "Sound" + i });

		// An inactive root hides its templates from every search, so they get no Start or Update.
		// A clone copies the template's own active flag, not this root's, so the clone runs once
		// it is placed elsewhere.
		Transform prefabs = Inactive (Node ("Prefabs", null)).transform;
		// After the header, each row is race, class, price, hp, armor, damage and attack range. A
		// row Orc,Hunter,... gives a template named OrcHunter, and characterList keeps the file's
		// order. An unknown enum name or a number that does not parse throws and stops the build.
		foreach (string line in File.ReadAllLines (Path.Combine (AppContext.BaseDirectory, "Characters.csv")).Skip (1)) {
			string [] v = line.Split (',');
			CharController unit = Node (v [0] + v [1], prefabs, typeof (Animator)).AddComponent<CharController> ();
			unit.characterRace = Enum.Parse<CharController.Race> (v [0]);
			unit.characterClass = Enum.Parse<CharController.Class> (v [1]);
			unit.price = int.Parse (v [2]);
			unit.hp = float.Parse (v [3]);
			unit.armor = float.Parse (v [4]);
			unit.damage = float.Parse (v [5]);
			unit.attackRange = float.Parse (v [6]);
			unit.skillIcon = Blank ("Skill" + v [1]);
			game.characterList.Add (unit.gameObject);
		}
		ComboBuffController buff = Node ("Combo", prefabs).AddComponent<ComboBuffController> ();
		buff.icon = Node ("ComboIcon", buff.transform, typeof (Image)).GetComponent<Image> ();
		buff.title = Node ("ComboName", buff.transform, typeof (Text)).GetComponent<Text> ();
		buff.count = Node ("ComboCount", buff.transform, typeof (Text)).GetComponent<Text> ();
		canvas.buffPart = buff.gameObject;
		canvas.hpBar = Many (2, i => {
			HpBarController bar = Node (i == 0 ? "HpBar" : "EnemyHpBar", prefabs).AddComponent<HpBarController> ();
			bar.fill = Node ("Fill", bar.transform, typeof (Image)).GetComponent<Image> ();
			return bar.gameObject;
		});
		canvas.damageCloud = Node ("DamageCloud", prefabs);
		Node ("Cloud", canvas.damageCloud.transform, typeof (Text));
		game.mergeCanvas = Node ("MergeCanvas", prefabs);
		game.mergeCanvas.transform.position = new Vector3 (0, 1, 0);
		Node ("Tier1", game.mergeCanvas.transform);
		Inactive (Node ("Tier2", game.mergeCanvas.transform));
		game.mergeEffect = Node ("MergeEffect", prefabs);
		game.stunEffect = Node ("StunEffect", prefabs);

		// Cell i lies at x = i % 8 and z = i / 8, so cell 9 is at (1, 0, 1) and cell 40 at (0, 0,
		// 5). Cells 32 to 63, which are rows z 4 to 7, get boardCantBuild.
		game.board = Many (64, i => {
			CellController cell = Cell ("Cell", new Vector3 (i % 8, 0, i / 8));
			cell.boardCantBuild = i >= 32;
			return cell;
		});
		game.fence = Many (8, i => {
			CellController cell = Cell ("Bench", new Vector3 (i, 0, -2));
			Inactive (cell.gameObject);
			cell.fence = true;
			return cell;
		});
		game.cams = Many (5, i => {
			GameObject cam = Inactive (Node ("OfferCamera" + i, null, typeof (Camera)));
			Node ("Spot", cam.transform).transform.position = new Vector3 (100 + i * 10, 0, 100);
			return cam;
		});
		// Integer division: entries 0 to 1 give 1, 2 to 4 give 2, 5 to 7 give 3 and 8 to 10 give
		// 4, and from 11 on the clamp holds the value at 5.
		game.levelMaxCosts = Many (40, i => Mathf.Clamp (1 + (i + 1) / 3, 1, 5));
		game.raceBuffs = Many (3, i => new RaceBuff { mainRace = (CharController.Race)i });
		game.classBuffs = Many (5, i => new ClassBuff { mainClass = (CharController.Class)i });

		canvas.terrainMat = new Material ();
		canvas.whiteCellMat = new Material ();
		canvas.blackCellMat = new Material ();
		canvas.worldParts = Many (2, i => new World {
			terrainColor = new Color (0.3f, 0.6f - i * 0.2f, 0.2f),
			whiteCellColor = new Color (0.9f, 0.9f, 0.8f - i * 0.3f),
			blackCellColor = new Color (0.3f, 0.3f, 0.2f + i * 0.2f),
			obstacles = Inactive (Node ("Obstacles" + i, null))
		});
		canvas.raceIcons = Many (3, i => new RaceIcons { mainRace = (CharController.Race)i, mainIcon = Blank (races [i]) });
		canvas.classIcons = Many (5, i => new ClassIcons { mainClass = (CharController.Class)i, mainIcon = Blank (classes [i]) });
		canvas.raceColors = Many (3, i => new RaceColors { mainRace = (CharController.Race)i, mainColor = new Color (i == 0 ? 1 : 0, i == 1 ? 1 : 0, i == 2 ? 1 : 0) });
		// i / 4f runs from 0 to 1, so Warrior is (0, 1, 0.5), Guardian (0.75, 0.25, 0.5) and
		// Hunter (1, 0, 0.5).
		canvas.classColors = Many (5, i => new ClassColors { mainClass = (CharController.Class)i, mainColor = new Color (i / 4f, 1 - i / 4f, 0.5f) });
		canvas.enemyColor = new Color (1, 0.3f, 0.3f);
		canvas.criticalColor = new Color (1, 0.8f, 0);
		canvas.healingColor = new Color (0.3f, 1, 0.3f);
		canvas.upgradeColor = new Color (0.2f, 0.8f, 0.2f);
		canvas.boardLimitCosts = new [] { 3, 6, 10, 15, 25 };
		canvas.reserveLimitCosts = new [] { 2, 4, 8, 12, 20 };
		canvas.startingCoinCosts = new [] { 3, 6, 10, 15, 25 };
		canvas.betterDrawCosts = new [] { 4, 8, 12, 18, 30 };
		canvas.goldBonusCosts = new [] { 5, 10, 15, 20, 30 };

		// The host prints no text under a zero-alpha group and refuses clicks under a group that
		// blocks no raycasts. Every HUD control therefore starts hidden and unclickable until
		// these fields change.
		CanvasGroup hud = Node ("Hud", null).AddComponent<CanvasGroup> ();
		hud.alpha = 0;
		hud.blocksRaycasts = false;
		Transform ui = hud.transform;
		canvas.canvases = new [] { hud };
		// A disabled Canvas also hides the texts below it from the printed screen, and so does the
		// message box's y scale of 0 set below.
		canvas.overlayCanvas = Node ("Overlay", null).AddComponent<Canvas> ().transform;
		canvas.overlayCanvas.GetComponent<Canvas> ().enabled = false;
		canvas.buffStatusLayout = Node ("Combos", ui).transform;
		canvas.levelTitle = Node ("Title", ui, typeof (Text)).GetComponent<Text> ();
		canvas.availableCellsText = Node ("Board", ui, typeof (Text)).GetComponent<Text> ();
		canvas.message = Node ("MessageBox", ui);
		canvas.message.transform.localScale = new Vector3 (1, 0, 1);
		Node ("Message", canvas.message.transform, typeof (Text));

		canvas.line = Node ("Line", ui);
		canvas.abilityInformationPopups = new GameObject [5];
		canvas.availableButtons = Many (5, i => {
			// Slot children: 0 and 1 are bare, 2 is Price, 3 Race, 4 Class, 5 Skill, 6 bare, 7
			// RaceIcon and 8 ClassIcon, then the three buttons and Info follow at 9 to 12. The
			// slot is then renamed Buy0 to Buy4, which is the name a click uses.
			GameObject slot = Panel ("Offer" + i, canvas.line.transform, "-,-,Price:T,Race:T,Class:T,Skill:I,-,RaceIcon:I,ClassIcon:I");
			slot.AddComponent<CanvasGroup> ();
			slot.AddComponent<Image> ();
			slot.AddComponent<Button> ().onClick.AddListener (() => canvas.ChangeAvailableChar (i));
			slot.name = "Buy" + i;
			Button ("Ability" + i, slot.transform, () => canvas.ShowAbilityInfoPopup (i));
			Button ("RaceCombo" + i, slot.transform, () => canvas.ShowRaceComboInfoPopup (i));
			Button ("ClassCombo" + i, slot.transform, () => canvas.ShowClassComboInfoPopup (i));
			// HideInfo sits inside the inactive Info text, so it is clickable only while that
			// popup shows.
			canvas.abilityInformationPopups [i] = Inactive (Node ("Info", slot.transform, typeof (Text)));
			Button ("HideInfo" + i, canvas.abilityInformationPopups [i].transform, () => canvas.HideAbilityInfoPopup (i));
			return slot;
		});

		canvas.characterPopup = Inactive (Panel ("UnitPopup", ui, "UnitRace:T,UnitClass:T,UnitDamage:T,UnitArmor:T,UnitRange:T,UnitSkill:I,-"));
		Node ("UnitAbility", canvas.characterPopup.transform.GetChild (6), typeof (Text));
		Button ("Sell", canvas.characterPopup.transform, game.OnSellCurrCharacter);

		canvas.silverCoinsText = new Text [2];
		canvas.goldCoinsText = new Text [2];
		canvas.silverCoinsText [0] = Node ("Silver", ui, typeof (Text)).GetComponent<Text> ();
		canvas.goldCoinsText [0] = Node ("Gold", ui, typeof (Text)).GetComponent<Text> ();

		canvas.shop = Inactive (Node ("Shop", ui));
		canvas.silverCoinsText [1] = Node ("ShopSilver", canvas.shop.transform, typeof (Text)).GetComponent<Text> ();
		canvas.goldCoinsText [1] = Node ("ShopGold", canvas.shop.transform, typeof (Text)).GetComponent<Text> ();
		// Each item's body has four bare children: child 2 takes the Cost text and child 3 takes
		// five Level images. Items 0 to 4 go to the five fields below in the same order as the
		// cost tables above.
		GameObject [] items = Many (5, i => {
			GameObject item = Node (new [] { "BoardLimit", "BenchSize", "StartCoin", "BetterDraw", "GoldBonus" } [i], canvas.shop.transform);
			Transform body = Panel (item.name + "Item", item.transform, "-,-,-,-").transform;
			Node (item.name + "Cost", body.GetChild (2), typeof (Text));
			for (int level = 0; level < 5; level++)
				Node ("Level", body.GetChild (3), typeof (Image));
			Button ("Upgrade" + i, item.transform, () => canvas.OnUpgradeShop (i));
			return item;
		});
		canvas.boardLimit = items [0];
		canvas.reserveLimit = items [1];
		canvas.startingCoin = items [2];
		canvas.betterDraw = items [3];
		canvas.goldBonus = items [4];
		Button ("CloseShop", canvas.shop.transform, () => canvas.OnOpenShop (false));

		canvas.rateUsWindow = Inactive (Node ("RateUsWindow", ui));
		Button ("RateNo", canvas.rateUsWindow.transform, canvas.OnRateNo);
		Button ("RateLater", canvas.rateUsWindow.transform, canvas.OnRateLater);
		Button ("RateUs", canvas.rateUsWindow.transform, canvas.OnRateUs);

		canvas.book = Inactive (Node ("BookWindow", ui));
		Transform book = canvas.book.transform;
		// Each race button's Icon takes raceIcons [i].mainIcon, so that table must already be
		// built.
		canvas.bookButtons = Many (3, i => {
			GameObject button = Button ("BookRace" + i, book, () => canvas.OnBookChangeRace (i));
			Node ("Normal", button.transform, typeof (Image)).GetComponent<Image> ().color = new Color (0.5f, 0.5f, 0.5f);
			Node ("Icon", button.transform, typeof (Image)).GetComponent<Image> ().sprite = canvas.raceIcons [i].mainIcon;
			return button;
		});
		canvas.bookPages = Many (5, i => {
			GameObject page = Panel ("Page" + i, book, "-,-,PagePrice:T,PageRace:T,PageClass:T,PageSkill:I,-,PageRaceIcon:I,PageClassIcon:I");
			Button ("BookChar" + i, page.transform, () => canvas.OnShowBookCharPopup (i));
			Button ("BookSpell" + i, page.transform, () => canvas.OnShowBookSpellPopup (i));
			Button ("BookClass" + i, page.transform, () => canvas.OnShowBookClassPopup (i));
			Button ("BookRaceCombo" + i, page.transform, () => canvas.OnShowBookRacePopup (i));
			return page;
		});
		canvas.bookPagesPopup = Many (5, i => {
			GameObject popup = Inactive (Panel ("Stats" + i, book, "Hp:T,Armor:T,Damage:T,Range:T"));
			Button ("HideBookChar" + i, popup.transform, () => canvas.OnHideBookCharPopup (i));
			return popup;
		});
		canvas.bookPopups = Many (5, i => {
			GameObject popup = Inactive (Panel ("BookPopup" + i, book, "BookText:T"));
			Button ("HideBookPopup" + i, popup.transform, () => canvas.OnHideBookPopup (i));
			return popup;
		});
		canvas.bookCams = Inactive (Node ("BookCameras", null));
		for (int i = 0; i < 5; i++)
			Node ("Spot", Node ("BookCamera" + i, canvas.bookCams.transform).transform).transform.position = new Vector3 (200 + i * 10, 0, 200);
		canvas.bookContainer = Node ("BookUnits", null).transform;

		canvas.startButton = Button ("Play", ui, canvas.OnPlayButton).GetComponent<Button> ();
		game.rerollButton = Button ("Reroll", ui, game.Reroll);
		game.lockImage = Button ("Lock", ui, game.LockAvailableChars).GetComponent<Image> ();
		game.lockSprites = new [] { Blank ("Unlocked"), Blank ("Locked") };
		game.bonusButton = Inactive (Button ("Bonus", ui, game.OnGetBonusSilver));
		game.restoreButton = Inactive (Button ("Restore", ui, () => { }));
		Button ("OpenShop", ui, () => canvas.OnOpenShop (true));
		// This Button shares the name Line with the row above, but that row has no Button, so a
		// click on Line reaches this one.
		Button ("Line", ui, canvas.ShowHideLine);
		Button ("Book", ui, canvas.OnOpenHideBook);
		Button ("Restart", ui, canvas.OnRestartButton);
		canvas.currLangText = Node ("LanguageCode", Button ("Language", ui, canvas.OnNextLanguage).transform, typeof (Text)).GetComponent<Text> ();
	}
}
