/*
 * Runs the game's screen-side UI and starts each battle. Shop upgrades and coin totals are stored
 * in PlayerPrefs, and UpdateMoney must follow any coin change so the new totals are saved and
 * counted up on screen. When play is pressed, PlayDelay sets an enemy budget from the round,
 * gameController.currLevel and the value of the player's board, fills the upper half of the board
 * with enemy characters, applies buffs and targets, then starts MoveProgressor, which calls Moving
 * on every character in turn while the match runs. It also handles messages, health bars, damage
 * numbers, info popups, language cycling and a character book, mostly by reading and writing the
 * shared GameController.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

/// <summary>
/// Holds inspector references to UI objects, prefabs and tables, and exposes public handlers for
/// buttons and for calls from the characters.
/// </summary>
public class CanvasController : MonoBehaviour
{
	/// <summary>
	/// Indices used in this class: 0 when a character is bought, 1 for messages, 3 for shop and
	/// line toggles, 4 for a shop upgrade.
	/// </summary>
	public AudioClip [] audioFx;
	/// <summary>
	/// The start button is enabled only while this list is non-empty, and at battle start each
	/// entry's ComboBuffController.Buff is called.
	/// </summary>
	public List<GameObject> buffContainer = new List<GameObject> ();
	/// <summary>
	/// Start picks one entry at random, copies its three colors into the shared materials and
	/// activates its obstacles.
	/// </summary>
	public World [] worldParts;
	public Material terrainMat;
	public Material whiteCellMat;
	public Material blackCellMat;
	public GameController gameController;

	/// <summary>
	/// Indexed by the same id as gameController.charAvailable and gameController.cams, so a
	/// purchase through ChangeAvailableChar hides the matching button and disables the matching
	/// preview camera.
	/// </summary>
	public GameObject [] availableButtons;
	/// <summary>
	/// Ids below 5 get their text from the matching offered character; higher ids are only shown
	/// with whatever text they already have.
	/// </summary>
	public GameObject[] abilityInformationPopups;
	public GameObject characterPopup;
	public GameObject line;
	public GameObject shop;
	public Transform overlayCanvas;
	public Transform buffStatusLayout;
	public GameObject message;
	public GameObject buffPart;
	/// <summary>
	/// Prefab 0 is used for the player's characters and prefab 1 for enemies.
	/// </summary>
	public GameObject [] hpBar;
	public GameObject damageCloud;
	public Button startButton;

	public Color enemyColor;
	public Color criticalColor;
	public Color healingColor;

	/// <summary>
	/// Both coin kinds have two labels, and MoneyAnimation always writes the same value to both.
	/// </summary>
	public Text [] silverCoinsText;
	public Text [] goldCoinsText;
	public Text levelTitle;
	public Text availableCellsText;
	/// <summary>
	/// Bars currently shown, searched by target in HideHpBar.
	/// </summary>
	private List<GameObject> hpBars = new List<GameObject>();

	public CanvasGroup[] canvases;

	public ClassIcons [] classIcons;
	public RaceIcons [] raceIcons;
	public ClassColors [] classColors;
	public RaceColors [] raceColors;

	[Header ("     \t\t Shop   ")]
	public int [] boardLimitCosts;
	public int [] reserveLimitCosts;
	public int [] startingCoinCosts;
	public int [] betterDrawCosts;
	public int [] goldBonusCosts;

	/// <summary>
	/// UpdateShop expects each of these panels to have child 0 containing child 2 (price label at
	/// its child 0) and child 3 (one pip image per level, five in all).
	/// </summary>
	public GameObject boardLimit;
	public GameObject reserveLimit;
	public GameObject startingCoin;
	public GameObject betterDraw;
	public GameObject goldBonus;
	public GameObject rateUsWindow;
	public Color upgradeColor;
	/// <summary>
	/// Seconds the message stays fully shown; Update counts it down and collapses the message once
	/// it reaches zero.
	/// </summary>
	private float timeToHideMessage;
	/// <summary>
	/// Loop flag for MoneyAnimation; UpdateMoney clears it before starting a new animation.
	/// </summary>
	private bool moneyProcess;
	private Coroutine moneyAnimation;
	public AudioSource aSource;
	/// <summary>
	/// Set by OnPlayButton so Update keeps the start button disabled for the rest of the scene;
	/// this class never clears it.
	/// </summary>
	private bool startbtntrap;
	private int m;
	/// <summary>
	/// Index into the localization manager's language code list; it starts at 0 and OnNextLanguage
	/// advances and wraps it.
	/// </summary>
	private int currLanguageId;
	public Text currLangText;

	/// <summary>
	/// Stores Rate=1 and closes the window; OnRateUs stores the same flag, while OnRateLater only
	/// closes it.
	/// </summary>
	public void OnRateNo ()
	{
		PlayerPrefs.SetInt ("Rate", 1);
		rateUsWindow.SetActive (false);
	}

	public void OnRateLater ()
	{
		rateUsWindow.SetActive (false);
	}

	public void OnRateUs ()
	{
		// The store page opens only on Android; elsewhere the window still closes and the flag is
		// still stored.
		if (Application.platform == RuntimePlatform.Android)
			Application.OpenURL ("market://details?id=" + "com.jalleno.hac");
		rateUsWindow.SetActive (false);
		PlayerPrefs.SetInt ("Rate", 1);
	}

	/// <summary>
	/// upgradeId 0 to 4 selects one of five upgrade tracks, and any other id does nothing. Each
	/// track's level lives in its own PlayerPrefs key and stops at 5. A purchase costs
	/// costs[level], raises the level by one, takes the gold, and then refreshes the shop and coin
	/// display. If gold is short a localized NoGold message is shown. At level 5 the call does
	/// nothing, with no message.
	/// </summary>
	public void OnUpgradeShop (int upgradeId)
	{
		switch (upgradeId) {
		case 0:
			int levelL = PlayerPrefs.GetInt ("Acells");
			if (levelL < 5) {
				if (gameController.goldCoins >= boardLimitCosts [levelL]) {
					PlayerPrefs.SetInt ("Acells", levelL + 1);
					aSource.PlayOneShot (audioFx [4]);
					gameController.goldCoins -= boardLimitCosts [levelL];
					// Board capacity is 3 plus the upgrade level, so level 2 gives 5 cells. Free
					// cells are then recomputed against the characters already placed, and the
					// count label is refreshed.
					gameController.availableCells = PlayerPrefs.GetInt ("Acells") + 3;
					gameController.freeBoardCells = gameController.availableCells - gameController.myCharsOnBoard.Count;
					AvailableCellsTextUpdate (gameController.myCharsOnBoard.Count, gameController.availableCells);
					UpdateShop ();
					UpdateMoney ();
				} else
					ShowMessage (I2.Loc.LocalizationManager.GetTranslation ("NoGold"));
			}
			break;
		case 1:
			int levelR = PlayerPrefs.GetInt ("Fence");
			if (levelR < 5) {
				if (gameController.goldCoins >= reserveLimitCosts [levelR]) {
					PlayerPrefs.SetInt ("Fence", levelR + 1);
					aSource.PlayOneShot (audioFx [4]);
					gameController.goldCoins -= reserveLimitCosts [levelR];
					// Fence capacity is 3 plus the level, so at the top level 5 the loop reaches
					// index 7 and the fence array needs at least eight slots. The loop reactivates
					// every slot up to the new count.
					gameController.countOfAvailableFence = PlayerPrefs.GetInt ("Fence") + 3;
					for (int i = 0; i < gameController.countOfAvailableFence; i++) {
						gameController.fence [i].gameObject.SetActive (true);
					}
					UpdateShop ();
					UpdateMoney ();
				} else
					ShowMessage (I2.Loc.LocalizationManager.GetTranslation ("NoGold"));
			}
			break;
		case 2:
			int levelSC = PlayerPrefs.GetInt ("StartCoin");
			if (levelSC < 5) {
				if (gameController.goldCoins >= startingCoinCosts [levelSC]) {
					PlayerPrefs.SetInt ("StartCoin", levelSC + 1);
					aSource.PlayOneShot (audioFx [4]);
					gameController.goldCoins -= startingCoinCosts [levelSC];
					// During round 1 the extra starting coin is granted at once, because
					// OnRestartButton gives 2 plus this level as starting silver.
					if(gameController.level == 1)
						gameController.silverCoins++;
					UpdateShop ();
					UpdateMoney ();
				} else
					ShowMessage (I2.Loc.LocalizationManager.GetTranslation ("NoGold"));
			}
			break;
		case 3:
			int levelBD = PlayerPrefs.GetInt ("BetterDraw");
			if (levelBD < 5) {
				if (gameController.goldCoins >= betterDrawCosts [levelBD]) {
					// BetterDraw and GoldBonus only raise their stored level here. GoldBonus is
					// read back in OnRestartButton.
					PlayerPrefs.SetInt ("BetterDraw", levelBD + 1);
					aSource.PlayOneShot (audioFx [4]);
					gameController.goldCoins -= betterDrawCosts [levelBD];
					UpdateShop ();
					UpdateMoney ();
				} else
					ShowMessage (I2.Loc.LocalizationManager.GetTranslation ("NoGold"));
			}
			break;
		case 4:
			int levelGB = PlayerPrefs.GetInt ("GoldBonus");
			if (levelGB < 5) {
				if (gameController.goldCoins >= goldBonusCosts [levelGB]) {
					PlayerPrefs.SetInt ("GoldBonus", levelGB + 1);
					aSource.PlayOneShot (audioFx [4]);
					gameController.goldCoins -= goldBonusCosts [levelGB];
					UpdateShop ();
					UpdateMoney ();
				} else
					ShowMessage (I2.Loc.LocalizationManager.GetTranslation ("NoGold"));
			}
			break;
		}
	}

	/// <summary>
	/// For each of the five tracks, colors one pip per bought level and shows either the next cost
	/// or "Max". Pips are only recolored, never reset, which matches levels that only rise within a
	/// scene.
	/// </summary>
	public void UpdateShop ()
	{
		int levelAC = PlayerPrefs.GetInt ("Acells");
		for (int i = 0; i < levelAC; i++) {
			boardLimit.transform.GetChild (0).GetChild (3).GetChild (i).GetComponent<Image> ().color = upgradeColor;
		}
		// A level above 4 means 5, where costs[level] would run past five entries, so "Max" is
		// shown instead of a price.
		if (levelAC > 4) {
			boardLimit.transform.GetChild (0).GetChild (2).GetChild (0).GetComponent<Text> ().text = "Max";
		} else
			boardLimit.transform.GetChild (0).GetChild (2).GetChild (0).GetComponent<Text> ().text = boardLimitCosts [levelAC] + "";

		int levelFence = PlayerPrefs.GetInt ("Fence");
		for (int i = 0; i < levelFence; i++) {
			reserveLimit.transform.GetChild (0).GetChild (3).GetChild (i).GetComponent<Image> ().color = upgradeColor;
		}
		if (levelFence > 4) {
			reserveLimit.transform.GetChild (0).GetChild (2).GetChild (0).GetComponent<Text> ().text = "Max";
		} else
			reserveLimit.transform.GetChild (0).GetChild (2).GetChild (0).GetComponent<Text> ().text = reserveLimitCosts [levelFence] + "";

		int levelSC = PlayerPrefs.GetInt ("StartCoin");
		for (int i = 0; i < levelSC; i++) {
			startingCoin.transform.GetChild (0).GetChild (3).GetChild (i).GetComponent<Image> ().color = upgradeColor;
		}
		if (levelSC > 4) {
			startingCoin.transform.GetChild (0).GetChild (2).GetChild (0).GetComponent<Text> ().text = "Max";
		} else
			startingCoin.transform.GetChild (0).GetChild (2).GetChild (0).GetComponent<Text> ().text = startingCoinCosts [levelSC] + "";

		int levelBD = PlayerPrefs.GetInt ("BetterDraw");
		for (int i = 0; i < levelBD; i++) {
			betterDraw.transform.GetChild (0).GetChild (3).GetChild (i).GetComponent<Image> ().color = upgradeColor;
		}
		if (levelBD > 4) {
			betterDraw.transform.GetChild (0).GetChild (2).GetChild (0).GetComponent<Text> ().text = "Max";
		} else
			betterDraw.transform.GetChild (0).GetChild (2).GetChild (0).GetComponent<Text> ().text = betterDrawCosts [levelBD] + "";

		int levelGB = PlayerPrefs.GetInt ("GoldBonus");
		for (int i = 0; i < levelGB; i++) {
			goldBonus.transform.GetChild (0).GetChild (3).GetChild (i).GetComponent<Image> ().color = upgradeColor;
		}
		if (levelGB > 4) {
			goldBonus.transform.GetChild (0).GetChild (2).GetChild (0).GetComponent<Text> ().text = "Max";
		} else
			goldBonus.transform.GetChild (0).GetChild (2).GetChild (0).GetComponent<Text> ().text = goldBonusCosts [levelGB] + "";
	}

	/// <summary>
	/// Caches the audio source, shows the current language code and the round title (Level and Best
	/// both default to 1), then themes the scene from one random world.
	/// </summary>
	private void Start ()
	{
		aSource = GetComponent<AudioSource> ();
		currLangText.text = I2.Loc.LocalizationManager.CurrentLanguageCode;
		levelTitle.text = "Round " + PlayerPrefs.GetInt ("Level", 1) + "     (best " + PlayerPrefs.GetInt ("Best", 1) + ")";
		// The integer overload of Random.Range excludes the maximum, so any index from 0 to
		// Length-1 can be chosen.
		int worldId = Random.Range (0, worldParts.Length);
		terrainMat.SetColor ("_Color", worldParts [worldId].terrainColor);
		whiteCellMat.SetColor ("_Color", worldParts [worldId].whiteCellColor);
		blackCellMat.SetColor ("_Color", worldParts [worldId].blackCellColor);
		worldParts [worldId].obstacles.SetActive (true);
	}

	/// <summary>
	/// The start button is usable only when at least one buff is queued, the match has not started
	/// and play has not already been pressed.
	/// </summary>
	private void Update ()
	{
		if (buffContainer.Count > 0 && !gameController.started && !startbtntrap)
			startButton.interactable = true;
		else
			startButton.interactable = false;

		if (timeToHideMessage > 0) {
			// At a speed of 5 units per second, growing the message from flat to full size takes
			// 0.2 s. After the 1.5 s set by ShowMessage runs out, Y scale shrinks back to 0 at the
			// same speed.
			message.transform.localScale = Vector3.MoveTowards (message.transform.localScale, Vector3.one, Time.deltaTime * 5);
			timeToHideMessage -= Time.deltaTime;
		} else
			message.transform.localScale = Vector3.MoveTowards (message.transform.localScale, new Vector3 (1, 0, 1), Time.deltaTime * 5);
	}

	/// <summary>
	/// Shows placed characters over capacity, for example "4/5".
	/// </summary>
	public void AvailableCellsTextUpdate (int currCells, int aCells)
	{
		availableCellsText.text = currCells + "/" + aCells;
	}

	/// <summary>
	/// Reads the previously saved totals (defaults 2 silver, 0 gold) before saving the new ones, so
	/// the difference is the change since the last save. For example, saved gold 5 and current gold
	/// 8 give g = 3, and the label counts from 5 up to 8.
	/// </summary>
	public void UpdateMoney ()
	{
		float currSilverC = PlayerPrefs.GetInt ("Silver", 2);
		float currGoldC = PlayerPrefs.GetInt ("Gold", 0);
		PlayerPrefs.SetInt ("Silver", gameController.silverCoins);
		PlayerPrefs.SetInt ("Gold", gameController.goldCoins);
		moneyProcess = false;
		// Stops any running count so two animations never write the labels at once.
		if (moneyAnimation != null)
			StopCoroutine (moneyAnimation);
		moneyAnimation = StartCoroutine (MoneyAnimation (gameController.silverCoins - currSilverC, gameController.goldCoins - currGoldC));
	}

	/// <summary>
	/// s and g are the offsets still to close. Each frame they lerp toward 0 by a fraction of
	/// deltaTime times 6, and the labels show the total minus the truncated offset. At 60 fps the
	/// fraction is 0.1, so g = 3 goes 3, 2.7, 2.43 and drops below 1 after 11 frames. The loop ends
	/// when both offsets truncate to 0, and the exact totals are then written.
	/// </summary>
	IEnumerator MoneyAnimation (float s, float g)
	{
			moneyProcess = true;
			while (moneyProcess) {
				s = Mathf.Lerp (s, 0, Time.deltaTime * 6);
				if(s>0){
				silverCoinsText [0].text = (gameController.silverCoins - (int)s) + "";
				silverCoinsText [1].text = (gameController.silverCoins - (int)s) + "";
				}else {
				silverCoinsText [0].text = (gameController.silverCoins - (int)s) + "";
				silverCoinsText [1].text = (gameController.silverCoins - (int)s) + "";
				}
				g = Mathf.Lerp (g, 0, Time.deltaTime * 6);
				if(g>0){
				goldCoinsText [0].text = (gameController.goldCoins - (int)g) + "";
				goldCoinsText [1].text = (gameController.goldCoins - (int)g) + "";
				}else{
				goldCoinsText [0].text = (gameController.goldCoins - (int)g) + "";
				goldCoinsText [1].text = (gameController.goldCoins - (int)g) + "";
				}
				if ((int)s == 0 && (int)g == 0)
					moneyProcess = false;
				yield return null;
			}
			silverCoinsText [0].text = gameController.silverCoins + "";
			silverCoinsText [1].text = gameController.silverCoins + "";
			goldCoinsText [0].text = gameController.goldCoins + "";
			goldCoinsText [1].text = gameController.goldCoins + "";
	}

	/// <summary>
	/// Returns the icon of the first entry whose mainRace matches, or else the Sprite created at
	/// the start. GetClassIcon does the same by class.
	/// </summary>
	public Sprite GetRaceIcon (CharController.Race race)
	{
		Sprite icon = new Sprite ();
		for (int i = 0; i < raceIcons.Length; i++) {
			if (raceIcons [i].mainRace == race) {
				icon = raceIcons [i].mainIcon;
				break;
			} 
		}
		return icon;
	}

	public Sprite GetClassIcon (CharController.Class _class)
	{
		Sprite icon = new Sprite ();
		for (int i = 0; i < classIcons.Length; i++) {
			if (classIcons [i].mainClass == _class) {
				icon = classIcons [i].mainIcon;
				break;
			} 
		}
		return icon;
	}

	/// <summary>
	/// Calls Moving on each player character, then each enemy, waiting for the end of a frame after
	/// each call, so one sweep takes as many frames as there are characters. List counts are
	/// re-read every step. While gameController.started is true, the coroutine starts a fresh copy
	/// of itself to begin the next sweep.
	/// </summary>
	IEnumerator MoveProgressor ()
	{
		for (int i = 0; i < gameController.myCharsOnBoard.Count; i++) {
			gameController.myCharsOnBoard [i].GetComponent<CharController> ().Moving ();
			yield return new WaitForEndOfFrame ();
		}
		for (int i = 0; i < gameController.enemyBoard.Count; i++) {
			gameController.enemyBoard [i].GetComponent<CharController> ().Moving ();
			yield return new WaitForEndOfFrame ();
		}
		if(gameController.started)
		StartCoroutine (MoveProgressor ());
	}

	/// <summary>
	/// Setting the timer again while a message is visible restarts its 1.5 s display.
	/// </summary>
	public void ShowMessage (string msg)
	{
		aSource.PlayOneShot (audioFx [1]);
		message.transform.GetChild (0).GetComponent<Text> ().text = msg;
		timeToHideMessage = 1.5f;
	}

	public void OnOpenShop (bool open)
	{
		aSource.PlayOneShot (audioFx [3]);
		shop.SetActive (open);
	}
	
	/// <summary>
	/// Comparison for List.Sort that orders characters by ascending price.
	/// </summary>
	public int PriceCompare (GameObject a, GameObject b)
	{
		return a.GetComponent<CharController> ().price.CompareTo (b.GetComponent<CharController> ().price);
	}

	/// <summary>
	/// Runs 1.5 s after play is pressed and builds the enemy side.
	/// </summary>
	private IEnumerator PlayDelay ()
	{
		yield return new WaitForSeconds (1.5f);
		int enemyCosts = 0;
		// The threshold is 3 plus level/5, clamped to at least 3; the integer division makes
		// Mathf.Round a no-op. Example: round 12 with currLevel 20 gives a threshold of 5, and 12
		// <= 15, so the budget is just 12.
		if (gameController.level <= gameController.currLevel - (Mathf.Clamp(3 + Mathf.Round (gameController.level / 5),3,999)))
			enemyCosts = gameController.level;
		else {
			int myCosts = 0;
			// The first half of gameController.board is treated as the player's side, and the
			// prices of its occupied cells are summed.
			for (int i = 0; i < gameController.board.Length / 2; i++)
				if (gameController.board [i].insideCharacter != null)
					myCosts += gameController.board [i].insideCharacter.GetComponent<CharController> ().price;

			// At or above currLevel the budget is the board value plus 2 plus twice the gap; for
			// example, a value of 10 at round 7 with currLevel 5 gives 16. Below currLevel the gap
			// is negative, so the clamp makes the budget the board value minus 1.
			if (gameController.level >= gameController.currLevel) {
				enemyCosts = myCosts + 2 + (gameController.level - gameController.currLevel) * 2;
			} else
				enemyCosts = myCosts + Mathf.Clamp (gameController.level - gameController.currLevel, -1, 999);
		}

		List<GameObject> enemyAvailableCharPool = new List<GameObject> ();
		// Only characters priced at or below levelMaxCosts[round] are eligible. The round index is
		// clamped to 0..39, so the table needs 40 entries, and later rounds reuse the last cap.
		for (int j = 0; j < gameController.characterList.Count; j++) {
			if (gameController.characterList [j].GetComponent<CharController> ().price <= gameController.levelMaxCosts [Mathf.Clamp (gameController.level, 0, 39)]) {
				enemyAvailableCharPool.Add (gameController.characterList [j]);
			}
		}
		enemyAvailableCharPool.Sort (PriceCompare);
		List<GameObject> _char = new List<GameObject> ();
		List<int> _merge = new List<int> ();
		int _cost = enemyCosts;
		int insideCells = 0;
		// Mirrors merged player characters. Merge 1 counts as 3 times the price and merge 2 as 9
		// times. When that fits the remaining budget, a random eligible character of the same base
		// price is queued with the same merge level and the amount is deducted.
		for (int i = 0; i < gameController.myCharsOnBoard.Count; i++) {
			if (gameController.myCharsOnBoard [i].GetComponent<CharController> ().merge > 0) {
				int meregePrice = 0;
				switch (gameController.myCharsOnBoard [i].GetComponent<CharController> ().merge) {
				case 1:
					meregePrice = gameController.myCharsOnBoard [i].GetComponent<CharController> ().price * 3;
					break;
				case 2:
					meregePrice = gameController.myCharsOnBoard [i].GetComponent<CharController> ().price * 9;
					break;
				}
				if (meregePrice <= _cost) {
					List<GameObject> charPool = new List<GameObject> ();
					for (int z = 0; z < enemyAvailableCharPool.Count; z++) {
						if (enemyAvailableCharPool [z].GetComponent<CharController> ().price == gameController.myCharsOnBoard [i].GetComponent<CharController> ().price) {
							charPool.Add (enemyAvailableCharPool [z]);
						}
					}
					// Removing random entries until one is left picks one candidate uniformly.
					while (charPool.Count > 1) {
						charPool.RemoveAt (Random.Range (0, charPool.Count));
					}
					_char.Add (charPool [0]);
					insideCells++;
					_merge.Add (gameController.myCharsOnBoard [i].GetComponent<CharController> ().merge);
					switch (gameController.myCharsOnBoard [i].GetComponent<CharController> ().merge) {
					case 1:
						_cost -= gameController.myCharsOnBoard [i].GetComponent<CharController> ().price * 3;
						break;
					case 2:
						_cost -= gameController.myCharsOnBoard [i].GetComponent<CharController> ().price * 9;
						break;
					}
				}
			}
		}
		// If the mirroring already used up the budget, half the gap between round and currLevel is
		// added back, truncated toward zero. Round 9 with currLevel 4 adds 2; a round below
		// currLevel adds nothing or less.
		if(_cost < 1)
			_cost += (gameController.level - gameController.currLevel)/2;
		// Random eligible characters are added until the budget reaches 0 or below, so the last
		// pick can overshoot: 1 remaining and a price of 3 ends at -2.
		while (_cost > 0) {
			int id = Random.Range (0, enemyAvailableCharPool.Count);
			_char.Add (enemyAvailableCharPool [id]);
			_merge.Add (0);
			insideCells++;
			_cost -= enemyAvailableCharPool [id].GetComponent<CharController> ().price;
		}

		// Candidate cells are the upper half of the board. Random cells are dropped until there
		// are no more cells than queued characters; if characters outnumber cells, the extra ones
		// are not placed.
		List<CellController> _board = new List<CellController> ();
		_board.AddRange (gameController.board);
		_board.RemoveRange (0, gameController.board.Length / 2);
		while (_board.Count > _char.Count) {
			_board.RemoveAt (Random.Range (0, _board.Count));
		}
		for (int i = 0; i < _board.Count; i++) {
			if (_char.Count == 0)
				break;
			int id = Random.Range (0, _char.Count);
			// Each cell takes a random queued character, spawned at height 1.15 and facing the
			// same way as board[32]. Removing the character and its merge entry at the same id
			// keeps the two lists aligned.
			_board [i].insideCharacter = Instantiate (_char [id], new Vector3 (_board [i].transform.position.x, 1.15f, _board [i].transform.position.z), gameController.board [32].transform.rotation);
			_board [i].insideCharacter.GetComponent<CharController> ().merge = _merge [id];
			// Merge 1 doubles hp and damage and adds 0.25 to the magic multiplier. Merge 2 applies
			// this twice, for 4 times hp and damage and +0.5, and turns on the merge canvas's
			// second child.
			if (_board [i].insideCharacter.GetComponent<CharController> ().merge>0) {
				_board [i].insideCharacter.GetComponent<CharController> ().hp *= 2;
				_board [i].insideCharacter.GetComponent<CharController> ().damage *= 2;
				_board [i].insideCharacter.GetComponent<CharController> ().magicDamageMultiplicator += 0.25f;
				GameObject canvMerge = Instantiate (gameController.mergeCanvas, _board [i].insideCharacter.transform.position + gameController.mergeCanvas.transform.position, gameController.mergeCanvas.transform.rotation, _board [i].insideCharacter.transform);
				if (_board [i].insideCharacter.GetComponent<CharController> ().merge > 1) {
					_board [i].insideCharacter.GetComponent<CharController> ().hp *= 2;
					_board [i].insideCharacter.GetComponent<CharController> ().damage *= 2;
					_board [i].insideCharacter.GetComponent<CharController> ().magicDamageMultiplicator += 0.25f;
					canvMerge.transform.GetChild (1).gameObject.SetActive (true);
				}
				_board [i].insideCharacter.GetComponent<CharController> ().merger = true;
			}
			_char.RemoveAt (id);
			_merge.RemoveAt (id);
		}
		// Every occupied cell in the upper half is registered as an enemy.
		for (int i = gameController.board.Length / 2; i < gameController.board.Length; i++) {
			if (gameController.board [i].insideCharacter != null)
				gameController.enemyBoard.Add (gameController.board [i].insideCharacter);
		}

		// Buffs are applied after the enemies exist and before anyone picks a target; enemies
		// choose targets before the player's characters.
		for(int i =0;i<buffContainer.Count;i++){
		   buffContainer[i].GetComponent<ComboBuffController>().Buff();
		}

		for (int i = 0; i < gameController.enemyBoard.Count; i++) {
			gameController.enemyBoard [i].GetComponent<CharController> ().GetTarget ();
		}

		for (int i = 0; i < gameController.myCharsOnBoard.Count; i++) {
			gameController.myCharsOnBoard [i].GetComponent<CharController> ().GetTarget ();
		}

		// MoveProgressor checks started only after its sweep has yielded, so setting started on
		// the next line still keeps the loop running.
		StartCoroutine (MoveProgressor ());
		gameController.started = true;
	}

	/// <summary>
	/// Locks the start button for the rest of the scene and sets gameController.startedend. The
	/// enemy side is built after PlayDelay's 1.5 s wait.
	/// </summary>
	public void OnPlayButton ()
	{
		gameController.aSource.PlayOneShot (gameController.audioFx [1]);
		startButton.interactable = false;
		startbtntrap = true;
		gameController.startedend = true;
		StartCoroutine (PlayDelay ());
	}

	/// <summary>
	/// Buys offered character buttonId into the first empty active fence slot when silver covers
	/// its price; otherwise shows NoMoney. A purchase moves the character onto the slot, hides its
	/// button and preview camera, and saves the slot's character id and merge level. It then
	/// deducts the silver, clears the offer in memory and in PlayerPrefs, and refreshes the coins.
	/// </summary>
	public void ChangeAvailableChar (int buttonId)
	{
		if (gameController.silverCoins >= gameController.charAvailable [buttonId].GetComponent<CharController> ().price) {
			for (int i = 0; i < gameController.countOfAvailableFence; i++) {
				if (gameController.fence [i].insideCharacter == null) {
					aSource.PlayOneShot (audioFx [0]);
					gameController.fence [i].insideCharacter = gameController.charAvailable [buttonId];
					gameController.fence [i].insideCharacter.transform.position = new Vector3 (gameController.fence [i].transform.position.x, 1.15f, gameController.fence [i].transform.position.z);
					gameController.fence [i].insideCharacter.transform.rotation = gameController.fence[i].transform.rotation;
					// Enumerating a Transform visits only direct children, so deeper descendants
					// keep their layer.
					foreach(Transform go in gameController.fence[i].insideCharacter.transform)
					   go.gameObject.layer = 0;
					availableButtons [buttonId].GetComponent<CanvasGroup> ().alpha = 0;
					availableButtons [buttonId].GetComponent<CanvasGroup> ().blocksRaycasts = false;
					gameController.cams [buttonId].GetComponent<Camera> ().enabled = false;
					PlayerPrefs.SetInt ("Cell" + gameController.fence [i].id, gameController.charAvailable [buttonId].GetComponent<CharController> ().id);	
					PlayerPrefs.SetInt ("CellMerge" + gameController.fence [i].id, gameController.charAvailable [buttonId].GetComponent<CharController> ().merge);	
					gameController.silverCoins -= gameController.charAvailable [buttonId].GetComponent<CharController> ().price;
					gameController.charAvailable [buttonId] = null;
					PlayerPrefs.SetInt ("cAvailable" + buttonId, 0);
					UpdateMoney ();
					break;
				}
				// Reached on the last slot only if that slot was occupied, because a purchase
				// breaks out of the loop; the message therefore means every active slot is full.
				if (i == gameController.countOfAvailableFence - 1)
					ShowMessage (I2.Loc.LocalizationManager.GetTranslation ("NoSpace"));
			}
		} else
			ShowMessage (I2.Loc.LocalizationManager.GetTranslation ("NoMoney"));
	}

	/// <summary>
	/// Toggles the line panel, sets the overlay canvas to the opposite state, closes the character
	/// popup and makes each preview camera follow the line. cams is indexed up to
	/// availableButtons.Length, so it needs at least that many entries.
	/// </summary>
	public void ShowHideLine ()
	{
		aSource.PlayOneShot (audioFx [3]);
		line.SetActive (!line.activeInHierarchy);
		overlayCanvas.GetComponent<Canvas>().enabled = !line.activeInHierarchy;
		characterPopup.SetActive (false);
		for (int i = 0; i < availableButtons.Length; i++) {
			gameController.cams [i].SetActive (line.activeInHierarchy);
		}
	}

	/// <summary>
	/// Spawns a bar at the target's screen position under the overlay canvas, links it to the
	/// target and records it for HideHpBar.
	/// </summary>
	public void ShowHpBar (CharController target, bool enemy)
	{
		if (enemy) {
			GameObject _hpBar = Instantiate (hpBar [1], Camera.main.WorldToScreenPoint (target.transform.position), Quaternion.identity, overlayCanvas);
			_hpBar.GetComponent<HpBarController> ().target = target;
			hpBars.Add (_hpBar);
		} else {
			GameObject _hpBar = Instantiate (hpBar [0], Camera.main.WorldToScreenPoint (target.transform.position), Quaternion.identity, overlayCanvas);
			_hpBar.GetComponent<HpBarController> ().target = target;
			hpBars.Add (_hpBar);
		}

	}

	/// <summary>
	/// Destroys only the first bar linked to the target. Breaking right after RemoveAt keeps the
	/// loop index valid.
	/// </summary>
	public void HideHpBar (CharController target)
	{
		for (int i = 0; i < hpBars.Count; i++) {
			if (hpBars [i].GetComponent<HpBarController> ().target == target) {
				Destroy (hpBars [i]);
				hpBars.RemoveAt (i);
				break;
			}
		}
	}

	/// <summary>
	/// A critical hit is scaled by 1.65 and drawn in criticalColor with a "!" suffix. A normal hit
	/// uses enemyColor when isMine is set, otherwise the prefab's own color. Damage of 0 or less
	/// shows "miss!", and positive damage is truncated, so 12.8 shows as "12".
	/// </summary>
	public void ShowDamageCloud (Vector3 pos, bool critical, float damage, bool isMine)
	{
		GameObject _damageCloud = Instantiate (damageCloud, Camera.main.WorldToScreenPoint (pos), Quaternion.identity, overlayCanvas);
		if (critical) {
			_damageCloud.transform.localScale = Vector3.one * 1.65f;
			_damageCloud.GetComponentInChildren<Text> ().color = criticalColor;
			if (damage > 0)
				_damageCloud.GetComponentInChildren<Text> ().text = (int)damage + "!";
			else
				_damageCloud.GetComponentInChildren<Text> ().text = "miss!";
		} else {
			if (isMine) {
				_damageCloud.GetComponentInChildren<Text> ().color = enemyColor;
			}
			if (damage > 0)
				_damageCloud.GetComponentInChildren<Text> ().text = (int)damage + "";
			else
				_damageCloud.GetComponentInChildren<Text> ().text = "miss!";
		}
	}

	/// <summary>
	/// Uses the same prefab in healingColor with the value truncated; unlike damage, zero is shown
	/// as "0" rather than "miss!".
	/// </summary>
	public void ShowHealCloud (Vector3 pos, float value)
	{
		GameObject _damageCloud = Instantiate (damageCloud, Camera.main.WorldToScreenPoint (pos), Quaternion.identity, overlayCanvas);
		_damageCloud.GetComponentInChildren<Text> ().color = healingColor;
		_damageCloud.GetComponentInChildren<Text> ().text = (int)value + "";
	}

	/// <summary>
	/// For ids 0 to 4 the localization key is "Ability" followed by the offered character's race
	/// and class names.
	/// </summary>
	public void ShowAbilityInfoPopup (int id)
	{
		if (id < 5) {
			abilityInformationPopups [id].GetComponentInChildren<Text> ().text = I2.Loc.LocalizationManager.GetTranslation ("Ability" + gameController.charAvailable [id].GetComponent<CharController> ().characterRace.ToString () + gameController.charAvailable [id].GetComponent<CharController> ().characterClass.ToString ());
		}
		abilityInformationPopups [id].SetActive (true);
	}

	/// <summary>
	/// The key is "Combo" plus the race name; ShowClassComboInfoPopup below uses "Combo" plus the
	/// class name.
	/// </summary>
	public void ShowRaceComboInfoPopup (int id)
	{
		if (id < 5) {
			abilityInformationPopups [id].GetComponentInChildren<Text> ().text = I2.Loc.LocalizationManager.GetTranslation ("Combo" + gameController.charAvailable [id].GetComponent<CharController> ().characterRace.ToString ());
		}
		abilityInformationPopups [id].SetActive (true);
	}

	public void ShowClassComboInfoPopup (int id)
	{
		if (id < 5) {
			abilityInformationPopups [id].GetComponentInChildren<Text> ().text = I2.Loc.LocalizationManager.GetTranslation ("Combo" + gameController.charAvailable [id].GetComponent<CharController> ().characterClass.ToString ());
		}
		abilityInformationPopups [id].SetActive (true);
	}

	public void HideAbilityInfoPopup (int id)
	{
		abilityInformationPopups [id].SetActive (false);
	}

	/// <summary>
	/// Steps through the language codes in list order and wraps; with three languages, index 2 goes
	/// to 0.
	/// </summary>
	public void OnNextLanguage ()
	{
		List<string> langCodes = I2.Loc.LocalizationManager.GetAllLanguagesCode ();
		currLanguageId++;
		if (currLanguageId > langCodes.Count - 1)
			currLanguageId = 0;
		I2.Loc.LocalizationManager.CurrentLanguageCode = langCodes [currLanguageId];
		currLangText.text = I2.Loc.LocalizationManager.CurrentLanguageCode;
	}

	/// <summary>
	/// Resets silver to 2 plus the StartCoin level and the round to 1. It deletes the saved
	/// contents of every board and fence cell and stores CurrLevel when this run went further. It
	/// also awards gold of round times (1 + 0.2 × GoldBonus level), truncated: round 7 with
	/// GoldBonus 3 gives 7 × 1.6 = 11.2, so 11.
	/// </summary>
	public void OnRestartButton ()
	{
		gameController.silverCoins = 2 + PlayerPrefs.GetInt ("StartCoin");
		PlayerPrefs.SetInt ("Level", 1);
		for (int i = 0; i < gameController.board.Length; i++) {
			PlayerPrefs.DeleteKey ("Cell" + gameController.board [i].id);
			PlayerPrefs.DeleteKey ("CellMerge" + gameController.board [i].id);
		}
		for (int i = 0; i < gameController.fence.Length; i++) {
			PlayerPrefs.DeleteKey ("Cell" + gameController.fence [i].id);
			PlayerPrefs.DeleteKey ("CellMerge" + gameController.fence [i].id);
		}
		if (gameController.level > gameController.currLevel) {
			PlayerPrefs.SetInt ("CurrLevel", gameController.level);
		}
		gameController.goldCoins += (int)(gameController.level * (PlayerPrefs.GetInt ("GoldBonus") * 0.2f + 1));
		// UpdateMoney writes Silver and Gold to PlayerPrefs, so the new totals are stored before
		// the scene is reloaded.
		gameController.canvasController.UpdateMoney ();
		SceneManager.LoadScene ("Game");
	}

	/// <summary>
	/// bookCams has one child per page, each with a spawn point at child 0. bookContainer holds the
	/// spawned models, and OnShowBook*Popup uses their child order as the page index.
	/// </summary>
	public GameObject book;
	public GameObject[] bookButtons;
	public GameObject[] bookPopups;
	public GameObject bookCams;
	public GameObject[] bookPages;
	public GameObject[] bookPagesPopup;
	public Transform bookContainer;
	/// <summary>
	/// Records whether the line panel was open when the book opened, so closing the book can reopen
	/// it.
	/// </summary>
	private bool lineHasOpen;

	/// <summary>
	/// On open, closes the line panel if needed, then spawns the five characters of the selected
	/// race. characterList is read in groups of five per race, so race 2 uses indices 10 to 14. On
	/// close, it reopens the line if it was open, destroys the spawned models and hides the book
	/// cameras.
	/// </summary>
	public void OnOpenHideBook ()
	{
		if (!book.activeInHierarchy) {
			if (line.activeInHierarchy) {
				ShowHideLine ();
				lineHasOpen = true;
			} else
				lineHasOpen = false;
		}
		book.SetActive (!book.activeInHierarchy);
		if (!book.activeInHierarchy) {
			if (lineHasOpen) {
				ShowHideLine ();
			}
			// GetComponentInChildren<Transform> returns the container's own transform, and
			// enumerating it yields its direct children. Destroy is deferred to the end of the
			// frame, so the enumeration is not disturbed.
			foreach (Transform delegat in bookContainer.GetComponentInChildren<Transform>()) {
				Destroy (delegat.gameObject);
			}
			bookCams.SetActive (false);
		} else {
			int bookPageIndex = 0;
			for (int i = (currRaceId * 5); i< (currRaceId * 5) + 5; i++) {
				GameObject _char = Instantiate (gameController.characterList [i], bookCams.transform.GetChild (bookPageIndex).GetChild (0).position, bookCams.transform.GetChild (bookPageIndex).GetChild (0).rotation, bookContainer);
				// Unlike the fence purchase, this sets the root and every descendant to layer 9.
				foreach (Transform delegat in _char.GetComponentsInChildren<Transform>()) {
					delegat.gameObject.layer = 9;
				}
				// Popup children 0 to 3 show hp, armor, damage and attack range. Page children 2,
				// 3, 4, 5, 7 and 8 show the price, race name, class name, skill icon, the race
				// button's icon and the class icon.
				bookPagesPopup [bookPageIndex].transform.GetChild (0).GetComponent<Text> ().text = _char.GetComponent<CharController> ().hp+"";
				bookPagesPopup [bookPageIndex].transform.GetChild (1).GetComponent<Text> ().text = _char.GetComponent<CharController> ().armor+"";
				bookPagesPopup [bookPageIndex].transform.GetChild (2).GetComponent<Text> ().text = _char.GetComponent<CharController> ().damage+"";
				bookPagesPopup [bookPageIndex].transform.GetChild (3).GetComponent<Text> ().text = _char.GetComponent<CharController> ().attackRange+"";
				bookPages [bookPageIndex].transform.GetChild (2).GetComponent<Text> ().text = _char.GetComponent<CharController> ().price + "";
				
				bookPages [bookPageIndex].transform.GetChild (3).GetComponent<Text> ().text = _char.GetComponent<CharController> ().characterRace.ToString ();
				for (int z=0; z<raceColors.Length; z++) {
					if (raceColors [z].mainRace == _char.GetComponent<CharController> ().characterRace) {
						bookPages [bookPageIndex].transform.GetChild (3).GetComponent<Text> ().color = raceColors [z].mainColor;
						break;
					}	
				}
				bookPages [bookPageIndex].transform.GetChild (4).GetComponent<Text> ().text = _char.GetComponent<CharController> ().characterClass.ToString ();
				for (int z=0; z<classColors.Length; z++) {
					if (classColors [z].mainClass == _char.GetComponent<CharController> ().characterClass) {
						bookPages [bookPageIndex].transform.GetChild (4).GetComponent<Text> ().color = classColors [z].mainColor;
						break;
					}	
				}
				bookPages [bookPageIndex].transform.GetChild (5).GetComponent<Image> ().sprite = _char.GetComponent<CharController> ().skillIcon;
				bookPages [bookPageIndex].transform.GetChild (7).GetComponent<Image> ().sprite = bookButtons [currRaceId].transform.GetChild (1).GetComponent<Image> ().sprite;
				for (int j = 0; j < classIcons.Length; j++) {
					if (classIcons [j].mainClass == _char.GetComponent<CharController> ().characterClass) {
						bookPages [bookPageIndex].transform.GetChild (8).GetComponent<Image> ().sprite = classIcons [j].mainIcon;
						break;
					} 
				}
				bookPageIndex++;
			}
			bookCams.SetActive (true);
		}
	}

	/// <summary>
	/// Selected race group for the book, 0 by default; its button is the one shown highlighted.
	/// </summary>
	int currRaceId;

	/// <summary>
	/// Ignores the race already shown. Otherwise it destroys the old models, restores the old
	/// button's color from its child 0, turns the new button white and fills the pages as
	/// OnOpenHideBook does. The old models stay under the container until the end of the frame.
	/// </summary>
	public void OnBookChangeRace (int raceId)
	{
		if (currRaceId == raceId)
			return;
		foreach (Transform delegat in bookContainer.GetComponentInChildren<Transform>()) {
			Destroy (delegat.gameObject);
		}
		bookButtons [currRaceId].GetComponent<Image> ().color = bookButtons [currRaceId].transform.GetChild (0).GetComponent<Image> ().color;
		currRaceId = raceId;
		bookButtons [currRaceId].GetComponent<Image> ().color = Color.white;

		int bookPageIndex = 0;
		for (int i = (currRaceId * 5); i< (currRaceId * 5) + 5; i++) {
			GameObject _char = Instantiate (gameController.characterList [i], bookCams.transform.GetChild (bookPageIndex).GetChild (0).position, bookCams.transform.GetChild (bookPageIndex).GetChild (0).rotation, bookContainer);
			foreach (Transform delegat in _char.GetComponentsInChildren<Transform>()) {
				delegat.gameObject.layer = 9;
			}
			bookPagesPopup [bookPageIndex].transform.GetChild (0).GetComponent<Text> ().text = _char.GetComponent<CharController> ().hp+"";
			bookPagesPopup [bookPageIndex].transform.GetChild (1).GetComponent<Text> ().text = _char.GetComponent<CharController> ().armor+"";
			bookPagesPopup [bookPageIndex].transform.GetChild (2).GetComponent<Text> ().text = _char.GetComponent<CharController> ().damage+"";
			bookPagesPopup [bookPageIndex].transform.GetChild (3).GetComponent<Text> ().text = _char.GetComponent<CharController> ().attackRange+"";
			
			bookPages [bookPageIndex].transform.GetChild (2).GetComponent<Text> ().text = _char.GetComponent<CharController> ().price + "";

			bookPages [bookPageIndex].transform.GetChild (3).GetComponent<Text> ().text = _char.GetComponent<CharController> ().characterRace.ToString ();
			for (int z=0; z<raceColors.Length; z++) {
				if (raceColors [z].mainRace == _char.GetComponent<CharController> ().characterRace) {
					bookPages [bookPageIndex].transform.GetChild (3).GetComponent<Text> ().color = raceColors [z].mainColor;
					break;
				}	
			}
			bookPages [bookPageIndex].transform.GetChild (4).GetComponent<Text> ().text = _char.GetComponent<CharController> ().characterClass.ToString ();
			for (int z=0; z<classColors.Length; z++) {
				if (classColors [z].mainClass == _char.GetComponent<CharController> ().characterClass) {
					bookPages [bookPageIndex].transform.GetChild (4).GetComponent<Text> ().color = classColors [z].mainColor;
					break;
				}	
			}

			bookPages [bookPageIndex].transform.GetChild (5).GetComponent<Image> ().sprite = _char.GetComponent<CharController> ().skillIcon;
			bookPages [bookPageIndex].transform.GetChild (7).GetComponent<Image> ().sprite = bookButtons [currRaceId].transform.GetChild (1).GetComponent<Image> ().sprite;
			for (int j = 0; j < classIcons.Length; j++) {
				if (classIcons [j].mainClass == _char.GetComponent<CharController> ().characterClass) {
					bookPages [bookPageIndex].transform.GetChild (8).GetComponent<Image> ().sprite = classIcons [j].mainIcon;
					break;
				} 
			}
			bookPageIndex++;
		}
	}

	public void OnShowBookCharPopup (int id)
	{
		bookPagesPopup [id].SetActive (true);
	}

	public void OnHideBookCharPopup (int id)
	{
		bookPagesPopup [id].SetActive (false);
	}

	/// <summary>
	/// Takes the id-th child of bookContainer as the character on page id, which relies on the
	/// spawn order matching the page order.
	/// </summary>
	public void OnShowBookSpellPopup (int id)
	{
		CharController _char= bookContainer.transform.GetChild (id).GetComponent<CharController>();
		bookPopups [id].transform.GetChild (0).GetComponent<Text> ().text = I2.Loc.LocalizationManager.GetTranslation ("Ability" + _char.characterRace.ToString () + _char.characterClass.ToString ());
		bookPopups [id].SetActive(true);
	}

	public void OnShowBookClassPopup (int id)
	{
		CharController _char= bookContainer.transform.GetChild (id).GetComponent<CharController>();
		bookPopups [id].transform.GetChild (0).GetComponent<Text> ().text = I2.Loc.LocalizationManager.GetTranslation ("Combo" + _char.characterClass.ToString ());
		bookPopups [id].SetActive(true);
	}

	public void OnShowBookRacePopup (int id)
	{
		CharController _char= bookContainer.transform.GetChild (id).GetComponent<CharController>();
		bookPopups [id].transform.GetChild (0).GetComponent<Text> ().text = I2.Loc.LocalizationManager.GetTranslation ("Combo" + _char.characterRace.ToString ());
		bookPopups [id].SetActive(true);
	}

	public void OnHideBookPopup (int id)
	{
		bookPopups [id].SetActive(false);
	}
}
