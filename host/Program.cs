// The host's part of the engine: registers and loads the "Game" scene, runs frames, and turns the action
// lines read from standard input into clicks, pointer moves and waits, printing the screen after each.
using System;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class Program
{
	public const float ShortWhile = 0.5f;

	public static void Main ()
	{
		Start ();
		Console.Write (Screen ());
		string line;
		while ((line = Console.ReadLine ()) != null) {
			string [] words = line.Trim ().Split (' ', StringSplitOptions.RemoveEmptyEntries);
			if (words.Length < 2)
				continue;
			Console.WriteLine ("> " + line.Trim ());
			if (words [0] == "click" && !Click (words [1]))
				Console.WriteLine ("(no clickable button " + words [1] + ")");
			else if (words [0] == "press")
				Press (int.Parse (words [1]));
			else if (words [0] == "release")
				Release (words [1] == "off" ? -1 : int.Parse (words [1]));
			else if (words [0] == "wait") {
				// A long wait shows the screen every two seconds while it changes.
				string last = "";
				float seconds = float.Parse (words [1]);
				for (; seconds > 2; seconds -= 2) {
					Wait (2);
					string screen = Screen ();
					string shown = screen.Substring (screen.IndexOf ('\n'));
					if (shown != last)
						Console.Write (screen);
					last = shown;
				}
				Wait (seconds);
			}
			Console.Write (Screen ());
		}
	}

	public static void Start ()
	{
		Engine.scenes ["Game"] = GameScene.Build;
		SceneManager.LoadScene ("Game");
		Wait (2.5f);
	}

	public static void Wait (float seconds)
	{
		for (float t = 0; t < seconds - 0.001f; t += Time.deltaTime)
			Engine.Frame ();
	}

	/// <summary>
	/// As Unity's event system would: only an active, interactable button with no CanvasGroup
	/// above it that blocks raycasts off.
	/// </summary>
	public static bool Click (string name)
	{
		Button button = UnityEngine.Object.FindObjectsOfType<Button> ().FirstOrDefault (b => b.name == name);
		if (button == null || !button.interactable || Above (button.transform).Any (t => t.GetComponent<CanvasGroup> () && !t.GetComponent<CanvasGroup> ().blocksRaycasts))
			return false;
		button.onClick.Invoke ();
		Wait (ShortWhile);
		return true;
	}

	public static void Press (int cellId)
	{
		Pointer (cellId, true);
	}

	public static void Release (int cellId)
	{
		Pointer (cellId, false);
	}

	/// <summary>
	/// Puts the pointer over the cell with that id, or away from every cell for -1, and presses or
	/// releases the button.
	/// </summary>
	static void Pointer (int cellId, bool down)
	{
		CellController cell = UnityEngine.Object.FindObjectsOfType<CellController> ().FirstOrDefault (c => c.id == cellId);
		Input.mousePosition = cell ? Camera.main.WorldToScreenPoint (cell.transform.position) : new Vector3 (-50, -50, 0);
		Input.SetMouseButton (down);
		Wait (ShortWhile);
	}

	static Transform [] Above (Transform t)
	{
		return t ? Above (t.parent).Append (t).ToArray () : new Transform [0];
	}

	static bool Visible (Transform t)
	{
		return Above (t).All (a => a.localScale.y != 0 && (!a.GetComponent<CanvasGroup> () || a.GetComponent<CanvasGroup> ().alpha > 0) && (!a.GetComponent<Canvas> () || a.GetComponent<Canvas> ().enabled));
	}

	/// <summary>
	/// Each visible Text (texts of one name on one line), each cell that holds a unit and each hp bar.
	/// </summary>
	public static string Screen ()
	{
		StringBuilder screen = new StringBuilder ("--- " + Time.time.ToString ("0.0") + " s\n");
		foreach (IGrouping<string, Text> texts in UnityEngine.Object.FindObjectsOfType<Text> ().Where (t => t.text != "" && Visible (t.transform)).GroupBy (t => t.name))
			screen.AppendLine (texts.Key + ": " + string.Join (" | ", texts.Select (t => t.text)));
		foreach (CellController cell in UnityEngine.Object.FindObjectsOfType<CellController> ().Where (c => c.insideCharacter))
			screen.AppendLine ("cell " + cell.id + ": " + cell.insideCharacter.name + " tier " + cell.insideCharacter.GetComponent<CharController> ().merge + (cell.insideCharacter.GetComponent<CharController> ().dead ? " dead" : ""));
		foreach (HpBarController bar in UnityEngine.Object.FindObjectsOfType<HpBarController> ())
			screen.AppendLine (bar.name + " " + bar.target.name + ": " + bar.target.hp);
		return screen.ToString ();
	}
}
