/*
 * Tracks one combo entry. Each GetParameters call counts one more unit and takes the race or
 * class, icon, translated title, colour and "count/needed" text from that unit. Buff, called
 * later, looks up the matching unit list in GameController's classBuffs or raceBuffs and raises
 * one stat of every unit in it once the count reaches unitsNeeded. Each Buff call adds the bonus
 * again.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One panel entry for a race or a class on the player's half: counts its units and, at battle
/// start, gives them the combo's bonus once enough of them stand on the board.
/// </summary>
public class ComboBuffController : MonoBehaviour
{
	public bool thisClassBuff;
	public CharController.Race raceBuff;
	public CharController.Class classBuff;
	public int unitsNeeded = 2;

	public Image icon;
	public Text title;
	public Text count;

	/// <summary>
	/// Counts GetParameters calls; nothing in this class lowers it.
	/// </summary>
	int units;
	GameController gameController;

	public void GetParameters (CharController character, bool isClass)
	{
		gameController = FindObjectOfType<GameController> ();
		CanvasController canvasController = gameController.canvasController;

		thisClassBuff = isClass;
		units++;

		if (isClass) {
			classBuff = character.characterClass;
			icon.sprite = canvasController.GetClassIcon (classBuff);
			title.text = I2.Loc.LocalizationManager.GetTranslation (classBuff.ToString ());

			for (int i = 0; i < canvasController.classColors.Length; i++) {
				if (canvasController.classColors [i].mainClass == classBuff) {
					title.color = canvasController.classColors [i].mainColor;
					break;
				}
			}
		} else {
			raceBuff = character.characterRace;
			icon.sprite = canvasController.GetRaceIcon (raceBuff);
			title.text = I2.Loc.LocalizationManager.GetTranslation (raceBuff.ToString ());

			for (int i = 0; i < canvasController.raceColors.Length; i++) {
				if (canvasController.raceColors [i].mainRace == raceBuff) {
					title.color = canvasController.raceColors [i].mainColor;
					break;
				}
			}
		}

		// With the default unitsNeeded of 2, the second call shows "2/2".
		count.text = units + "/" + unitsNeeded;
	}

	/// <summary>
	/// One stat a combo, as its Combo text in Localization.csv says.
	/// </summary>
	public void Buff ()
	{
		// A fresh entry has units 0, so this also returns before gameController, which only
		// GetParameters sets, is used.
		if (units < unitsNeeded) {
			return;
		}

		List<CharController> chars = new List<CharController> ();

		if (thisClassBuff) {
			for (int i = 0; i < gameController.classBuffs.Length; i++) {
				if (gameController.classBuffs [i].mainClass == classBuff) {
					chars = gameController.classBuffs [i].myChars;
				}
			}
		} else {
			for (int i = 0; i < gameController.raceBuffs.Length; i++) {
				if (gameController.raceBuffs [i].mainRace == raceBuff) {
					chars = gameController.raceBuffs [i].myChars;
				}
			}
		}

		for (int i = 0; i < chars.Count; i++) {
			if (thisClassBuff) {
				switch (classBuff) {
				case CharController.Class.Warrior:
					chars [i].armor += 2;
					break;
				case CharController.Class.Mage:
				// Mage and Healer share the +0.5 multiplier, which CharController applies to a
				// Mage's ability hit and to a Healer's heal.
				case CharController.Class.Healer:
					chars [i].magicDamageMultiplicator += 0.5f;
					break;
				case CharController.Class.Guardian:
					chars [i].hp += 100;
					break;
				case CharController.Class.Hunter:
					chars [i].damage += 5;
					break;
				}
			} else {
				switch (raceBuff) {
				case CharController.Race.Human:
					chars [i].armor += 2;
					break;
				case CharController.Race.Elf:
					chars [i].damage += 5;
					break;
				case CharController.Race.Orc:
					chars [i].hp += 50;
					break;
				}
			}
		}
	}
}
