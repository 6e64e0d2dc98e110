/*
 * Covers the planning phase between battles: restoring a save, buying offers onto the bench,
 * moving units under the board limit, merging three alike, selling, rerolling, locking, the bonus,
 * gold upgrades, the rate prompt, restart, info popups, the line, the book and the language. Each
 * test writes PlayerPrefs first and then calls Program.Start, which builds the scene from them. A
 * later Start in the same test therefore shows what the earlier actions saved. Bought units land
 * on bench cells such as 0, and board placement uses cells from 8 up, which the Board count
 * tracks.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using Race = CharController.Race;
using Class = CharController.Class;

public class RoundTests : GameTest
{
	[Fact]
	public void StartShowsTheRoundAndRestoresTheSave ()
	{
		Save (0, Race.Orc, Class.Guardian, 1);
		// Fence 2 shows five fence cells, against four after one shop upgrade. Acells 1 raises the
		// board limit from 3 to 4.
		PlayerPrefs.SetInt ("Fence", 2);
		PlayerPrefs.SetInt ("Acells", 1);
		Program.Start ();

		Assert.Equal ("Round 1", Message);
		Assert.Contains ("Silver: 2", Screen);
		Assert.Contains ("Board: 0/4", Screen);
		Assert.Equal (5, Game.charAvailable.Count);
		// Every first-round offer costs at most the level 1 price cap.
		Assert.All (Game.charAvailable, o => Assert.True (o.GetComponent<CharController> ().price <= Game.levelMaxCosts [1]));
		Assert.Equal (5, Game.fence.Count (f => f.gameObject.activeSelf));
		Assert.Equal ("OrcGuardian", Cell (0).insideCharacter.name);
		// A tier one OrcGuardian has 480 hp.
		Assert.Equal (480, Unit (0).hp);
		Assert.False (Game.rerollButton.activeSelf);
		Assert.False (Game.bonusButton.activeSelf);
		Assert.False (Canvas.rateUsWindow.activeSelf);
		// The first start stores 4 as NoAdsLevel.
		Assert.Equal (4, PlayerPrefs.GetInt ("NoAdsLevel"));
		Assert.Contains (Canvas.worldParts, w => w.obstacles.activeSelf);

		// Starting again at level 5 with OpenMenu set opens the shop and clears the flag. It also
		// shows the rate window, reroll and bonus, which level 1 hides, and the saved unit is
		// restored again.
		PlayerPrefs.SetInt ("Level", 5);
		PlayerPrefs.SetInt ("OpenMenu", 1);
		Program.Start ();

		Assert.True (Canvas.shop.activeSelf);
		Assert.Equal (0, PlayerPrefs.GetInt ("OpenMenu"));
		Assert.True (Canvas.rateUsWindow.activeSelf);
		Assert.True (Game.rerollButton.activeSelf);
		Assert.True (Game.bonusButton.activeSelf);
		Assert.Equal ("OrcGuardian", Cell (0).insideCharacter.name);
	}

	[Fact]
	public void BuyPutsTheOfferOnTheBench ()
	{
		Program.Start ();
		GameObject offer = Game.charAvailable [0];

		// The bought offer object itself moves to bench cell 0, and silver drops from 2 to 1.
		// Cell0 stores the unit id, and cAvailable0 becomes 0, so buying the same slot again is
		// refused.
		Assert.True (Program.Click ("Buy0"));

		Assert.Same (offer, Cell (0).insideCharacter);
		Assert.Equal (1, Game.silverCoins);
		Assert.Equal (Unit (0).id, PlayerPrefs.GetInt ("Cell0"));
		Assert.Equal (0, PlayerPrefs.GetInt ("cAvailable0"));
		Assert.False (Program.Click ("Buy0"));

		// Buy1 spends the last silver, so Buy2 is refused and cell 2 stays empty.
		Program.Click ("Buy1");
		Program.Click ("Buy2");
		Assert.Equal ("Not enough silver", Message);
		Assert.Null (Cell (2).insideCharacter);

		// With the three default fence cells, offers 0 to 2 fill the bench, and offer 3 stays in
		// charAvailable.
		Game.silverCoins = 5;
		Program.Click ("Buy2");
		Program.Click ("Buy3");
		Assert.Equal ("The bench is full", Message);
		Assert.NotNull (Game.charAvailable [3]);
	}

	[Fact]
	public void MovesFollowTheBoardRules ()
	{
		Save (0, Race.Human, Class.Warrior);
		Save (1, Race.Elf, Class.Healer);
		Program.Start ();
		Program.Click ("Line");

		// Moving a unit from the bench to cell 8 places it at the board height, clears Cell0 and
		// counts 1 of 3.
		Drag (0, 8);
		Assert.Equal ("HumanWarrior", Cell (8).insideCharacter.name);
		Assert.Equal (new Vector3 (0, 1.15f, 0), Cell (8).insideCharacter.transform.position);
		Assert.Equal (0, PlayerPrefs.GetInt ("Cell0"));
		Assert.Contains ("Board: 1/3", Screen);

		// Drops on cell 40 or -1 are rejected, and the unit returns to cell 8.
		Drag (8, 40);
		Drag (8, -1);
		Assert.Null (Cell (40).insideCharacter);
		Assert.Equal (new Vector3 (0, 1.15f, 0), Cell (8).insideCharacter.transform.position);

		// Dropping on an occupied cell swaps the two units, and the pref of the bench cell follows
		// the unit now on it.
		Drag (1, 8);
		Assert.Equal ("ElfHealer", Cell (8).insideCharacter.name);
		Assert.Equal ("HumanWarrior", Cell (1).insideCharacter.name);
		Assert.Equal (Unit (1).id, PlayerPrefs.GetInt ("Cell1"));

		// Moving the unit back to the bench frees its board cell again.
		Drag (8, 0);
		Assert.Contains ("Board: 0/3", Screen);
		Assert.Equal (3, Game.freeBoardCells);
	}

	[Fact]
	public void AFullBoardSendsItsFirstUnitToTheBench ()
	{
		Save (8, Race.Human, Class.Warrior);
		Save (9, Race.Elf, Class.Healer);
		Save (10, Race.Orc, Class.Hunter);
		Save (0, Race.Human, Class.Mage);
		Program.Start ();
		Program.Click ("Line");

		// On a full board, the unit on cell 8 goes to bench cell 0, which the dragged mage just
		// left. The board stays at three units.
		Drag (0, 11);

		Assert.Equal ("HumanMage", Cell (11).insideCharacter.name);
		Assert.Equal ("HumanWarrior", Cell (0).insideCharacter.name);
		Assert.Null (Cell (8).insideCharacter);
		Assert.Equal (0, Game.freeBoardCells);
		Assert.Equal (3, Game.myCharsOnBoard.Count);
	}

	[Fact]
	public void PressShowsTheUnitAndInBattleOnlyALivingOne ()
	{
		Save (8, Race.Elf, Class.Mage);
		Program.Start ();
		Program.Click ("Line");

		// Pressing and releasing the same cell opens the popup, which shows the unit's race,
		// damage and ability text.
		Drag (8, 8);
		Assert.Contains ("UnitRace: Elf", Screen);
		Assert.Contains ("UnitDamage: 24", Screen);
		Assert.Contains ("UnitAbility: Every third attack is a magic strike that ignores armor.", Screen);

		Canvas.characterPopup.SetActive (false);
		// During battle a press opens the popup only when the unit is alive.
		Game.startedend = true;
		Unit (8).dead = true;
		Program.Press (8);
		Assert.False (Canvas.characterPopup.activeSelf);
		Unit (8).dead = false;
		Program.Press (8);
		Assert.True (Canvas.characterPopup.activeSelf);
	}

	[Fact]
	public void ThreeAlikeMergeIntoOneTierUp ()
	{
		Save (8, Race.Human, Class.Warrior);
		Save (9, Race.Human, Class.Warrior);
		Save (0, Race.Human, Class.Warrior);
		Program.Start ();
		Program.Click ("Line");

		// The third HumanWarrior merges with those on cells 8 and 9 into cell 9, and cells 8 and
		// 10 end empty. Tier one doubles hp and damage to 240 and 24 and sets the multiplier to
		// 1.25. The prefs record the new tier and the emptied cell. One unit now counts 1/2 in
		// each combo.
		Drag (0, 10);

		Assert.Null (Cell (8).insideCharacter);
		Assert.Null (Cell (10).insideCharacter);
		Assert.Equal (1, Unit (9).merge);
		Assert.Equal (240, Unit (9).hp);
		Assert.Equal (24, Unit (9).damage);
		Assert.Equal (1.25f, Unit (9).magicDamageMultiplicator);
		Assert.Equal (1, PlayerPrefs.GetInt ("CellMerge9"));
		Assert.Equal (0, PlayerPrefs.GetInt ("Cell8"));
		Assert.Contains ("Board: 1/3", Screen);
		Assert.Contains ("ComboCount: 1/2 | 1/2", Screen);
	}

	[Fact]
	public void ATierTwoUnitDoublesTwiceAndShowsItsBadge ()
	{
		Save (0, Race.Human, Class.Warrior, 2);
		Save (1, Race.Human, Class.Warrior, 1);
		Save (8, Race.Human, Class.Warrior, 1);
		Save (9, Race.Human, Class.Warrior, 1);
		Program.Start ();

		Assert.Equal (480, Unit (0).hp);
		Assert.Equal (1.5f, Unit (0).magicDamageMultiplicator);
		// The first grandchild of the first child is the tier badge, active for a saved tier two
		// unit.
		Assert.True (Unit (0).transform.GetChild (0).GetChild (1).gameObject.activeSelf);

		Program.Click ("Line");
		// Three tier one units merge into tier two on cell 9, with 48 damage and 480 hp.
		Drag (1, 10);
		Assert.Equal (2, Unit (9).merge);
		Assert.Equal (480, Unit (9).hp);
		Assert.Equal (48, Unit (9).damage);
		Assert.Equal (1.5f, Unit (9).magicDamageMultiplicator);
	}

	[Fact]
	public void SellRefundsThePriceByTierButNotAHeldUnit ()
	{
		Save (8, Race.Orc, Class.Guardian, 1);
		Program.Start ();
		Program.Click ("Line");

		// While the unit is held, Sell leaves it in place; after the release, the sale goes
		// through.
		Program.Press (8);
		Program.Click ("Sell");
		Assert.NotNull (Cell (8).insideCharacter);

		Program.Release (8);
		Program.Click ("Sell");
		Assert.Null (Cell (8).insideCharacter);
		// The start silver of 2 grows by the price times 3 for tier one, 4 times 3 here. The sale
		// empties the combo panel and disables the start button.
		Assert.Equal (2 + 4 * 3, Game.silverCoins);
		Assert.Equal (0, PlayerPrefs.GetInt ("Cell8"));
		Assert.Contains ("Board: 0/3", Screen);
		Assert.Empty (Canvas.buffContainer);
		Assert.False (Canvas.startButton.interactable);
	}

	[Fact]
	public void SellingFromTheBenchKeepsTheFreeSlotsAndPaysNineTimesForTierTwo ()
	{
		Save (0, Race.Human, Class.Mage, 2);
		Program.Start ();
		Program.Click ("Line");

		// Pressing and releasing bench cell 0 selects the unit to sell.
		Drag (0, 0);
		Program.Click ("Sell");

		// Tier two pays 9 times the price, here 3, and a bench sale leaves the free board cells at
		// 3.
		Assert.Equal (2 + 3 * 9, Game.silverCoins);
		Assert.Equal (3, Game.freeBoardCells);
	}

	[Fact]
	public void RerollReplacesTheOffersForTwoSilver ()
	{
		PlayerPrefs.SetInt ("Level", 2);
		Program.Start ();
		GameObject [] before = Game.charAvailable.ToArray ();

		// A reroll takes the 2 silver and deals five new offers. Assert.False on each old offer
		// relies on Unity's bool conversion, which is false for a destroyed object.
		Assert.True (Program.Click ("Reroll"));

		Assert.Equal (0, Game.silverCoins);
		Assert.Equal (5, Game.charAvailable.Count);
		Assert.Empty (Game.charAvailable.Intersect (before));
		Assert.All (before, o => Assert.False (o));

		// With 1 silver the reroll is refused and nothing is spent.
		Game.silverCoins = 1;
		Program.Click ("Reroll");
		Assert.Equal ("Not enough silver", Message);
		Assert.Equal (1, Game.silverCoins);
	}

	[Fact]
	public void BetterDrawRaisesThePriceCap ()
	{
		PlayerPrefs.SetInt ("BetterDraw", 5);
		PlayerPrefs.SetInt ("Level", 2);
		Program.Start ();
		int [] prices = Game.charAvailable.Select (o => o.GetComponent<CharController> ().price).ToArray ();

		// BetterDraw lets offers pass the level 2 cap, but never the cap at index 27.
		Assert.Contains (prices, p => p > Game.levelMaxCosts [2]);
		Assert.All (prices, p => Assert.True (p <= Game.levelMaxCosts [27]));
	}

	[Fact]
	public void ALockedOfferComesBackOnce ()
	{
		Program.Start ();
		Program.Click ("Buy0");
		// Names are compared, with null kept for the slot that was bought.
		string [] offer = Game.charAvailable.Select (o => o ? o.name : null).ToArray ();

		Program.Click ("Lock");
		Assert.Equal (1, PlayerPrefs.GetInt ("Lock"));
		// The locked offers return on the next start, empty slot included, and the lock is used
		// up.
		Program.Start ();

		Assert.Equal (offer, Game.charAvailable.Select (o => o ? o.name : null).ToArray ());
		Assert.False (Program.Click ("Buy0"));
		Assert.Equal (0, PlayerPrefs.GetInt ("Lock"));

		// Two clicks lock and unlock again, which shows the Unlocked sprite.
		Program.Click ("Lock");
		Program.Click ("Lock");
		Assert.Equal (0, PlayerPrefs.GetInt ("Lock"));
		Assert.Equal ("Unlocked", Game.lockImage.sprite.name);
	}

	[Fact]
	public void BonusPaysThreeSilverOnce ()
	{
		PlayerPrefs.SetInt ("Level", 2);
		Program.Start ();

		// The bonus adds 3 silver, 2 to 5, saves it and hides its button.
		Assert.True (Program.Click ("Bonus"));

		Assert.Equal (5, Game.silverCoins);
		Assert.Equal (5, PlayerPrefs.GetInt ("Silver"));
		Assert.False (Game.bonusButton.activeSelf);
	}

	[Fact]
	public void ShopUpgradesCostGoldAndTakeEffectAtOnce ()
	{
		PlayerPrefs.SetInt ("Gold", 6);
		Program.Start ();
		Program.Click ("OpenShop");

		// The first board limit upgrade costs 3 gold, raises the limit to 4, makes the next step
		// cost 6 and colours the first marker.
		Program.Click ("Upgrade0");
		Assert.Equal (3, Game.goldCoins);
		Assert.Contains ("Board: 0/4", Screen);
		Assert.Contains ("BoardLimitCost: 6", Screen);
		Assert.Equal (Canvas.upgradeColor, Canvas.boardLimit.transform.GetChild (0).GetChild (3).GetChild (0).GetComponent<UnityEngine.UI.Image> ().color);

		// The fence upgrade spends the last 3 gold and shows a fourth fence cell.
		Program.Click ("Upgrade1");
		Assert.Equal (4, Game.fence.Count (f => f.gameObject.activeSelf));

		Program.Click ("Upgrade2");
		Assert.Equal ("Not enough gold", Message);
		Game.goldCoins = 3;
		// StartCoin pays its silver at once, 3 on this start.
		Program.Click ("Upgrade2");
		Assert.Equal (3, Game.silverCoins);
		Assert.Equal (1, PlayerPrefs.GetInt ("StartCoin"));

		Program.Click ("CloseShop");
		Assert.False (Canvas.shop.activeSelf);
	}

	[Fact]
	public void AnUpgradeStopsAtFiveWithMax ()
	{
		PlayerPrefs.SetInt ("Gold", 100);
		PlayerPrefs.SetInt ("GoldBonus", 4);
		Program.Start ();
		Program.Click ("OpenShop");

		// GoldBonus 4 reaches 5 for 30 gold, 100 to 70. The second click changes nothing, and the
		// cost reads Max.
		Program.Click ("Upgrade4");
		Program.Click ("Upgrade4");

		Assert.Equal (70, Game.goldCoins);
		Assert.Equal (5, PlayerPrefs.GetInt ("GoldBonus"));
		Assert.Contains ("GoldBonusCost: Max", Screen);
	}

	[Fact]
	public void RateLaterAsksAgainButNoAndUsDoNot ()
	{
		PlayerPrefs.SetInt ("Level", 5);
		Program.Start ();

		// Later hides the window only until the next start. No and Us both stop it, and Us stores
		// Rate as 1.
		Program.Click ("RateLater");
		Assert.False (Canvas.rateUsWindow.activeSelf);
		Program.Start ();
		Assert.True (Canvas.rateUsWindow.activeSelf);

		Program.Click ("RateNo");
		Program.Start ();
		Assert.False (Canvas.rateUsWindow.activeSelf);

		PlayerPrefs.DeleteKey ("Rate");
		Program.Start ();
		Program.Click ("RateUs");
		Assert.False (Canvas.rateUsWindow.activeSelf);
		Assert.Equal (1, PlayerPrefs.GetInt ("Rate"));
	}

	[Fact]
	public void RestartBeginsARunAgainAndPaysGold ()
	{
		PlayerPrefs.SetInt ("Level", 7);
		PlayerPrefs.SetInt ("GoldBonus", 1);
		PlayerPrefs.SetInt ("StartCoin", 2);
		Save (8, Race.Human, Class.Warrior);
		Save (0, Race.Elf, Class.Mage);
		Program.Start ();

		// After the restart, the run begins at level 1 and both the board and the bench are empty.
		// CurrLevel keeps 7, silver is 4 with StartCoin 2, and 8 gold is paid.
		Program.Click ("Restart");
		Program.Wait (2.5f);

		Assert.Equal (1, Game.level);
		Assert.Equal (4, Game.silverCoins);
		Assert.Equal (8, Game.goldCoins);
		Assert.Equal (7, PlayerPrefs.GetInt ("CurrLevel"));
		Assert.Null (Cell (8).insideCharacter);
		Assert.Null (Cell (0).insideCharacter);
	}

	[Fact]
	public void OfferInfoShowsTheTextsAndHides ()
	{
		Program.Start ();
		CharController offer = Game.charAvailable [0].GetComponent<CharController> ();
		GameObject popup = Canvas.abilityInformationPopups [0];

		Program.Click ("Ability0");
		Assert.True (popup.activeSelf);
		// The ability popup shows the translation keyed by the offer's race and class. The combo
		// buttons show texts that begin with the count 2 and the race or class name.
		Assert.Equal (I2.Loc.LocalizationManager.GetTranslation ("Ability" + offer.characterRace + offer.characterClass), popup.GetComponentInChildren<UnityEngine.UI.Text> ().text);
		Program.Click ("RaceCombo0");
		Assert.StartsWith ("2 " + offer.characterRace, popup.GetComponentInChildren<UnityEngine.UI.Text> ().text);
		Program.Click ("ClassCombo0");
		Assert.StartsWith ("2 " + offer.characterClass, popup.GetComponentInChildren<UnityEngine.UI.Text> ().text);

		Program.Click ("HideInfo0");
		Assert.False (popup.activeSelf);
	}

	[Fact]
	public void TheLineTogglesAndBlocksTheBoardWhileOpen ()
	{
		Save (8, Race.Human, Class.Warrior);
		Program.Start ();

		// While the line is open, presses on the board open no popup.
		Program.Press (8);
		Assert.False (Canvas.characterPopup.activeSelf);

		// Closing the line enables the overlay canvas and turns every camera off. Reopening it
		// turns them back on.
		Program.Click ("Line");
		Assert.False (Canvas.line.activeSelf);
		Assert.True (Canvas.overlayCanvas.GetComponent<UnityEngine.Canvas> ().enabled);
		Assert.All (Game.cams, c => Assert.False (c.activeSelf));

		Program.Click ("Line");
		Assert.True (Canvas.line.activeSelf);
		Assert.All (Game.cams, c => Assert.True (c.activeSelf));
	}

	[Fact]
	public void TheBookShowsARaceAndItsTexts ()
	{
		Program.Start ();

		// Opening the book hides the line and starts on the Human page.
		Program.Click ("Book");
		Assert.False (Canvas.line.activeSelf);
		Assert.Contains ("PageRace: Human | Human | Human | Human | Human", Screen);
		Assert.Contains ("PageClass: Warrior | Mage | Healer | Guardian | Hunter", Screen);

		// Race 1 fills the container with five units. The tests then open a unit, its spell, and
		// the race and class combo texts, and hide them again.
		Program.Click ("BookRace1");
		Assert.Equal (5, Canvas.bookContainer.childCount);
		Assert.Contains ("PagePrice: 2 | 4 | 1 | 3 | 5", Screen);
		Program.Click ("BookChar0");
		Assert.Contains ("Hp: 110", Screen);
		Program.Click ("BookSpell0");
		Assert.Contains ("BookText: Every third attack stuns the target for 2 seconds.", Screen);
		Program.Click ("BookRaceCombo0");
		Assert.Contains ("BookText: 2 Elves", Screen);
		Program.Click ("BookClass0");
		Assert.Contains ("BookText: 2 Warriors", Screen);
		Program.Click ("HideBookPopup0");
		Program.Click ("HideBookChar0");
		Assert.DoesNotContain ("BookText", Screen);
		Assert.DoesNotContain ("Hp:", Screen);

		// A second Book click shows the line again and empties the container.
		Program.Click ("Book");
		Assert.True (Canvas.line.activeSelf);
		Assert.Equal (0, Canvas.bookContainer.childCount);
	}

	[Fact]
	public void LanguageSwitchesTheTexts ()
	{
		Program.Start ();
		Game.silverCoins = 0;

		// The language button switches between de and en, and later messages come in the new
		// language.
		Program.Click ("Language");
		Assert.Contains ("LanguageCode: de", Screen);
		Program.Click ("Buy0");
		Assert.Equal ("Nicht genug Silber", Message);

		Program.Click ("Language");
		Assert.Contains ("LanguageCode: en", Screen);
	}
}
