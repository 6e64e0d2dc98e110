/*
 * Plain serializable records that GameScene fills. Each pairs a race or class with a unit list, an
 * icon or a colour, or holds one world's colours and obstacles root. Code finds an entry by
 * comparing mainRace or mainClass, not by its index, as ComboBuffController does for the buff
 * lists.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Units of one id and tier on the player's half; three of them merge.
/// </summary>
[System.Serializable]
public class MergeUtility
{
	public List<GameObject> merge = new List<GameObject> ();
}

[System.Serializable]
public class ClassBuff
{
	public CharController.Class mainClass;
	public List<CharController> myChars = new List<CharController> ();
}

[System.Serializable]
public class RaceBuff
{
	public CharController.Race mainRace;
	public List<CharController> myChars = new List<CharController> ();
}

[System.Serializable]
public class World
{
	public Color terrainColor;
	public Color whiteCellColor;
	public Color blackCellColor;
	public GameObject obstacles;
}

[System.Serializable]
public class ClassIcons
{
	public CharController.Class mainClass;
	public Sprite mainIcon;
}

[System.Serializable]
public class RaceIcons
{
	public CharController.Race mainRace;
	public Sprite mainIcon;
}

[System.Serializable]
public class ClassColors
{
	public CharController.Class mainClass;
	public Color mainColor;
}

[System.Serializable]
public class RaceColors
{
	public CharController.Race mainRace;
	public Color mainColor;
}
