using UnityEngine;

public class Weapon : MonoBehaviour
{
	// aims at the target, which takes the damage
	public void FireTo(Player target)
	{
		transform.LookAt(target.model);
		target.TakeDamage();
	}

	// lowers the weapon
	public void Deactivate()
	{
		transform.localRotation = Quaternion.Euler(Vector3.zero);
	}
}
