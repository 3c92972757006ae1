using UnityEngine;

public class InitCore : MonoBehaviour
{
	void Start ()
	{
		Debug.Log("Init Core...");

		elnebex.GCore.get().initCore(()=>{

			//start the load of the main scene
			StartCoroutine("LoadSceneAsync");

		});
	}

	System.Collections.IEnumerator LoadSceneAsync ()
	{
		Debug.Log("LoadSceneAsync...");

		// Start an asynchronous operation to load the scene
		AsyncOperation async = UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(1);

		yield return async;
	}
}
