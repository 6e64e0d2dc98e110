/*
 * Drives battles through the running scene. Some tests play whole rounds from saved boards with
 * Play and FightToTheEnd. The others build a small fight by hand: Fighter spawns units, GetTarget
 * aims each one, and Act advances time and calls Moving. Those hand-built fights need StartFight
 * to run first, because Fighter adds units to the lists of the GameController that Program.Start
 * builds. Each unit also needs GetTarget before Act. Assertions read unit fields, hp bars and the
 * Screen text shown on the overlay.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using Race = CharController.Race;
using Class = CharController.Class;

public class BattleTests : GameTest
{
	/// <summary>
	/// A unit of that kind on the board at (x, z), in its side's list, as PlayDelay would place it.
	/// </summary>
	static CharController Fighter (Race race, Class unitClass, float x, float z, bool mine)
	{
		// The prefab index is five per race plus the class, which is the number Save stores minus
		// one.
		GameObject prefab = Game.characterList [(int)race * 5 + (int)unitClass];
		// A unit standing on a board cell sits at 1.15 high; the move test in RoundTests checks
		// the same height.
		CharController unit = Object.Instantiate (prefab, new Vector3 (x, 1.15f, z), Quaternion.identity).GetComponent<CharController> ();
		unit.isMine = mine;
		(mine ? Game.myCharsOnBoard : Game.enemyBoard).Add (unit.gameObject);
		return unit;
	}

	/// <summary>
	/// With the line closed, so that the overlay shows the hp bars and clouds.
	/// </summary>
	static void StartFight ()
	{
		Program.Start ();
		// This click closes the line; the line test in RoundTests shows that closing it enables
		// the overlay canvas and turns the cameras off.
		Program.Click ("Line");
	}

	static void Act (params CharController [] units)
	{
		// Each Act advances 1.1 seconds before the given units move, so several Acts add up, for
		// example three make 3.3 seconds.
		Program.Wait (1.1f);
		foreach (CharController unit in units)
			unit.Moving ();
	}

	[Fact]
	public void AStrongBoardWinsTheNextRound ()
	{
		// A tier two guardian and a tier two hunter on board cells 8 and 9 make the board strong
		// enough to win level 1.
		Save (8, Race.Orc, Class.Guardian, 2);
		Save (9, Race.Elf, Class.Hunter, 2);
		Program.Start ();
		Program.Click ("Line");

		// Click returns whether the press went through; the empty-board test expects false here.
		Assert.True (Program.Click ("Play"));
		// Two seconds is long enough for the enemy board to spawn and for its hp bars to show on
		// the overlay.
		Program.Wait (2);
		Assert.True (Game.started);
		Assert.NotEmpty (Game.enemyBoard);
		Assert.Contains ("EnemyHpBar", Screen);
		FightToTheEnd ();

		// Winning raises level 1 to 2, leaves 5 silver, keeps each unit on its cell with its tier,
		// and clears the enemy board.
		Assert.Equal (2, Game.level);
		Assert.Equal (5, Game.silverCoins);
		Assert.Equal ("OrcGuardian", Cell (8).insideCharacter.name);
		Assert.Equal (2, Unit (9).merge);
		Assert.Empty (Game.enemyBoard);
	}

	[Fact]
	public void TheEnemyMirrorsAMergedUnitOnce ()
	{
		// Level and CurrLevel are both set to 2 before the start.
		PlayerPrefs.SetInt ("Level", 2);
		PlayerPrefs.SetInt ("CurrLevel", 2);
		Save (8, Race.Human, Class.Warrior, 1);
		Save (9, Race.Elf, Class.Healer);
		Save (10, Race.Orc, Class.Hunter);
		Program.Start ();
		Program.Click ("Line");

		Program.Click ("Play");
		Program.Wait (2);

		// Three player units on the board face three enemies, and only one enemy copies the single
		// tier-one unit.
		Assert.Equal (3, Game.enemyBoard.Count);
		Assert.Single (Game.enemyBoard, e => e.GetComponent<CharController> ().merge == 1);
	}

	[Fact]
	public void AWeakBoardLosesTheRun ()
	{
		// At level 9, a lone healer cannot win.
		PlayerPrefs.SetInt ("Level", 9);
		Save (8, Race.Elf, Class.Healer);
		Program.Start ();

		Program.Click ("Play");
		FightToTheEnd ();

		// Losing sends the level back to 1 and pays 9 gold. CurrLevel keeps the 9 that was
		// reached, and the board is cleared.
		Assert.Equal (1, Game.level);
		Assert.Equal (9, Game.goldCoins);
		Assert.Equal (9, PlayerPrefs.GetInt ("CurrLevel"));
		Assert.Null (Cell (8).insideCharacter);
	}

	[Fact]
	public void PlayIsRefusedWithAnEmptyBoard ()
	{
		Program.Start ();

		// With no unit on the board, the start button is not interactable, the click is refused
		// and the battle flag stays false.
		Assert.False (Canvas.startButton.interactable);
		Assert.False (Program.Click ("Play"));
		Assert.False (Game.startedend);
	}

	[Fact]
	public void AMageStrikesTheNearestLivingEnemyThroughArmor ()
	{
		StartFight ();
		CharController mage = Fighter (Race.Human, Class.Mage, 0, 0, true);
		// A range of 10 reaches all three enemies at z 4 to 6. One attack per ability makes the
		// first attack the magic strike.
		mage.attackRange = 10;
		mage.attacksPerAbility = 1;
		CharController near = Fighter (Race.Orc, Class.Hunter, 0, 4, false);
		CharController next = Fighter (Race.Orc, Class.Guardian, 0, 5, false);
		CharController far = Fighter (Race.Orc, Class.Warrior, 0, 6, false);
		// Killing the nearest enemy beforehand checks that targeting skips dead units and picks
		// the one at z 5.
		near.dead = true;
		next.hp = 15;
		mage.GetTarget ();
		next.GetTarget ();
		far.GetTarget ();

		Act (mage);
		Program.Wait (0.1f);
		Assert.True (next.dead);
		// Hp 15 minus the strike's 20 gives -5, since the magic strike ignores armor.
		Assert.Equal (-5, next.hp);
		// A unit that dies loses its hp bar, while living targets keep theirs.
		Assert.DoesNotContain (Object.FindObjectsOfType<HpBarController> (), b => b.target == next);
		Assert.Contains (Object.FindObjectsOfType<HpBarController> (), b => b.target == far);

		// The mage's second strike goes to the last living enemy. The dead unit is acted too, and
		// its position shows that it stays where it died.
		Act (mage, next);
		Assert.Equal (130, far.hp);
		Assert.Equal (new Vector3 (0, 1.15f, 5), next.transform.position);
		Assert.Contains ("Cloud: 20 | 20", Screen);
	}

	[Fact]
	public void ArmorTakesOffDamageButNeverBelowZero ()
	{
		StartFight ();
		CharController hunter = Fighter (Race.Orc, Class.Hunter, 0, 0, true);
		// One hundred attacks per ability means that none of the ten Acts below triggers the
		// ability, so only plain damage is measured.
		hunter.attacksPerAbility = 100;
		CharController guardian = Fighter (Race.Human, Class.Guardian, 0, 3, false);
		guardian.armor = 30;
		hunter.GetTarget ();

		for (int i = 0; i < 10; i++)
			Act (hunter);

		// Armor 30 absorbs every hit, so hp stays at 220 and the cloud reads miss!
		Assert.Equal (220, guardian.hp);
		Assert.Contains ("miss!", Screen);

		guardian.armor = 4;
		Act (hunter);
		// With armor 4, one Act may remove 0, 10 or 24 hp.
		Assert.Contains (220 - guardian.hp, new float [] { 0, 10, 24 });
	}

	[Fact]
	public void AStunnedUnitSkipsItsTurns ()
	{
		StartFight ();
		CharController warrior = Fighter (Race.Orc, Class.Warrior, 0, 0, true);
		// With one attack per ability, the warrior's first hit is the stunning one.
		warrior.attacksPerAbility = 1;
		CharController enemy = Fighter (Race.Human, Class.Warrior, 0, 1, false);
		warrior.GetTarget ();
		enemy.GetTarget ();

		Act (warrior);
		// The enemy's Act 1.1 seconds later falls inside the two-second stun that the book text
		// describes, so the warrior keeps 150 hp and the enemy carries one StunEffect child.
		Act (enemy);
		Assert.Equal (150, warrior.hp);
		Assert.Single (enemy.transform.Cast<Transform> (), t => t.name == "StunEffect");

		// Two more Acts take the clock to 3.3 seconds, past the stun, and the enemy hits back.
		Act (enemy);
		Act (enemy);
		Assert.True (warrior.hp < 150);
	}

	[Fact]
	public void AHealerHealsTheAllyWithTheLeastHp ()
	{
		StartFight ();
		CharController healer = Fighter (Race.Elf, Class.Healer, 0, 0, true);
		healer.attacksPerAbility = 1;
		CharController hurt = Fighter (Race.Human, Class.Warrior, 1, 0, true);
		CharController other = Fighter (Race.Orc, Class.Warrior, 2, 0, true);
		// An enemy on the board gives the healer a fight to act in.
		Fighter (Race.Human, Class.Guardian, 0, 3, false);
		hurt.hp = 30;
		other.hp = 40;
		healer.GetTarget ();

		Act (healer);

		// The healer picks the ally with the least hp: 30 rises by 12 to 42, and the ally at 40 is
		// untouched.
		Assert.Equal (42, hurt.hp);
		Assert.Equal (40, other.hp);
		Assert.Contains ("Cloud: 12", Screen);
	}
}
