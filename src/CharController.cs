using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// One unit: its stats, and in battle its target, its steps, its attacks and its class ability.
/// </summary>
public class CharController : MonoBehaviour
{
	public enum Race { Human, Elf, Orc }

	public enum Class { Warrior, Mage, Healer, Guardian, Hunter }

	public int id;
	public int price;
	public int merge;
	public bool merger;
	public int enemyMerge;
	public bool isMine;
	public bool dead;
	public float hp;
	public float armor;
	public float damage;
	public float attackRange;
	public float magicDamageMultiplicator = 1;
	public Sprite skillIcon;
	public Race characterRace;
	public Class characterClass;

	public float speed = 4;
	public float attackDelay = 1;
	public int attacksPerAbility = 3;
	public float stunTime = 2;

	GameController gameController;
	CharController target;
	bool hpBarShown;
	float nextAttack;
	float stunnedUntil;
	int attacks;

	/// <summary>
	/// Picks the nearest living unit of the other side. The first time in a battle it also shows
	/// this unit's hp bar, and the first attack waits one delay.
	/// </summary>
	public void GetTarget ()
	{
		if (gameController == null) {
			gameController = FindObjectOfType<GameController> ();
		}

		if (!hpBarShown) {
			hpBarShown = true;
			nextAttack = Time.time + attackDelay;
			gameController.canvasController.ShowHpBar (this, !isMine);
		}

		target = null;

		List<GameObject> enemies = isMine ? gameController.enemyBoard : gameController.myCharsOnBoard;

		for (int i = 0; i < enemies.Count; i++) {
			CharController enemy = enemies [i].GetComponent<CharController> ();

			if (!enemy.dead && (target == null || Vector3.Distance (transform.position, enemy.transform.position) < Vector3.Distance (transform.position, target.transform.position))) {
				target = enemy;
			}
		}
	}

	public void Moving ()
	{
		if (dead || gameController.ended) {
			return;
		}

		if (target == null || target.dead) {
			GetTarget ();

			// A living unit without a living enemy: its side has won.
			if (target == null) {
				EndRound ();
				return;
			}
		}

		if (Time.time < stunnedUntil) {
			return;
		}

		if (Vector3.Distance (transform.position, target.transform.position) > attackRange) {
			transform.position = Vector3.MoveTowards (transform.position, target.transform.position, speed * Time.deltaTime);
			return;
		}

		if (Time.time < nextAttack) {
			return;
		}

		nextAttack = Time.time + attackDelay;
		attacks++;

		if (attacks % attacksPerAbility == 0) {
			CastAbility ();
		} else {
			Attack ();
		}
	}

	/// <summary>
	/// One roll in ten misses and one is critical (double damage); armor is taken off, never below 0.
	/// </summary>
	void Attack ()
	{
		int roll = Random.Range (0, 10);

		float dealt = damage;

		if (roll == 0) {
			dealt = 0;
		} else if (roll == 1) {
			dealt = damage * 2;
		}

		Hit (target, Mathf.Max (dealt - target.armor, 0), roll == 1);
	}

	void CastAbility ()
	{
		switch (characterClass) {
		case Class.Warrior:
			Instantiate (gameController.stunEffect, target.transform.position + Vector3.up, Quaternion.identity, target.transform);
			target.stunnedUntil = Time.time + stunTime;
			Attack ();
			break;
		case Class.Mage:
			Hit (target, damage * magicDamageMultiplicator, false);
			break;
		case Class.Healer:
			CharController weakest = this;
			List<GameObject> allies = isMine ? gameController.myCharsOnBoard : gameController.enemyBoard;

			for (int i = 0; i < allies.Count; i++) {
				CharController ally = allies [i].GetComponent<CharController> ();

				if (!ally.dead && ally.hp < weakest.hp) {
					weakest = ally;
				}
			}

			weakest.hp += damage * magicDamageMultiplicator;
			gameController.canvasController.ShowHealCloud (weakest.transform.position, damage * magicDamageMultiplicator);
			break;
		case Class.Guardian:
			armor += magicDamageMultiplicator;
			Attack ();
			break;
		case Class.Hunter:
			Attack ();
			Attack ();
			break;
		}
	}

	void Hit (CharController enemy, float dealt, bool critical)
	{
		if (enemy.dead) {
			return;
		}

		enemy.hp -= dealt;

		gameController.canvasController.ShowDamageCloud (enemy.transform.position, critical, dealt, enemy.isMine);

		if (enemy.hp <= 0) {
			enemy.dead = true;

			gameController.canvasController.HideHpBar (enemy);
		}
	}

	/// <summary>
	/// The round ends once. A win saves the next round and 3 more silver, then reloads the scene,
	/// which restores the saved board; a loss ends the run as Restart does.
	/// </summary>
	void EndRound ()
	{
		gameController.started = false;
		gameController.ended = true;

		if (isMine) {
			PlayerPrefs.SetInt ("Level", gameController.level + 1);

			gameController.silverCoins += 3;
			gameController.canvasController.UpdateMoney ();
		}

		gameController.StartCoroutine (EndDelay (isMine));
	}

	IEnumerator EndDelay (bool won)
	{
		yield return new WaitForSeconds (2);

		if (won) {
			SceneManager.LoadScene ("Game");
		} else {
			gameController.canvasController.OnRestartButton ();
		}
	}
}
