using UnityEngine;

/// <summary>
/// A bench (fence) or board cell and the unit standing on it. GameController numbers the cells:
/// bench 0-7, board from 8.
/// </summary>
public class CellController : MonoBehaviour
{
	public int id;
	public GameObject insideCharacter;
	public bool fence;
	public bool boardCantBuild;
}
