using System;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior (DisableTestParallelization = true)]

/// <summary>
/// Each test starts from empty saved prefs, English and a fixed random seed, and drives the scene
/// as GameScene builds it through the host's own actions.
/// </summary>
public abstract class GameTest
{
	protected GameTest ()
	{
		PlayerPrefs.DeleteAll ();
		I2.Loc.LocalizationManager.CurrentLanguageCode = "en";
		UnityEngine.Random.InitState (7);
	}

	protected static GameController Game { get { return UnityEngine.Object.FindObjectOfType<GameController> (); } }

	protected static CanvasController Canvas { get { return Game.canvasController; } }

	protected static string Screen { get { return Program.Screen (); } }

	protected static string Message { get { return Canvas.message.GetComponentInChildren<UnityEngine.UI.Text> ().text; } }

	protected static CellController Cell (int id)
	{
		return Game.fence.Concat (Game.board).First (c => c.id == id);
	}

	protected static CharController Unit (int cellId)
	{
		return Cell (cellId).insideCharacter.GetComponent<CharController> ();
	}

	/// <summary>
	/// Saves a unit on a cell as the game does, for the next start to restore.
	/// </summary>
	protected static void Save (int cellId, CharController.Race race, CharController.Class unitClass, int tier = 0)
	{
		PlayerPrefs.SetInt ("Cell" + cellId, (int)race * 5 + (int)unitClass + 1);
		PlayerPrefs.SetInt ("CellMerge" + cellId, tier);
	}

	protected static void Drag (int from, int to)
	{
		Program.Press (from);
		Program.Release (to);
	}

	/// <summary>
	/// Runs the game until the battle's round has ended and the next scene has been built.
	/// </summary>
	protected static void FightToTheEnd ()
	{
		GameController game = Game;
		for (int i = 0; i < 300 && !game.ended; i++)
			Program.Wait (1);
		Assert.True (game.ended);
		Program.Wait (4.5f);
	}
}
