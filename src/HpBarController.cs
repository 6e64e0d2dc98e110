using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Keeps its bar over the target and fills it with the target's hp against the hp it had when the
/// bar was shown.
/// </summary>
public class HpBarController : MonoBehaviour
{
	public CharController target;
	public Image fill;

	float maxHp;

	void Start ()
	{
		maxHp = target.hp;
	}

	void Update ()
	{
		transform.position = Camera.main.WorldToScreenPoint (target.transform.position);
		fill.fillAmount = Mathf.Clamp (target.hp / maxHp, 0f, 1f);
	}
}
