/*
 * Switches the scene among four weather looks and drops post-processing when frames run slow. Each
 * Set method swaps skybox, fog, camera profile, light intensity and the sun, rain and snow
 * objects, and records currentWeather whatever value is passed. After ten seconds, Update clears
 * the main camera's profile whenever smoothed frame time exceeds 1/fpsLimit; a later Set call
 * restores one.
 */
using UnityEngine;
using UnityEngine.PostProcessing;

public class WeatherController : MonoBehaviour {
	public enum STATUS{
		sunny = 0,
		cloudy = 1,
		rainy = 2,
		snowy = 3
	};
    //SkyBoxes
    public Material sunnySkybox;
    public Material cloudySkybox;
    //Post-Processing Profiles
    public PostProcessingProfile sunnyProfile;
    public PostProcessingProfile cloudyProfile;
    public PostProcessingProfile rainyProfile;
    public PostProcessingProfile snowyProfile;
	//FPS properties
	float previousfps;
	float startTime;
	//FPS boundary to disable post-processing (default 17fps)
	public float fpsLimit = 17f;

	public GameObject sunPrefab, rainPrefab, snowPrefab;
    public Light lightning;
	public STATUS currentWeather;

	void Start () {
		SetSunny(true);
		currentWeather = STATUS.sunny;
		startTime = Time.time;
	}
	
	void Update () {
		float currentfps = Time.deltaTime;
		if(Time.time - startTime > 10){
			// Averages this frame with the smoothed value: at fpsLimit 17 the cutoff is about
			// 0.0588 s, so 0.05 and 0.07 give 0.06 and the profile is cleared.
			if((currentfps + previousfps )/2 > 1/fpsLimit){
				Camera.main.GetComponent<PostProcessingBehaviour>().profile = null;
			}
		}
		previousfps = (currentfps + previousfps )/2;
	}

	public void SetSunny(bool value){
		RenderSettings.skybox = sunnySkybox;
		RenderSettings.fog = !value;
        Camera.main.GetComponent<PostProcessingBehaviour>().profile = sunnyProfile;
		sunPrefab.SetActive(value);
		rainPrefab.SetActive(!value);
		snowPrefab.SetActive(!value);
        lightning.intensity = 0.88f;
		currentWeather = STATUS.sunny;
	}

	public void SetCloudy(bool value){
		RenderSettings.skybox = cloudySkybox;
		RenderSettings.fog = !value;
        Camera.main.GetComponent<PostProcessingBehaviour>().profile = cloudyProfile;
		sunPrefab.SetActive(!value);
		rainPrefab.SetActive(!value);
		snowPrefab.SetActive(!value);
        lightning.intensity = 0.5f;
		currentWeather = STATUS.cloudy;
	}

	public void SetRain(bool value){
		RenderSettings.skybox = cloudySkybox;
		// Unlike the other setters, fog follows value directly, so SetRain(true) turns fog on.
		RenderSettings.fog = value;
        Camera.main.GetComponent<PostProcessingBehaviour>().profile = rainyProfile;
		sunPrefab.SetActive(!value);
		rainPrefab.SetActive(value);
		snowPrefab.SetActive(!value);
        lightning.intensity = 0.5f;
		currentWeather = STATUS.rainy;
	}

	public void SetSnow(bool value){
		RenderSettings.skybox = cloudySkybox;
		RenderSettings.fog = !value;
        Camera.main.GetComponent<PostProcessingBehaviour>().profile = snowyProfile;
		sunPrefab.SetActive(!value);
		snowPrefab.SetActive(value);
		rainPrefab.SetActive(!value);
        lightning.intensity = 0.5f;
		currentWeather = STATUS.snowy;
	}
}
