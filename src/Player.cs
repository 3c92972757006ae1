/*
 * Runs one duelist in a quick-draw round. Each LateUpdate polls GameController.shootStatus: a
 * touch reported by TouchDown becomes a timed shot after Bang, or a false start before it. AI
 * players may false-start at random during Steady, or shoot after the delay from GetAiShootTime.
 * SetAnimState pairs Animator states with weapon and prop visibility, and the lives count picks
 * the ready animation and the die sound. Ready must run before each round to rearm canShoot and
 * clear the last result. TakeDamage only sets a flag, which TakeDamageCheck later consumes to play
 * the hit effects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using CaldaRen;

public class Player : MonoBehaviour
{
	public string NameIDE;
	public InputHelper.InputDeviceTypes inputDeviceType;
	public string inputTypeId;
	public Transform model;
	public int posNum;
	public List<Player> opponents;
	public bool canShoot;
	/// <summary>
	/// Reaction time measured from GameController.bangTime; it is zero after Ready until a shot is
	/// taken.
	/// </summary>
	public TimeSpan shootTime;
	public PlayerUI pUI;
	public bool isReady;
	public Texture2D avatarTex2D;
	public Texture2D avatarTex2D_half;
	public Color color;
	public bool isAI;
	public bool aiShoot;
	public bool falStart;
	public AudioClip[] dieSFX;
	public int points;
	public ParticleSystem appearPS;
	public AudioClip appearSFX;
	public ParticleSystem shieldPS;
	public AudioClip shieldSFX;
	public Transform uiHolder;
	public Transform primaryWeapon;
	public Transform secondaryWeapon;
	public Transform leftHandHolder;
	public Transform rightHandHolder;
	public Transform[] others;
	private AudioSource audioSource;
	/// <summary>
	/// Holds the touch moment, so a human's time comes from when TouchDown ran rather than from the
	/// later frame that processes it.
	/// </summary>
	private DateTime endShootTime;
	private Animator animator;
	public Rewired.Player RewiredPlayer;
	private bool isInIt;
	/// <summary>
	/// Pending hit, set by TakeDamage and cleared by TakeDamageCheck.
	/// </summary>
	private bool takeDamage;
	private bool isTouchDown;
	public int lives = 3;
	public bool isConnected = true;

	public bool isShooted { get; private set; }

	public bool IsInAction()
	{
		return false;
	}

	private void OnEnable()
	{
		InIt();
	}

	private void InIt()
	{
		// OnEnable and Activate both call InIt, so this guard keeps a second PlayerUI from being
		// created.
		if (isInIt) {
			return;
		}
		animator = model.GetComponent<Animator> ();
		audioSource = GetComponent<AudioSource> ();
		pUI = UIController.Instance.GetComponentInChildren<GamePlayUI> ().CreatePlayerUI(this);
		isInIt = true;
	}

	public void TouchDown(DateTime touchTime)
	{
		isTouchDown = true;
		endShootTime = touchTime;
		GameController.instance.HideInfoBox();
		Debug.Log("TouchDown");
	}

	private void LateUpdate()
	{
		CheckInput();
		// Cleared after CheckInput, so a touch counts for one frame only; a touch that arrives
		// while canShoot is false is dropped.
		if (isTouchDown) {
			isTouchDown = false;
		}
			// LateUpdate runs after the Animator, so this aim overrides the animated pose each
			// frame: each hand's grandparent looks at one opponent, then tilts back 90 degrees
			// about local X.
			if (animator.GetCurrentAnimatorStateInfo(1).IsName("HandsUp") && opponents.Count >= 2)
			{
				leftHandHolder.parent.parent.LookAt(opponents[0].model);
				leftHandHolder.parent.parent.localRotation = Quaternion.Euler(leftHandHolder.parent.parent.localRotation.eulerAngles - new Vector3(90f, 0f, 0f));
				rightHandHolder.parent.parent.LookAt(opponents[1].model);
				rightHandHolder.parent.parent.localRotation = Quaternion.Euler(rightHandHolder.parent.parent.localRotation.eulerAngles - new Vector3(90f, 0f, 0f));
			}
	}

	bool checkTouchDown()
	{
		return isTouchDown;
	}

	private void CheckInput()
	{
		if (GameController.instance.shootStatus == GameController.ShootStatus.Steady)
		{
			isReady = false;
		}
		// A touch while the status is Ready is ignored and keeps canShoot; in any other non-Bang
		// status it is a false start. Either branch clears canShoot, so only one touch is taken
		// per round.
		if (canShoot && checkTouchDown() && GameController.instance.shootStatus != GameController.ShootStatus.Ready)
		{
			if (GameController.instance.shootStatus == GameController.ShootStatus.Bang)
			{
				Shoot();
			}
			else
			{
				falStart = true;
				SetAnimState("FalStart");
			}
			canShoot = false;
		}
		// Range(0, 10000) excludes 10000, giving a 1 in 10000 chance per frame; at 60 frames a
		// second that is about one false start per 167 seconds of Steady.
		if (GameController.instance.shootStatus == GameController.ShootStatus.Steady && !aiShoot && isAI && !falStart && UnityEngine.Random.Range(0, 10000) == 777)
		{
			canShoot = false;
			falStart = true;
			SetAnimState("FalStart");
		}
		// aiShoot is set before Invoke, so the delayed Shoot is scheduled once per round.
		if (GameController.instance.shootStatus == GameController.ShootStatus.Bang && isAI && !aiShoot && !falStart)
		{
			aiShoot = true;
			Invoke("Shoot", GameController.instance.GetAiShootTime());
		}
	}

	private void Shoot()
	{
		canShoot = false;
		if (isAI) {
			// An AI has no touch time, so the moment the Invoke fires is used. Example: bang at
			// .000 and touch at .250 give a shootTime of 250 ms.
			endShootTime = DateTime.Now;
		}
		shootTime = endShootTime - GameController.instance.bangTime;
		SetAnimState("Shoot");
	}

	public Vector3 ModelHeadPosition()
	{
		return model.position + Vector3.up;
	}

	public void Ready()
	{
		isReady = true;
		isShooted = false;
		aiShoot = false;
		canShoot = true;
		falStart = false;
		shootTime = TimeSpan.FromMilliseconds(0);
		SetAnimState("Ready");
	}

	/// <summary>
	/// Passing false marks the player as hit without taking a life.
	/// </summary>
	public void TakeDamage(bool getLive = true)
	{
		if (getLive) {
			lives--;
		}
		isShooted = true;
		takeDamage = true;
	}

	public void Reset()
	{
		ShowWeapons(false);
		lives = 3;
		pUI.ResetLabel();
		pUI.UpdateLivesUI();
	}

	public void Activate()
	{
		InIt();
		transform.gameObject.SetActive(true);
		pUI.gameObject.SetActive(true);
		SetAnimState("Appear");
		appearPS.Play();
		audioSource.PlayOneShot(appearSFX);
	}

	public void SetNewPositionByRotation(Quaternion rotation)
	{
		// A Y difference over 10 degrees counts as a new seat. Euler Y lies in 0–360, so 355 and 5
		// differ by 350 here.
		if (Mathf.Abs(transform.localRotation.eulerAngles.y - rotation.eulerAngles.y) > 10f)
		{
			if (gameObject.activeInHierarchy)
			{
				// Coroutines only run on active objects, so an inactive player is rotated at once.
				StartCoroutine(ChangePosition(rotation));
			}
			else
			{
				transform.localRotation = rotation;
			}
		}
		else
		{
			ShowWeapons(false);
			if (animator.isInitialized)
			{
				animator.Play("Default", 1);
			}
		}
	}

	public void Disconnect()
	{
		isConnected = false;
		canShoot = false;
		falStart = true;
	}

	IEnumerator ChangePosition(Quaternion rotation)
	{
		animator.Play("Disappear");
		// Waits one frame so the Animator has entered Disappear before the loop tests it; the loop
		// then runs until the clip ends or the state changes.
		yield return null;
		while (animator.GetCurrentAnimatorStateInfo(0).IsName("Disappear") && animator.GetCurrentAnimatorStateInfo(0).normalizedTime < 1f)
		{
			yield return null;
		}
		transform.localRotation = rotation;
		pUI.AttachToPlayer(false);
		SetAnimState("Reset");
		// Appear is played a frame after Reset, once the Default pose has applied.
		yield return null;
		SetAnimState("Appear");
	}

	public void Deactivate()
	{
		Deactivate(true);
	}

	public void Deactivate(bool placeToCoffin)
	{
		if (isInIt)
		{
			SetAnimState("Reset");
			transform.gameObject.SetActive(false);
			pUI.gameObject.SetActive(false);
			if (placeToCoffin)
			{
				GameController.instance.arena.PlaceBodyToCoffin(NameIDE);
			}
		}
	}

	public static void ResetAnimator(Animator anim)
	{
		// Plays Default on the base layer and on layer 1, then Update(0) applies the pose at once
		// without advancing time.
		anim.Play("Default");
		anim.Play("Default", 1);
		anim.Update(0f);
	}

	private void SetAnimState(string state)
	{
		switch (state)
		{
		case "Reset":
			ShowWeapons(false);
			ShowOthers(lives > 1);
			ResetAnimator(animator);
			break;
		case "Appear":
			ShowWeapons(false);
			ShowOthers(lives > 1);
			animator.Play("Appear");
			break;
		case "Ready":
			ShowWeapons(false);
			AttachWeaponToHand();
			// At 3 lives this plays Ready; at 2 or fewer it updates the extras and plays
			// ReadyLoop_1.
			if (lives > 2)
			{
				animator.Play("Ready");
			}
			else
			{
				ShowOthers(lives > 1);
				animator.Play("ReadyLoop_1");
			}
			break;
		case "Shoot":
			pUI.ShowTimeLabel();
			ShowWeapons();
			animator.Play("HandUp");
			break;
		case "FalStart":
			pUI.ShowFaultLabel();
			ShowWeapons();
			animator.Play("HandUp");
			break;
		case "Win":
			break;
		}
	}

	void ShowOthers(bool isVisible)
	{
		foreach (Transform other in others)
		{
			other.gameObject.SetActive(isVisible);
		}
	}

	public void HideOther()
	{
		ShowOthers(false);
	}

	public bool TakeDamageCheck() {
		if (takeDamage) {
			takeDamage = false;
			// Indexed by remaining lives: after a hit that leaves 2, dieSFX[2] plays only if the
			// array has at least three clips.
			if (dieSFX.Length > lives) {
				AudioClip audioClip = dieSFX[lives];
				if (audioClip != null) {
					audioSource.PlayOneShot(audioClip);
				}
			}
			animator.SetInteger("lives", lives);
			animator.Play("TakeDamage");
			pUI.UpdateLivesUI();
			return true;
		}
		// Always false at this point.
		return takeDamage;
	}

	private void AttachWeaponToHand()
	{
		// Both weapons are moved back to the body first, detaching them from whichever hand held
		// them before.
		primaryWeapon.SetParent(transform, false);
		secondaryWeapon.SetParent(transform, false);
		animator.SetBool("rightHand", false);
		animator.SetBool("leftHand", false);
		leftHandHolder.localRotation = Quaternion.Euler(Vector3.zero);
		rightHandHolder.localRotation = Quaternion.Euler(Vector3.zero);
		// Facing Y under 180 puts the primary weapon in the right hand, otherwise the left. The
		// secondary goes to the other hand only with more than one opponent, and the hand bools
		// record which hands hold a weapon.
		if (transform.rotation.eulerAngles.y < 180f) {
			primaryWeapon.SetParent(rightHandHolder, false);
			animator.SetBool("rightHand", true);
			if (opponents.Count > 1) {
				secondaryWeapon.SetParent(leftHandHolder, false);
				animator.SetBool("leftHand", true);
			}
		} else {
			primaryWeapon.SetParent(leftHandHolder, false);
			animator.SetBool("leftHand", true);
			if (opponents.Count > 1) {
				secondaryWeapon.SetParent(rightHandHolder, false);
				animator.SetBool("rightHand", true);
			}
		}
	}

	public void StartPointingWeaponsToTarget()
	{
		StartCoroutine("PointWeaponsToTarget");
	}

	private IEnumerator PointWeaponsToTarget()
	{
		// Waits for HandsUp on layer 1 to finish or be left before firing.
		while (animator.GetCurrentAnimatorStateInfo(1).IsName("HandsUp") && animator.GetCurrentAnimatorStateInfo(1).normalizedTime < 1f)
		{
			yield return null;
		}
		WeaponFire ();
	}

	public void WeaponFire()
	{
		if (falStart) {
			return;
		}
		// With one opponent, the first Weapon under the player fires. With two, each hand fires at
		// one opponent. Any other count fires nothing.
		if (opponents.Count == 1)
		{
			transform.GetComponentInChildren<Weapon>().FireTo(opponents[0]);
		}
		if (opponents.Count == 2)
		{
			leftHandHolder.GetComponentInChildren<Weapon>().FireTo(opponents[0]);
			rightHandHolder.GetComponentInChildren<Weapon>().FireTo(opponents[1]);
		}
	}

	private void ShowWeapons(bool active = true)
	{
		if (!active)
		{
			// The inactive-inclusive lookup finds the Weapon even when it is hidden, so Deactivate
			// runs before it is switched off.
			primaryWeapon.GetComponentInChildren<Weapon>(true).Deactivate();
		}
		primaryWeapon.gameObject.SetActive(active);
		// The secondary weapon is toggled only when both hand bools are set, meaning
		// AttachWeaponToHand gave out two weapons.
		if (animator != null && animator.isInitialized && animator.GetBool("leftHand") && animator.GetBool("rightHand"))
		{
			if (!active)
			{
				secondaryWeapon.GetComponentInChildren<Weapon>(true).Deactivate();
			}
			secondaryWeapon.gameObject.SetActive(active);
		}
	}

	private void OnDestroy()
	{
		if (pUI != null) {
			// The UI made in InIt goes with this player.
			Destroy (pUI.gameObject);
		}
	}

	public void Win()
	{
		SetAnimState("Win");
	}

	public void Shield()
	{
		audioSource.PlayOneShot(shieldSFX);
		shieldPS.playbackSpeed = 3f;
		shieldPS.Play();
	}
}
