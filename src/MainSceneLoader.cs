using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public class MainSceneLoader : MonoBehaviour
{
	public Image progressBar;
	public Text loadingText;
	public GameObject alertView;

	private bool downloadDataStarted;

#if UNITY_ANDROID && !UNITY_EDITOR
	private const string STORAGE_PERMISSION = "android.permission.READ_EXTERNAL_STORAGE";
	private const string CAMERA_PERMISSION = "android.permission.CAMERA";
	private const string LOCATION_PERMISSION = "android.permission.ACCESS_FINE_LOCATION";
#endif
	
	void Awake()
	{
		Debug.Log ("METEOTIME AwakeLoadScene " + Time.realtimeSinceStartup);
	}
	
	// Use this for initialization
	void Start ()
	{
		downloadDataStarted = false;
		
		loadingText.text = "Checking updates...";
		
		LoadScene ();
		CheckPermissions ();
	}

	private void LoadScene()
	{
		if (PlayerPrefs.HasKey ("Permissions")) {
			StartCoroutine (LoadMainScene ());
		} else {
			OnGrantButtonPress ();
		}
	}

	private bool CheckPermissions ()
	{
		bool permission = true;
		
		#if UNITY_ANDROID && !UNITY_EDITOR
		if (Application.platform == RuntimePlatform.Android) {
			permission = AndroidPermissionsManager.IsPermissionGranted(STORAGE_PERMISSION)
				&& AndroidPermissionsManager.IsPermissionGranted(CAMERA_PERMISSION)
				&& AndroidPermissionsManager.IsPermissionGranted(LOCATION_PERMISSION);
		}
		#endif
		
		return permission;
	}

	public void OnGrantButtonPress ()
	{
		#if UNITY_ANDROID && !UNITY_EDITOR
		AndroidPermissionsManager.RequestPermission (new string[]{STORAGE_PERMISSION, CAMERA_PERMISSION, LOCATION_PERMISSION}, new AndroidPermissionCallback (grantedPermission=>{
			PlayerPrefs.SetInt ("Permissions", 1);
			LoadScene();
		}, deniedPermission=>{
			PlayerPrefs.SetInt ("Permissions", 0);
			LoadScene();
		}, deniedPermissionAndDontAskAgain=>{
			PlayerPrefs.SetInt ("Permissions", -1);
			LoadScene();
		}));
		#else
		StartCoroutine (LoadMainScene ());
		#endif
	}

	private IEnumerator LoadMainScene ()
	{
		if (downloadDataStarted)
			yield break;

		downloadDataStarted = true;

		// Load Data

		if (File.Exists (Application.persistentDataPath + "/cache.dat")) {

			string cacheStr = File.ReadAllText (Application.persistentDataPath + "/cache.dat");
			double cacheDouble = double.Parse (cacheStr, System.Globalization.CultureInfo.InvariantCulture);
			if (1.59f > cacheDouble) {
				// old cache
				ClearCache ();
			}
		}

		WWW bundleWWW = WWW.LoadFromCacheOrDownload("https://YOUR_KII_APP_ID.eu.kiiapps.com/api/x/YOUR_BUNDLE_OBJECT_ID", 1);
		
		while (!bundleWWW.isDone) {
			yield return new WaitForSeconds(0.1f);
			
			progressBar.fillAmount = bundleWWW.progress;
			
			loadingText.text = "Updating... (" + (bundleWWW.progress * 100f).ToString("0.00") + "%)";

			Debug.Log ("METEOTIME DownloadingBundle " + Time.realtimeSinceStartup);
		}

		yield return (bundleWWW);

		if (!string.IsNullOrEmpty (bundleWWW.error)) {
			alertView.SetActive (true);
			yield break;
		}

		loadingText.text = "Loading...";

		AssetBundle assetBundle = bundleWWW.assetBundle;
		
		if (assetBundle.isStreamedSceneAssetBundle) {
			string[] scenePaths = assetBundle.GetAllScenePaths ();
			string sceneName = Path.GetFileNameWithoutExtension (scenePaths [0]);
			SceneManager.LoadScene (sceneName);
		}
	}

	/// Clear the cache.
	private void ClearCache()
	{
		bool success = Caching.CleanCache ();
		
		if (!success)
			Debug.Log ("Unable to clear cache");
		else
			Debug.Log ("Cache cleared successfully");
		
	}

	// Update is called once per frame
	void Update ()
	{
	}
}
