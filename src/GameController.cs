/*
 * Runs one pre-battle round of a unit auto-battler. Start restores the level, coins, bench units
 * and board units from PlayerPrefs, fills the shop slots and fades the UI in; Update then lets the
 * player drag units between bench and board. Every drop onto a cell ends in ChekMyBoard, which
 * merges three equal units into one of the next tier, rebuilds the race and class combo lists and
 * applies the tier boost to stats. Cell contents are mirrored to PlayerPrefs under "Cell"+id and
 * "CellMerge"+id after each change, and freeBoardCells tracks how many allowed board slots are
 * still open. Selling, rerolling, locking the shop and a rewarded ad that grants silver are
 * separate entry points, the last handled through the ad listener callbacks.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using AppodealAds.Unity.Api;
using AppodealAds.Unity.Common;

/// <summary>
/// Registers itself in Start as the rewarded-video listener, so the ad SDK reports video events
/// through the listener methods below.
/// </summary>
public class GameController : MonoBehaviour, IRewardedVideoAdListener
{
	/// <summary>
	/// Index 0 plays whenever a held unit is released.
	/// </summary>
	public AudioClip[] audioFx;
	/// <summary>
	/// Unit prefabs. Start and Reroll stamp each with id = index + 1, so a stored id of 0 means an
	/// empty cell or slot, and id - 1 maps a stored id back to this list.
	/// </summary>
	public List<GameObject> characterList = new List<GameObject>();
	/// <summary>
	/// Each entry's myChars is cleared and refilled by ChekMyBoard with the player's board units of
	/// its mainClass.
	/// </summary>
	public ClassBuff[] classBuffs;
	/// <summary>
	/// Each entry's myChars is cleared and refilled by ChekMyBoard with the player's board units of
	/// its mainRace.
	/// </summary>
	public RaceBuff[] raceBuffs;
	/// <summary>
	/// Board cell ids start after the fence cells. ChekMyBoard reads only the first half,
	/// board.Length / 2, as the player's side.
	/// </summary>
	public CellController[] board;
	/// <summary>
	/// Bench cells with ids 0 to fence.Length - 1; Start activates only the first
	/// countOfAvailableFence of them.
	/// </summary>
	public CellController[] fence;
	/// <summary>
	/// One shop slot per entry. Child 0 marks where the preview unit spawns, and a disabled Camera
	/// marks an empty slot, which LockAvailableChars saves as 0.
	/// </summary>
	public GameObject[] cams;
	public bool started;

	public CanvasController canvasController;
	public GameObject stunEffect;
	public GameObject mergeEffect;
	public GameObject mergeCanvas;

	/// <summary>
	/// Loaded from "Silver" in Start, defaulting to 2.
	/// </summary>
	public int silverCoins;
	public int goldCoins;

	/// <summary>
	/// Loaded from "Level", defaulting to 1. It sets the shop price cap and decides whether the
	/// bonus or reroll button shows.
	/// </summary>
	public int level;
	/// <summary>
	/// Level at which the rate window is offered, read from "CurrLevel" with 5 as the default.
	/// </summary>
	public int currLevel = 5;

	public int[] testAvailable;

	/// <summary>
	/// Maximum units allowed on the board: 3 plus the stored "Acells" upgrades.
	/// </summary>
	public int availableCells;
	/// <summary>
	/// Highest unit price the shop may draw, indexed by level with the index clamped to 0..39.
	/// </summary>
	public int[] levelMaxCosts;

	public Image lockImage;
	public Sprite[] lockSprites;

	/// <summary>
	/// Board slots still open, which is availableCells minus the units on the board. Moves to the
	/// bench and sales raise it, bench-to-board drops lower it, and each merge returns 2.
	/// </summary>
	public int freeBoardCells = 0;

	RaycastHit touchHit;
	/// <summary>
	/// Unit currently held by the pointer; it is non-null from a press on an occupied cell until
	/// release.
	/// </summary>
	GameObject currCharacter;

	/// <summary>
	/// Cell the held unit was picked up from, where it returns on a rejected drop.
	/// </summary>
	CellController currCell;

	public bool ended;

	public GameObject rerollButton;
	public GameObject restoreButton;
	public GameObject bonusButton;
	public AudioSource aSource;

	/// <summary>
	/// True during battle. Dragging stops, selling is refused, and clicks only show the popup for
	/// living units.
	/// </summary>
	public bool startedend;

	/// <summary>
	/// Last clicked unit, kept after the drop so the popup's sell action can act on it.
	/// </summary>
	CharController charForSell;

	/// <summary>
	/// Shop preview instances in slot order, parallel to cams. A slot left empty by a restored lock
	/// holds null.
	/// </summary>
	public List<GameObject> charAvailable = new List<GameObject>();

	/// <summary>
	/// 3 plus the stored "Fence" upgrades.
	/// </summary>
	public int countOfAvailableFence = 3;


	/// <summary>
	/// Player units on the scanned board half, rebuilt at the end of every ChekMyBoard call. Index
	/// 0 is the unit bumped to the bench when the board overflows.
	/// </summary>
	public List<GameObject> myCharsOnBoard = new List<GameObject>();
	public List<GameObject> enemyBoard = new List<GameObject>();

	/// <summary>
	/// Scratch cell found under the unit being sold; reset to null after each sale.
	/// </summary>
	CellController cell;

	/// <summary>
	/// Shop-lock toggle state. It starts false on each load, while the saved "Lock" flag is read
	/// and cleared in Start.
	/// </summary>
	bool lockAv;

	/// <summary>
	/// Groups of units with the same id and tier, rebuilt from scratch on each ChekMyBoard call.
	/// </summary>
	public List<MergeUtility> mergeGroups = new List<MergeUtility>();

		/// <summary>
		/// Only the close callback acts; the other listener methods are required by the interface
		/// and left empty.
		/// </summary>
		public void onRewardedVideoLoaded(bool precache) {}

		public void onRewardedVideoFailedToLoad() {}

		public void onRewardedVideoShown() {}

		public void onRewardedVideoFinished(double amount, string name) 
		{
		}

		public void onRewardedVideoExpired() {}

		public void onRewardedVideoClosed(bool finished) 
		{
			// A video watched to its end is rewarded on close, after a frame end, so coin and
			// button updates run from a coroutine rather than inside the ad callback.
			if (finished)
				StartCoroutine(RewardResult());
		}

		/// <summary>
		/// Grants the reward of 3 silver, hides the bonus button and restarts the interstitial
		/// countdown at 4 or 5, since Random.Range over ints excludes the upper bound.
		/// </summary>
		IEnumerator RewardResult()
		{
			yield return new WaitForEndOfFrame ();
			
			silverCoins += 3;

			canvasController.UpdateMoney ();

			bonusButton.SetActive (false);

			// Watching a reward video also restarts the interstitial countdown, postponing the
			// next forced ad.
			PlayerPrefs.SetInt("NoAdsLevel", Random.Range(4, 6));
	}

	/// <summary>
	/// Start runs as a coroutine in this order: setup, a 1.8 second pause, restoring units and the
	/// shop, a short fade-in, then the first board check. Ids must be stamped on the prefabs before
	/// saved cells are matched against them.
	/// </summary>
	IEnumerator Start()
	{
		aSource = GetComponent<AudioSource> ();

		// Android keeps this key; any other platform switches to the iOS key and shows the restore
		// button.
		string appKey = "YOUR_ANDROID_APP_KEY";

		if(Application.platform != RuntimePlatform.Android)
		{
			appKey = "YOUR_IOS_APP_KEY";

			restoreButton.SetActive (true);
		}

		// Both ad types are requested at init, and this component becomes the rewarded-video
		// listener.
		Appodeal.initialize(appKey, Appodeal.INTERSTITIAL | Appodeal.REWARDED_VIDEO);
		Appodeal.setRewardedVideoCallbacks (this);

		currLevel = PlayerPrefs.GetInt ("CurrLevel", 5);
		level = PlayerPrefs.GetInt ("Level", 1);

		// The rate window opens when the stored level equals currLevel and no "Rate" flag is set
		// yet.
		if (level == currLevel && PlayerPrefs.GetInt ("Rate") < 1) {
			canvasController.rateUsWindow.SetActive (true);
		}

		if (level > PlayerPrefs.GetInt ("Best", 1)) 
		{
			PlayerPrefs.SetInt ("Best", level);
		}

		// Interstitial countdown kept in "NoAdsLevel" (default 5), skipped entirely while "NoAds"
		// is set. Each load above 0 decrements it; at 0 or below an ad shows if one is loaded, and
		// the counter resets to 4 or 5. From a fresh 5, loads step 5→4→3→2→1→0 and the sixth load
		// shows the ad. If no ad is loaded, the counter stays at 0 and the next load tries again.
		if (PlayerPrefs.GetInt ("NoAds") < 1) {
			if (PlayerPrefs.GetInt ("NoAdsLevel", 5) <= 0) {
				if (Appodeal.isLoaded (Appodeal.INTERSTITIAL)) 
				{
					Appodeal.show (Appodeal.INTERSTITIAL);

					PlayerPrefs.SetInt ("NoAdsLevel", Random.Range (4, 6));
				}
			} 
			else 
			{
				PlayerPrefs.SetInt ("NoAdsLevel", PlayerPrefs.GetInt ("NoAdsLevel", 5) - 1);
			}
		}

		// From level 2 on, the bonus button appears only if a rewarded video is already loaded; on
		// level 1 the reroll button is hidden instead.
		if (level > 1) {
			if (Appodeal.isLoaded (Appodeal.REWARDED_VIDEO)) 
			{
				bonusButton.SetActive (true);
			}
		} else {
			rerollButton.SetActive (false);
		}

		silverCoins = PlayerPrefs.GetInt ("Silver", 2);
		goldCoins = PlayerPrefs.GetInt ("Gold", 0);
		canvasController.UpdateMoney ();

		// A pending "OpenMenu" flag opens the shop once and is then cleared; otherwise the round
		// number is announced.
		if (PlayerPrefs.GetInt ("OpenMenu") > 0) {
			canvasController.OnOpenShop (true);
			PlayerPrefs.SetInt ("OpenMenu", 0);
		} else {
			canvasController.ShowMessage ("Round "+ level);
		}

		// Both capacities start at 3 and grow with stored upgrade counts. fence must hold at least
		// countOfAvailableFence cells for the activation loop below.
		countOfAvailableFence = PlayerPrefs.GetInt ("Fence") + 3;
		availableCells = PlayerPrefs.GetInt ("Acells") + 3;
		canvasController.UpdateShop ();

		for (int i = 0; i < countOfAvailableFence; i++) {
			fence [i].gameObject.SetActive (true);
		}

		// The pause comes before any unit is spawned, so the board and shop fill only after it.
		yield return new WaitForSeconds (1.8f);

		// Pool of prefabs the shop may draw from this round, rebuilt the same way in Reroll.
		List<GameObject> cl = new List<GameObject> ();

		for (int i = 0; i < characterList.Count; i++) 
		{
			// Ids are stamped on the prefabs themselves, so each instance cloned afterwards
			// carries its 1-based list position.
			characterList [i].GetComponent<CharController> ().id = i + 1;
			characterList [i].GetComponent<CharController> ().enemyMerge = 0;

			// Each prefab gets its own coin flip. Heads checks its price against the cap raised by
			// BetterDraw, and tails against the plain level cap. With level 3 and BetterDraw 2,
			// heads uses levelMaxCosts[13] and tails levelMaxCosts[3], so pricier units enter the
			// pool only about half the time.
			if (Random.Range (0, 2) > 0) {
				if (characterList [i].GetComponent<CharController> ().price <= levelMaxCosts [Mathf.Clamp (level + PlayerPrefs.GetInt ("BetterDraw") * 5, 0, 39)]) {
					cl.Add (characterList [i]);
				}
			} else {
				if (characterList [i].GetComponent<CharController> ().price <= levelMaxCosts [Mathf.Clamp (level, 0, 39)]) {
					cl.Add (characterList [i]);
				}
			}
		}
			
		// Fence cells take ids 0..fence.Length-1 and board cells continue after them, so one
		// "Cell"+id key space covers both.
		for (int i = 0; i < fence.Length; i++) 
		{
			fence [i].id = i;

			// A stored value above 0 is a prefab id. The first prefab in characterList with that
			// id is spawned at height 1.15 over the cell and given its saved merge tier.
			if (PlayerPrefs.GetInt ("Cell" + fence [i].id) > 0) 
			{
				for (int o = 0; o < characterList.Count; o++) 
				{
					if (characterList [o].GetComponent<CharController> ().id == PlayerPrefs.GetInt ("Cell" + fence [i].id)) 
					{
						fence [i].insideCharacter = Instantiate (characterList [o], new Vector3 (fence [i].transform.position.x, 1.15f, fence [i].transform.position.z), fence [i].transform.rotation);
						fence [i].insideCharacter.GetComponent<CharController> ().merge = PlayerPrefs.GetInt ("CellMerge" + fence [i].id);
						break;
					}
				}
			}
		}

		// Board ids are offset by fence.Length; with 8 fence cells, for example, board[0] gets id
		// 8.
		for (int i = 0; i < board.Length; i++) 
		{
			board [i].id = i + fence.Length;

			if (PlayerPrefs.GetInt ("Cell" + board [i].id) > 0) 
			{
				for (int o = 0; o < characterList.Count; o++) 
				{
					if (characterList [o].GetComponent<CharController> ().id == PlayerPrefs.GetInt ("Cell" + board [i].id)) 
					{
						board [i].insideCharacter = Instantiate (characterList [o], new Vector3 (board [i].transform.position.x, 1.15f, board [i].transform.position.z), board [i].transform.rotation);
						board [i].insideCharacter.GetComponent<CharController> ().merge = PlayerPrefs.GetInt ("CellMerge" + board [i].id);
						break;
					}
				}
			}
		}

		// A lock from the previous load restores the same shop. Each stored id minus 1 is the
		// prefab index, and a stored 0 gives -1, an empty slot whose button is hidden and whose
		// camera is disabled. The flag is cleared afterwards, so a lock covers one reload.
		if (PlayerPrefs.GetInt ("Lock") > 0) {
			for (int i = 0; i < cams.Length; i++) {
				int a = PlayerPrefs.GetInt ("cAvailable" + i) - 1;

				if (a >= 0) {
					GameObject o = Instantiate (characterList [a], cams [i].transform.GetChild (0).position, cams [i].transform.GetChild (0).rotation);

					// Button children by index: 2 price, 3 race name, 4 class name, 5 skill icon,
					// 7 race icon, 8 class icon.
					canvasController.availableButtons [i].transform.GetChild (2).GetComponent<Text> ().text = o.GetComponent<CharController> ().price.ToString ();

					// The race text takes the color of the first matching raceColors entry and
					// keeps its current color if none matches; class text does the same with
					// classColors.
					for (int j = 0; j < canvasController.raceColors.Length; j++) {
						if (canvasController.raceColors [j].mainRace == o.GetComponent<CharController> ().characterRace) {
							canvasController.availableButtons [i].transform.GetChild (3).GetComponent<Text> ().color = canvasController.raceColors [j].mainColor;
							break;
						}
					}

					canvasController.availableButtons [i].transform.GetChild (3).GetComponent<Text> ().text = I2.Loc.LocalizationManager.GetTranslation (o.GetComponent<CharController> ().characterRace.ToString ());

					for (int j = 0; j < canvasController.classColors.Length; j++) {
						if (canvasController.classColors [j].mainClass == o.GetComponent<CharController> ().characterClass) {
							canvasController.availableButtons [i].transform.GetChild (4).GetComponent<Text> ().color = canvasController.classColors [j].mainColor;
							break;
						}
					}

					canvasController.availableButtons [i].transform.GetChild (4).GetComponent<Text> ().text = I2.Loc.LocalizationManager.GetTranslation (o.GetComponent<CharController> ().characterClass.ToString ());

					canvasController.availableButtons [i].transform.GetChild (5).GetComponent<Image> ().sprite = o.GetComponent<CharController> ().skillIcon;

					canvasController.availableButtons [i].transform.GetChild (7).GetComponent<Image> ().sprite = canvasController.GetRaceIcon (o.GetComponent<CharController> ().characterRace);
					canvasController.availableButtons [i].transform.GetChild (8).GetComponent<Image> ().sprite = canvasController.GetClassIcon (o.GetComponent<CharController> ().characterClass);

					foreach (Transform t in o.GetComponentsInChildren<Transform>()) {
						t.gameObject.layer = 9;
					}


					charAvailable.Add (o);

					cams [i].SetActive (true);
				} 
				else
				{
					// A null keeps charAvailable aligned with cams by slot index.
					charAvailable.Add (null);

					canvasController.availableButtons [i].GetComponent<CanvasGroup> ().alpha = 0;
					canvasController.availableButtons [i].GetComponent<CanvasGroup> ().blocksRaycasts = false;
					cams [i].GetComponent<Camera> ().enabled = false;
				}
			}

			PlayerPrefs.SetInt ("Lock", 0);
		}
		else
		{
			// Without a lock every slot gets a random pool member, drawn with replacement, so the
			// same prefab may fill several slots.
			for (int i = 0; i < cams.Length; i++) {
				int c = Random.Range (0, cl.Count);
				GameObject o = Instantiate (cl [c], cams [i].transform.GetChild (0).position, cams [i].transform.GetChild (0).rotation);

				canvasController.availableButtons [i].transform.GetChild (2).GetComponent<Text> ().text = o.GetComponent<CharController> ().price.ToString ();

				for (int j = 0; j < canvasController.raceColors.Length; j++) {
					if (canvasController.raceColors [j].mainRace == o.GetComponent<CharController> ().characterRace) {
						canvasController.availableButtons [i].transform.GetChild (3).GetComponent<Text> ().color = canvasController.raceColors [j].mainColor;
						break;
					}
				}

				canvasController.availableButtons [i].transform.GetChild (3).GetComponent<Text> ().text = I2.Loc.LocalizationManager.GetTranslation (o.GetComponent<CharController> ().characterRace.ToString ());

				for (int j = 0; j < canvasController.classColors.Length; j++) {
					if (canvasController.classColors [j].mainClass == o.GetComponent<CharController> ().characterClass) {
						canvasController.availableButtons [i].transform.GetChild (4).GetComponent<Text> ().color = canvasController.classColors [j].mainColor;
						break;
					}
				}

				canvasController.availableButtons [i].transform.GetChild (4).GetComponent<Text> ().text = I2.Loc.LocalizationManager.GetTranslation (o.GetComponent<CharController> ().characterClass.ToString ());

				canvasController.availableButtons [i].transform.GetChild (5).GetComponent<Image> ().sprite = o.GetComponent<CharController> ().skillIcon;

				canvasController.availableButtons [i].transform.GetChild (7).GetComponent<Image> ().sprite = canvasController.GetRaceIcon (o.GetComponent<CharController> ().characterRace);
				canvasController.availableButtons [i].transform.GetChild (8).GetComponent<Image> ().sprite = canvasController.GetClassIcon (o.GetComponent<CharController> ().characterClass);

				foreach (Transform t in o.GetComponentsInChildren<Transform>()) {
					t.gameObject.layer = 9;
				}
					

				charAvailable.Add (o);

				cams [i].SetActive (true);
			}
		}

		// Fades all canvases in at 5 alpha per second, taking about 0.2 s. Input through them is
		// enabled only after the loop ends.
		float f = 0;

		while (f < 1)
		{
			f += Time.deltaTime * 5;

			for (int i = 0; i < canvasController.canvases.Length; i++) {
				canvasController.canvases [i].alpha = f;
			}

			yield return null;
		}

		for (int i = 0; i < canvasController.canvases.Length; i++) 
		{
			canvasController.canvases [i].blocksRaycasts = true;
		}

		// The first check merges restored triples and applies tier boosts to units restored from
		// saved cells.
		ChekMyBoard ();

		// Recomputed from the final board count after the load-time merge pass, which also adjusts
		// freeBoardCells.
		freeBoardCells = availableCells - myCharsOnBoard.Count;

		canvasController.AvailableCellsTextUpdate (myCharsOnBoard.Count, availableCells);
	}
		

	/// <summary>
	/// Handles input each frame. Before battle, a press picks up the unit on a cell, the unit
	/// follows the pointer while held, and release places, swaps or returns it. During battle a
	/// press only shows the info popup. Nothing happens while the line or book panel is open.
	/// </summary>
	void Update()
	{
		if (canvasController.line.activeInHierarchy || canvasController.book.activeInHierarchy) {
			return;
		}

		if (!startedend) {
			if (Input.GetMouseButtonDown (0)) {
				Ray ray = Camera.main.ScreenPointToRay (Input.mousePosition);

				// A press on an occupied cell fills the popup from that unit and picks it up. Fall
				// stays set on its Animator while held, and OnSellCurrCharacter reads it to refuse
				// selling a held unit.
				if (Physics.Raycast (ray, out touchHit))
				{
					if (touchHit.collider.CompareTag ("Cell")) {
						if (touchHit.collider.GetComponent<CellController> ().insideCharacter != null) {
							
							canvasController.characterPopup.transform.GetChild (0).GetComponent<Text> ().text = I2.Loc.LocalizationManager.GetTranslation (touchHit.collider.GetComponent<CellController> ().insideCharacter.GetComponent<CharController> ().characterRace.ToString ());

							for (int i = 0; i < canvasController.raceColors.Length; i++) {
								if (canvasController.raceColors [i].mainRace == touchHit.collider.GetComponent<CellController> ().insideCharacter.GetComponent<CharController> ().characterRace) {
									canvasController.characterPopup.transform.GetChild (0).GetComponent<Text> ().color = canvasController.raceColors [i].mainColor;
									break;
								}
							}

							canvasController.characterPopup.transform.GetChild (1).GetComponent<Text> ().text = I2.Loc.LocalizationManager.GetTranslation (touchHit.collider.GetComponent<CellController> ().insideCharacter.GetComponent<CharController> ().characterClass.ToString ());

							for (int i = 0; i < canvasController.classColors.Length; i++) {
								if (canvasController.classColors [i].mainClass == touchHit.collider.GetComponent<CellController> ().insideCharacter.GetComponent<CharController> ().characterClass) {
									canvasController.characterPopup.transform.GetChild (1).GetComponent<Text> ().color = canvasController.classColors [i].mainColor;
									break;
								}
							}

							canvasController.characterPopup.transform.GetChild (2).GetComponent<Text> ().text = touchHit.collider.GetComponent<CellController> ().insideCharacter.GetComponent<CharController> ().damage.ToString ();
							canvasController.characterPopup.transform.GetChild (3).GetComponent<Text> ().text = touchHit.collider.GetComponent<CellController> ().insideCharacter.GetComponent<CharController> ().armor.ToString ();
							canvasController.characterPopup.transform.GetChild (4).GetComponent<Text> ().text = touchHit.collider.GetComponent<CellController> ().insideCharacter.GetComponent<CharController> ().attackRange.ToString ();
							canvasController.characterPopup.transform.GetChild (5).GetComponent<Image> ().sprite = touchHit.collider.GetComponent<CellController> ().insideCharacter.GetComponent<CharController> ().skillIcon;
							// The ability text key is "Ability" followed by the race name and
							// class name.
							canvasController.characterPopup.transform.GetChild (6).transform.GetChild (0).GetComponent<Text> ().text = I2.Loc.LocalizationManager.GetTranslation ("Ability" + touchHit.collider.GetComponent<CellController> ().insideCharacter.GetComponent<CharController> ().characterRace.ToString () + touchHit.collider.GetComponent<CellController> ().insideCharacter.GetComponent<CharController> ().characterClass.ToString ());
							canvasController.characterPopup.SetActive (true);

							currCell = touchHit.collider.GetComponent<CellController> ();

							charForSell = currCell.insideCharacter.GetComponent<CharController> ();

							currCharacter = touchHit.collider.GetComponent<CellController> ().insideCharacter;

							currCharacter.GetComponent<Animator> ().SetBool ("Fall", true);
						}
					}
				}
			}

			// On release of a held unit, each outcome either places it on the target cell or
			// returns it to currCell, and every drop that hits a cell ends in ChekMyBoard.
			if (Input.GetMouseButtonUp (0) && currCharacter != null) {
				aSource.PlayOneShot (audioFx [0]);

				Ray ray = Camera.main.ScreenPointToRay (Input.mousePosition);

				if (Physics.Raycast (ray, out touchHit)) {
					if (touchHit.collider.CompareTag ("Cell")) {
						// A cell marked boardCantBuild rejects the drop, and the unit goes back to
						// where it was picked up.
						if (touchHit.collider.GetComponent<CellController> ().boardCantBuild) {
							currCharacter.transform.position = new Vector3 (currCell.transform.position.x, 1.15f, currCell.transform.position.z);
							currCharacter.transform.rotation = currCell.transform.rotation;

							currCharacter.GetComponent<Animator> ().SetBool ("Fall", false);

							currCharacter = null;
						} 
						else if (touchHit.collider.GetComponent<CellController> ().insideCharacter != null) 
						{
							// On an occupied target, the two units trade cells and both cells'
							// keys are rewritten. Dropping a unit on its own cell lands here too
							// and leaves it in place. freeBoardCells is untouched, since each side
							// still holds one unit.
							CellController c = touchHit.collider.GetComponent<CellController>();
							currCharacter.transform.position = new Vector3 (c.transform.position.x, 1.15f, c.transform.position.z);
							currCharacter.transform.rotation = c.transform.rotation;

							currCharacter.GetComponent<Animator> ().SetBool ("Fall", false);

							GameObject cg = c.insideCharacter;

							touchHit.collider.GetComponent<CellController> ().insideCharacter = currCharacter;

							PlayerPrefs.SetInt ("Cell" + touchHit.collider.GetComponent<CellController> ().id, touchHit.collider.GetComponent<CellController> ().insideCharacter.GetComponent<CharController> ().id);
							PlayerPrefs.SetInt ("CellMerge" + touchHit.collider.GetComponent<CellController> ().id, touchHit.collider.GetComponent<CellController> ().insideCharacter.GetComponent<CharController> ().merge);

							currCell.insideCharacter = cg;

							PlayerPrefs.SetInt ("Cell" + currCell.id, currCell.insideCharacter.GetComponent<CharController> ().id);
							PlayerPrefs.SetInt ("CellMerge" + currCell.id, currCell.insideCharacter.GetComponent<CharController> ().merge);

							cg.transform.position = new Vector3 (currCell.transform.position.x, 1.15f, currCell.transform.position.z);
							cg.transform.rotation = currCell.transform.rotation;

							currCell = null;
							currCharacter = null;
						} else {
							// Moving from board to fence frees a board slot.
							if (!currCell.fence && touchHit.collider.GetComponent<CellController> ().fence) {
								freeBoardCells++;

								CellController c = touchHit.collider.GetComponent<CellController> ();
								currCharacter.transform.position = new Vector3 (c.transform.position.x, 1.15f, c.transform.position.z);
								currCharacter.transform.rotation = c.transform.rotation;

								currCharacter.GetComponent<Animator> ().SetBool ("Fall", false);

								touchHit.collider.GetComponent<CellController> ().insideCharacter = currCharacter;

								PlayerPrefs.SetInt ("Cell" + touchHit.collider.GetComponent<CellController> ().id, touchHit.collider.GetComponent<CellController> ().insideCharacter.GetComponent<CharController> ().id);
								PlayerPrefs.SetInt ("CellMerge" + touchHit.collider.GetComponent<CellController> ().id, touchHit.collider.GetComponent<CellController> ().insideCharacter.GetComponent<CharController> ().merge);

								currCell.insideCharacter = null;

								PlayerPrefs.DeleteKey ("Cell" + currCell.id);
								PlayerPrefs.DeleteKey ("CellMerge" + currCell.id);

								currCell = null;
								currCharacter = null;
							} else if (currCell.fence && !touchHit.collider.GetComponent<CellController> ().fence) {
								freeBoardCells--;

								// On a full board, myCharsOnBoard[0] is lifted off its cell, found
								// by a ray cast down from above it, and moved to the fence cell
								// the dropped unit left; the count is then restored. With
								// availableCells 3, three units on board and freeBoardCells 0, the
								// drop takes the count to -1 and the swap brings it back to 0.
								if (freeBoardCells < 0) {									
									RaycastHit ha;
									if (Physics.Raycast (myCharsOnBoard [0].transform.position + Vector3.up, Vector3.down, out ha)) {
										if (ha.collider.GetComponent<CellController> ()) {
											PlayerPrefs.DeleteKey ("Cell" + ha.collider.GetComponent<CellController> ().id);
											PlayerPrefs.DeleteKey ("CellMerge" + ha.collider.GetComponent<CellController> ().id);

											ha.collider.GetComponent<CellController> ().insideCharacter = null;
										}
									}
									
									CellController c = touchHit.collider.GetComponent<CellController> ();
									currCharacter.transform.position = new Vector3 (c.transform.position.x, 1.15f, c.transform.position.z);
									currCharacter.transform.rotation = c.transform.rotation;

									currCharacter.GetComponent<Animator> ().SetBool ("Fall", false);

									touchHit.collider.GetComponent<CellController> ().insideCharacter = currCharacter;

									PlayerPrefs.SetInt ("Cell" + touchHit.collider.GetComponent<CellController> ().id, touchHit.collider.GetComponent<CellController> ().insideCharacter.GetComponent<CharController> ().id);
									PlayerPrefs.SetInt ("CellMerge" + touchHit.collider.GetComponent<CellController> ().id, touchHit.collider.GetComponent<CellController> ().insideCharacter.GetComponent<CharController> ().merge);

									GameObject firstOnTheBoard = myCharsOnBoard [0];

									currCell.insideCharacter = firstOnTheBoard;

									PlayerPrefs.SetInt ("Cell" + currCell.id, currCell.insideCharacter.GetComponent<CharController> ().id); 
									PlayerPrefs.SetInt ("CellMerge" + currCell.id, currCell.insideCharacter.GetComponent<CharController> ().merge);

									firstOnTheBoard.transform.position = new Vector3 (currCell.transform.position.x, 1.15f, currCell.transform.position.z);
									firstOnTheBoard.transform.rotation = currCell.transform.rotation;

									currCell = null;
									currCharacter = null;
									freeBoardCells++;
								} 
								else 
								{
									CellController c = touchHit.collider.GetComponent<CellController> ();
									currCharacter.transform.position = new Vector3 (c.transform.position.x, 1.15f, c.transform.position.z);
									currCharacter.transform.rotation = c.transform.rotation;

									currCharacter.GetComponent<Animator> ().SetBool ("Fall", false);

									touchHit.collider.GetComponent<CellController> ().insideCharacter = currCharacter;

									PlayerPrefs.SetInt ("Cell" + touchHit.collider.GetComponent<CellController> ().id, touchHit.collider.GetComponent<CellController> ().insideCharacter.GetComponent<CharController> ().id);
									PlayerPrefs.SetInt ("CellMerge" + touchHit.collider.GetComponent<CellController> ().id, touchHit.collider.GetComponent<CellController> ().insideCharacter.GetComponent<CharController> ().merge);

									currCell.insideCharacter = null;

									PlayerPrefs.DeleteKey ("Cell" + currCell.id);
									PlayerPrefs.DeleteKey ("CellMerge" + currCell.id);

									currCell = null;
									currCharacter = null;
								}
							} 
							else 
							{
								// A board-to-board or fence-to-fence drop is a plain move with no
								// change to the slot count.
								CellController c = touchHit.collider.GetComponent<CellController> ();
								currCharacter.transform.position = new Vector3 (c.transform.position.x, 1.15f, c.transform.position.z);
								currCharacter.transform.rotation = c.transform.rotation;

								currCharacter.GetComponent<Animator> ().SetBool ("Fall", false);

								touchHit.collider.GetComponent<CellController> ().insideCharacter = currCharacter;

								PlayerPrefs.SetInt ("Cell" + touchHit.collider.GetComponent<CellController> ().id, touchHit.collider.GetComponent<CellController> ().insideCharacter.GetComponent<CharController> ().id);
								PlayerPrefs.SetInt ("CellMerge" + touchHit.collider.GetComponent<CellController> ().id, touchHit.collider.GetComponent<CellController> ().insideCharacter.GetComponent<CharController> ().merge);

								currCell.insideCharacter = null;

								PlayerPrefs.DeleteKey ("Cell" + currCell.id);
								PlayerPrefs.DeleteKey ("CellMerge" + currCell.id);

								currCell = null;
								currCharacter = null;
							}

							// The counter shows occupied slots, computed as availableCells minus
							// freeBoardCells.
							canvasController.AvailableCellsTextUpdate (availableCells - freeBoardCells, availableCells);
						}

						ChekMyBoard ();
					} 
					else 
					{
						// A release over a collider that is not a cell sends the unit back to its
						// origin cell.
						currCharacter.transform.position = new Vector3 (currCell.transform.position.x, 1.15f, currCell.transform.position.z);
						currCharacter.transform.rotation = currCell.transform.rotation;

						currCharacter.GetComponent<Animator> ().SetBool ("Fall", false);

						currCharacter = null;
					}
				} 
				else 
				{
					// A release over nothing sends the unit back to its origin cell.
					currCharacter.transform.position = new Vector3 (currCell.transform.position.x, 1.15f, currCell.transform.position.z);
					currCharacter.transform.rotation = currCell.transform.rotation;

					currCharacter.GetComponent<Animator> ().SetBool ("Fall", false);

					currCharacter = null;
				}
			}

			// A held unit tracks the pointer at 5 units beyond the main camera's near clip plane.
			if (currCharacter != null) {
				currCharacter.transform.position = Camera.main.ScreenToWorldPoint (new Vector3 (Input.mousePosition.x, Input.mousePosition.y, Camera.main.nearClipPlane + 5.0f));
			}
		} 
		else 
		{
			// In battle a press only opens the popup, skipping dead units; no unit is picked up.
			if (Input.GetMouseButtonDown(0)) {
				Ray ray = Camera.main.ScreenPointToRay (Input.mousePosition);

				if (Physics.Raycast (ray, out touchHit))
				{
					if (touchHit.collider.CompareTag ("Cell")) {
						if (touchHit.collider.GetComponent<CellController> ().insideCharacter != null && !touchHit.collider.GetComponent<CellController> ().insideCharacter.GetComponent<CharController> ().dead) {
							
							canvasController.characterPopup.transform.GetChild (0).GetComponent<Text> ().text = I2.Loc.LocalizationManager.GetTranslation (touchHit.collider.GetComponent<CellController> ().insideCharacter.GetComponent<CharController> ().characterRace.ToString ());

							for (int i = 0; i < canvasController.raceColors.Length; i++) {
								if (canvasController.raceColors [i].mainRace == touchHit.collider.GetComponent<CellController> ().insideCharacter.GetComponent<CharController> ().characterRace) {
									canvasController.characterPopup.transform.GetChild (0).GetComponent<Text> ().color = canvasController.raceColors [i].mainColor;
									break;
								}
							}

							canvasController.characterPopup.transform.GetChild (1).GetComponent<Text> ().text = I2.Loc.LocalizationManager.GetTranslation (touchHit.collider.GetComponent<CellController> ().insideCharacter.GetComponent<CharController> ().characterClass.ToString ());

							for (int i = 0; i < canvasController.classColors.Length; i++) {
								if (canvasController.classColors [i].mainClass == touchHit.collider.GetComponent<CellController> ().insideCharacter.GetComponent<CharController> ().characterClass) {
									canvasController.characterPopup.transform.GetChild (1).GetComponent<Text> ().color = canvasController.classColors [i].mainColor;
									break;
								}
							}

							canvasController.characterPopup.transform.GetChild (2).GetComponent<Text> ().text = touchHit.collider.GetComponent<CellController> ().insideCharacter.GetComponent<CharController> ().damage.ToString ();
							canvasController.characterPopup.transform.GetChild (3).GetComponent<Text> ().text = touchHit.collider.GetComponent<CellController> ().insideCharacter.GetComponent<CharController> ().armor.ToString ();
							canvasController.characterPopup.transform.GetChild (4).GetComponent<Text> ().text = touchHit.collider.GetComponent<CellController> ().insideCharacter.GetComponent<CharController> ().attackRange.ToString ();
							canvasController.characterPopup.transform.GetChild (5).GetComponent<Image> ().sprite = touchHit.collider.GetComponent<CellController> ().insideCharacter.GetComponent<CharController> ().skillIcon;
							canvasController.characterPopup.transform.GetChild (6).transform.GetChild (0).GetComponent<Text> ().text = I2.Loc.LocalizationManager.GetTranslation ("Ability" + touchHit.collider.GetComponent<CellController> ().insideCharacter.GetComponent<CharController> ().characterRace.ToString () + touchHit.collider.GetComponent<CellController> ().insideCharacter.GetComponent<CharController> ().characterClass.ToString ());
							canvasController.characterPopup.SetActive (true);
						} 
					}
				}
			}
		}
	}

	/// <summary>
	/// Runs after every drop onto a cell, every sale and at load. It first groups the scanned half
	/// of the board by id and tier and merges each group of exactly three. It then rebuilds
	/// myCharsOnBoard, the race and class buff lists and the combo UI. Last, it applies the tier
	/// boost to any board or fence unit whose merger flag is still false.
	/// </summary>
	public void ChekMyBoard()
	{
		mergeGroups.Clear ();

		// Only units below tier 3 are grouped. A unit joins the first group whose head has the
		// same id and tier, or opens a new group once every group has been checked. Units sharing
		// one id with tiers 0, 0, 1, 0 give the groups [0,0,0] and [1].
		for (int i = 0; i < board.Length / 2; i++) {
			if (board [i].insideCharacter != null && board [i].insideCharacter.GetComponent<CharController> ().merge < 3) {
				if (mergeGroups.Count > 0) {
					for (int c = 0; c < mergeGroups.Count; c++) {
						if (mergeGroups [c].merge [0].GetComponent<CharController> ().id == board [i].insideCharacter.GetComponent<CharController> ().id && mergeGroups [c].merge[0].GetComponent<CharController> ().merge == board [i].insideCharacter.GetComponent<CharController> ().merge) {
							mergeGroups [c].merge.Add (board [i].insideCharacter);
							break;
						} else {
							if (c == mergeGroups.Count - 1) {
								mergeGroups.Add (new MergeUtility ());

								mergeGroups [mergeGroups.Count - 1].merge.Add (board [i].insideCharacter);

								break;
							}
						}
					}
				} else {
					mergeGroups.Add (new MergeUtility ());

					mergeGroups [0].merge.Add (board [i].insideCharacter);
				}
			}
		}

		for (int i = 0; i < mergeGroups.Count; i++) {
			// Only a group of exactly three merges; the middle unit survives and the other two are
			// destroyed. Grouping is not redone in this call, so a new triple formed by the
			// promoted unit waits for the next call.
			if (mergeGroups [i].merge.Count == 3) {
				

				// Each unit's cell is found by a ray cast down from one unit above it, then
				// cleared and its keys deleted.
				RaycastHit ha;
				if (Physics.Raycast (mergeGroups [i].merge [0].transform.position + Vector3.up, Vector3.down, out ha)) {
					if (ha.collider.GetComponent<CellController> ()) {
						// Clearing the cell is what keeps this unit out of the lists rebuilt
						// below, since Destroy only takes effect at the end of the frame.
						ha.collider.GetComponent<CellController> ().insideCharacter = null;

						PlayerPrefs.DeleteKey ("Cell" + ha.collider.GetComponent<CellController> ().id);
						PlayerPrefs.DeleteKey ("CellMerge" + ha.collider.GetComponent<CellController> ().id);
					}
				}

				Destroy (mergeGroups [i].merge [0]);

				Instantiate (mergeEffect, mergeGroups [i].merge [1].transform.position, mergeEffect.transform.rotation);

				if (Physics.Raycast (mergeGroups [i].merge [1].transform.position + Vector3.up, Vector3.down, out ha)) {
					if (ha.collider.GetComponent<CellController> ()) {

						// The promoted unit drops the boost of its old tier, and resetting merger lets
						// the boost below apply the new tier once.
						if (mergeGroups [i].merge [1].GetComponent<CharController>().merger) {
							mergeGroups [i].merge [1].GetComponent<CharController>().hp /= 2;
							mergeGroups [i].merge [1].GetComponent<CharController>().damage /= 2;
							mergeGroups [i].merge [1].GetComponent<CharController>().magicDamageMultiplicator -= 0.25f;
						}
						mergeGroups [i].merge [1].GetComponent<CharController>().merger = false;
						// The new tier is saved under the cell's CellMerge key; the Cell key
						// already holds this unit's id.
						mergeGroups [i].merge [1].GetComponent<CharController>().merge ++;

						PlayerPrefs.SetInt ("CellMerge" + ha.collider.GetComponent<CellController> ().id, mergeGroups [i].merge [1].GetComponent<CharController>().merge);
					}
				}


				if (Physics.Raycast (mergeGroups [i].merge [2].transform.position + Vector3.up, Vector3.down, out ha)) {
					if (ha.collider.GetComponent<CellController> ()) {
						ha.collider.GetComponent<CellController> ().insideCharacter = null;

						PlayerPrefs.DeleteKey ("Cell" + ha.collider.GetComponent<CellController> ().id);
						PlayerPrefs.DeleteKey ("CellMerge" + ha.collider.GetComponent<CellController> ().id);
					}
				}

				Destroy (mergeGroups [i].merge [2]);

				// Two units leave the board per merge, so two slots open.
				freeBoardCells = freeBoardCells + 2;
				canvasController.AvailableCellsTextUpdate (availableCells - freeBoardCells, availableCells);
			}
		}

		// From here the derived state is rebuilt from the cells, so the lists and combo UI entries
		// are emptied before the scan.
		myCharsOnBoard.Clear ();

		for (int i = 0; i < raceBuffs.Length; i++) {
			raceBuffs [i].myChars.Clear ();
		}

		for (int i = 0; i < classBuffs.Length; i++) {
			classBuffs [i].myChars.Clear ();
		}

		// Each UI entry is destroyed, then the list is emptied so the scan below starts with none.
		for (int i = 0; i < canvasController.buffContainer.Count; i++) 
		{
			Destroy (canvasController.buffContainer [i]);
		}

		canvasController.buffContainer.Clear ();

		for (int i = 0; i < board.Length / 2; i++) 
		{
			if (board [i].insideCharacter != null) 
			{
				CharController character = board[i].insideCharacter.GetComponent<CharController> ();

				// Every unit in the scanned half is marked as the player's.
				character.isMine = true;

				// A unit joins every race buff matching its race. It is also reported to the one
				// combo UI entry for that race: an existing non-class entry with the same
				// raceBuff, or a new buffPart under buffStatusLayout if no entry matches.
				// GetParameters receives false for race entries and true for class entries.
				for (int j = 0; j < raceBuffs.Length; j++)
				{
					if (character.characterRace == raceBuffs [j].mainRace) 
					{
						raceBuffs [j].myChars.Add (character);

						if (canvasController.buffContainer.Count > 0) 
						{
							for (int a = 0; a < canvasController.buffContainer.Count; a++)
							{
								if (!canvasController.buffContainer [a].GetComponent<ComboBuffController> ().thisClassBuff && canvasController.buffContainer [a].GetComponent<ComboBuffController> ().raceBuff == character.characterRace)
								{
									canvasController.buffContainer [a].GetComponent<ComboBuffController> ().GetParameters (character, false);
									break;
								} 
								else 
								{
									if (a == canvasController.buffContainer.Count - 1) 
									{
										GameObject bp = Instantiate (canvasController.buffPart, canvasController.buffStatusLayout);

										bp.GetComponent<ComboBuffController> ().GetParameters (character, false);

										canvasController.buffContainer.Add (bp);

										break;
									}
								}
							}
						} 
						else 
						{
							GameObject bp = Instantiate (canvasController.buffPart, canvasController.buffStatusLayout);

							bp.GetComponent<ComboBuffController> ().GetParameters (character, false);

							canvasController.buffContainer.Add (bp);
						}
					}
				}

				// Class combos follow the same pattern but match only entries flagged
				// thisClassBuff.
				for (int j = 0; j < classBuffs.Length; j++)
				{
					if (character.characterClass == classBuffs [j].mainClass) 
					{
						classBuffs [j].myChars.Add (character);

						if (canvasController.buffContainer.Count > 0) 
						{
							for (int a = 0; a < canvasController.buffContainer.Count; a++)
							{
								if (canvasController.buffContainer [a].GetComponent<ComboBuffController> ().thisClassBuff && canvasController.buffContainer [a].GetComponent<ComboBuffController> ().classBuff == character.characterClass)
								{
									canvasController.buffContainer [a].GetComponent<ComboBuffController> ().GetParameters (character, true);
									break;
								} 
								else 
								{
									if (a == canvasController.buffContainer.Count - 1) 
									{
										GameObject bp = Instantiate (canvasController.buffPart, canvasController.buffStatusLayout);

										bp.GetComponent<ComboBuffController> ().GetParameters (character, true);

										canvasController.buffContainer.Add (bp);

										break;
									}
								}
							}
						} 
						else 
						{
							GameObject bp = Instantiate (canvasController.buffPart, canvasController.buffStatusLayout);

							bp.GetComponent<ComboBuffController> ().GetParameters (character, true);

							canvasController.buffContainer.Add (bp);
						}
					}
				}

				myCharsOnBoard.Add (board[i].insideCharacter);
			}
		}

		// Applies the tier boost once per unit. Tier 1 doubles hp and damage and adds 0.25 to
		// magicDamageMultiplicator; tier 2 does this twice and activates child 1 of the merge
		// canvas. A tier-2 unit with hp 100 and damage 10 ends at 400 and 40 with +0.5. merger
		// marks the boost as applied, so later calls skip the unit.
		for (int i = 0; i < myCharsOnBoard.Count; i++) 
		{
			if (myCharsOnBoard [i].GetComponent<CharController> ().merge > 0 && !myCharsOnBoard [i].GetComponent<CharController>().merger) 
			{
				myCharsOnBoard [i].GetComponent<CharController> ().hp = myCharsOnBoard [i].GetComponent<CharController> ().hp * 2;
				myCharsOnBoard [i].GetComponent<CharController> ().damage = myCharsOnBoard [i].GetComponent<CharController> ().damage * 2;
				myCharsOnBoard [i].GetComponent<CharController> ().magicDamageMultiplicator = myCharsOnBoard [i].GetComponent<CharController> ().magicDamageMultiplicator + 0.25f;

				// A merge canvas is parented to the unit, offset by the canvas prefab's own
				// position.
				GameObject mc = Instantiate (mergeCanvas, myCharsOnBoard [i].transform.position + mergeCanvas.transform.position, mergeCanvas.transform.rotation, myCharsOnBoard [i].transform);

				if (myCharsOnBoard [i].GetComponent<CharController> ().merge > 1)
				{
					myCharsOnBoard [i].GetComponent<CharController> ().hp = myCharsOnBoard [i].GetComponent<CharController> ().hp * 2;
					myCharsOnBoard [i].GetComponent<CharController> ().damage = myCharsOnBoard [i].GetComponent<CharController> ().damage * 2;
					myCharsOnBoard [i].GetComponent<CharController> ().magicDamageMultiplicator = myCharsOnBoard [i].GetComponent<CharController> ().magicDamageMultiplicator + 0.25f;

					mc.transform.GetChild (1).gameObject.SetActive (true);
				}

				myCharsOnBoard [i].GetComponent<CharController> ().merger = true;
			}
		}

		// Bench units get the same boost. merger travels with the unit, so moving it between fence
		// and board does not boost it again here.
		for (int i = 0; i < fence.Length; i++) 
		{
			if (fence [i].insideCharacter != null && fence [i].insideCharacter.GetComponent<CharController> ().merge > 0 && !fence [i].insideCharacter.GetComponent<CharController>().merger) 
			{
				fence [i].insideCharacter.GetComponent<CharController> ().hp = fence [i].insideCharacter.GetComponent<CharController> ().hp * 2;
				fence [i].insideCharacter.GetComponent<CharController> ().damage = fence [i].insideCharacter.GetComponent<CharController> ().damage * 2;
				fence [i].insideCharacter.GetComponent<CharController> ().magicDamageMultiplicator = fence [i].insideCharacter.GetComponent<CharController> ().magicDamageMultiplicator + 0.25f;

				GameObject mc = Instantiate (mergeCanvas, fence [i].insideCharacter.transform.position + mergeCanvas.transform.position, mergeCanvas.transform.rotation, fence [i].insideCharacter.transform);

				if (fence [i].insideCharacter.GetComponent<CharController> ().merge > 1)
				{
					fence [i].insideCharacter.GetComponent<CharController> ().hp = fence [i].insideCharacter.GetComponent<CharController> ().hp * 2;
					fence [i].insideCharacter.GetComponent<CharController> ().damage = fence [i].insideCharacter.GetComponent<CharController> ().damage * 2;
					fence [i].insideCharacter.GetComponent<CharController> ().magicDamageMultiplicator = fence [i].insideCharacter.GetComponent<CharController> ().magicDamageMultiplicator + 0.25f;

					mc.transform.GetChild (1).gameObject.SetActive (true);
				}

				fence [i].insideCharacter.GetComponent<CharController> ().merger = true;
			}
		}
	}

	/// <summary>
	/// Sells the last clicked unit for price × k silver, where k matches the units merged into it:
	/// 1× at tier 0, 3× at tier 1, 9× at tier 2, and 1× for any other tier. A price-2 tier-2 unit
	/// sells for 18.
	/// </summary>
	public void OnSellCurrCharacter()
	{
		// Selling is blocked during battle, while the unit is still held and once it has merged
		// away.
		if (!startedend && charForSell != null && !charForSell.GetComponent<Animator> ().GetBool ("Fall")) {
			canvasController.aSource.PlayOneShot (canvasController.audioFx [0]);

			int k = 1;

			if (charForSell.merge == 1) {
				k = 3;
			}

			if (charForSell.merge == 2) {
				k = 9;
			}

			silverCoins = silverCoins + (charForSell.price * k);

			RaycastHit ha;
			// The unit's cell is found by a ray cast down from above it, and that cell decides the
			// slot count and which keys to delete.
			if (Physics.Raycast (charForSell.transform.position + Vector3.up, Vector3.down, out ha)) {
				if (ha.collider.GetComponent<CellController> ()) {
					cell = ha.collider.GetComponent<CellController> ();
				}
			}

			// Only board units hold a slot, so selling from the bench leaves freeBoardCells unchanged.
			if (!cell.fence) {
				freeBoardCells++;

				canvasController.AvailableCellsTextUpdate (availableCells - freeBoardCells, availableCells);
			}


			canvasController.UpdateMoney ();

			// Destroy waits until the frame ends, but the cell is emptied below, so ChekMyBoard no
			// longer sees the unit.
			Destroy (charForSell.gameObject);

			PlayerPrefs.DeleteKey ("Cell" + cell.id);
			PlayerPrefs.DeleteKey ("CellMerge" + cell.id);

			cell.insideCharacter = null;

			// Selection fields are cleared so no later press or release acts on the sold unit.
			currCell = null;
			currCharacter = null;

			charForSell = null;
			cell = null;

			// The sold unit leaves the board's lists and combo counts at once.
			ChekMyBoard ();

			canvasController.characterPopup.SetActive (false);
		}
	}

	/// <summary>
	/// Spends 2 silver to refill every shop slot. The previews are destroyed, the pool is drawn as
	/// in Start, and each slot is shown again, including slots hidden by a restored lock. With less
	/// than 2 silver, only a message is shown.
	/// </summary>
	public void Reroll()
	{
		if (silverCoins >= 2) {
			canvasController.aSource.PlayOneShot (canvasController.audioFx [3]);

			for (int i = 0; i < charAvailable.Count; i++) {
				Destroy (charAvailable [i]);
			}

			charAvailable.Clear ();

			List<GameObject> cl = new List<GameObject> ();

			for (int i = 0; i < characterList.Count; i++) 
			{
				characterList [i].GetComponent<CharController> ().id = i + 1;
				characterList [i].GetComponent<CharController> ().enemyMerge = 0;

				if (Random.Range (0, 2) > 0) {
					if (characterList [i].GetComponent<CharController> ().price <= levelMaxCosts [Mathf.Clamp (level + PlayerPrefs.GetInt ("BetterDraw") * 5, 0, 39)]) {
						cl.Add (characterList [i]);
					}
				} else {
					if (characterList [i].GetComponent<CharController> ().price <= levelMaxCosts [Mathf.Clamp (level, 0, 39)]) {
						cl.Add (characterList [i]);
					}
				}
			}
				
			for (int i = 0; i < cams.Length; i++) {
				canvasController.availableButtons [i].GetComponent<CanvasGroup> ().alpha = 1;
				canvasController.availableButtons [i].GetComponent<CanvasGroup> ().blocksRaycasts = true;
				cams [i].GetComponent<Camera> ().enabled = true;

				int c = Random.Range (0, cl.Count);
				GameObject o = Instantiate (cl [c], cams [i].transform.GetChild (0).position, cams [i].transform.GetChild (0).rotation);

				canvasController.availableButtons [i].transform.GetChild (2).GetComponent<Text> ().text = o.GetComponent<CharController> ().price.ToString ();

				for (int j = 0; j < canvasController.raceColors.Length; j++) {
					if (canvasController.raceColors [j].mainRace == o.GetComponent<CharController> ().characterRace) {
						canvasController.availableButtons [i].transform.GetChild (3).GetComponent<Text> ().color = canvasController.raceColors [j].mainColor;
						break;
					}
				}

				canvasController.availableButtons [i].transform.GetChild (3).GetComponent<Text> ().text = I2.Loc.LocalizationManager.GetTranslation (o.GetComponent<CharController> ().characterRace.ToString ());

				for (int j = 0; j < canvasController.classColors.Length; j++) {
					if (canvasController.classColors [j].mainClass == o.GetComponent<CharController> ().characterClass) {
						canvasController.availableButtons [i].transform.GetChild (4).GetComponent<Text> ().color = canvasController.classColors [j].mainColor;
						break;
					}
				}

				canvasController.availableButtons [i].transform.GetChild (4).GetComponent<Text> ().text = I2.Loc.LocalizationManager.GetTranslation (o.GetComponent<CharController> ().characterClass.ToString ());

				canvasController.availableButtons [i].transform.GetChild (5).GetComponent<Image> ().sprite = o.GetComponent<CharController> ().skillIcon;

				canvasController.availableButtons [i].transform.GetChild (7).GetComponent<Image> ().sprite = canvasController.GetRaceIcon (o.GetComponent<CharController> ().characterRace);
				canvasController.availableButtons [i].transform.GetChild (8).GetComponent<Image> ().sprite = canvasController.GetClassIcon (o.GetComponent<CharController> ().characterClass);

				foreach (Transform t in o.GetComponentsInChildren<Transform>()) {
					t.gameObject.layer = 9;
				}


				charAvailable.Add (o);
				// Each slot's id is stored right away, so a lock that is already on restores these
				// new units on the next load.
				PlayerPrefs.SetInt ("cAvailable" + i, o.GetComponent<CharController> ().id);

				cams [i].SetActive (true);
			}

			silverCoins -= 2;
			canvasController.UpdateMoney ();
		} 
		else 
		{
			canvasController.ShowMessage (I2.Loc.LocalizationManager.GetTranslation ("NoMoney"));
		}
	}
	/// <summary>
	/// Toggles the shop lock. Locking sets "Lock" and saves each slot's prefab id, writing 0 for a
	/// slot whose camera is disabled. Unlocking only clears "Lock"; the old ids stay stored but are
	/// ignored, because Start reads them only while the flag is set.
	/// </summary>
	public void LockAvailableChars()
	{
		canvasController.aSource.PlayOneShot (canvasController.audioFx [3]);

		if (!lockAv) {
			lockAv = true;

			lockImage.sprite = lockSprites [1];

			PlayerPrefs.SetInt ("Lock", 1);

			for (int i = 0; i < cams.Length; i++) {
				if (cams [i].GetComponent<Camera> ().enabled) {
					// charAvailable is read by slot index, which depends on it staying parallel to
					// cams.
					PlayerPrefs.SetInt ("cAvailable" + i, charAvailable [i].GetComponent<CharController> ().id);
				} 
				else
				{
					PlayerPrefs.SetInt ("cAvailable" + i, 0);
				}
			}
		} 
		else 
		{
			lockAv = false;

			lockImage.sprite = lockSprites [0];

			PlayerPrefs.SetInt ("Lock", 0);
		}
	}

	/// <summary>
	/// Requests the rewarded video. The reward arrives through onRewardedVideoClosed, and only when
	/// the video was watched to the end.
	/// </summary>
	public void OnGetBonusSilver()
	{
		Appodeal.show (Appodeal.REWARDED_VIDEO);
	}
}
