/*
 * Checks the combo panel and the buffs it grants. Program.Start restores a saved board. The Screen
 * then lists each race and class once, with its unit count over two. After Play, the buffs show on
 * the units' armor, magic multiplier and damage.
 */
using UnityEngine;
using Xunit;
using Race = CharController.Race;
using Class = CharController.Class;

public class ComboTests : GameTest
{
	[Fact]
	public void CombosCountTheirUnitsAndBuffThemAtBattleStart ()
	{
		Save (8, Race.Human, Class.Warrior);
		Save (9, Race.Human, Class.Mage);
		Save (10, Race.Elf, Class.Mage);
		Program.Start ();

		// Entries appear in first-seen order, and each count is taken over the units that share
		// it.
		Assert.Contains ("ComboName: Human | Warrior | Mage | Elf", Screen);
		Assert.Contains ("ComboCount: 2/2 | 1/2 | 2/2 | 1/2", Screen);
		Assert.True (Canvas.startButton.interactable);

		Program.Click ("Play");
		// Buffs are applied at battle start, so the stats are read only after 1.2 seconds of play.
		Program.Wait (1.2f);

		Assert.Equal (5, Unit (8).armor);
		Assert.Equal (1, Unit (8).magicDamageMultiplicator);
		Assert.Equal (3, Unit (9).armor);
		Assert.Equal (1.5f, Unit (9).magicDamageMultiplicator);
		Assert.Equal (1, Unit (10).armor);
		Assert.Equal (24, Unit (10).damage);
	}

	[Fact]
	public void ARaceAndAClassNeverShareAnEntry ()
	{
		Save (8, Race.Human, Class.Warrior);
		Program.Start ();

		// One HumanWarrior gives two entries, one for its race and one for its class.
		Assert.Equal (2, Canvas.buffContainer.Count);
		Assert.Contains ("ComboName: Human | Warrior", Screen);
	}
}
