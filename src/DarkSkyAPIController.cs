using UnityEngine;
using System;
using System.Collections;
using System.Globalization;
using SimpleJSON;

/// <summary>
/// Asks Dark Sky for one past day at the place in countryController.yesterdayLat/yesterdayLon and
/// raises OnDateSearched with the reply (daily.data[0]). A failed request is only logged, and the
/// event never fires.
/// </summary>
public class DarkSkyAPIController : MonoBehaviour {

	public static event Action<JSONNode> OnDateSearched;

	public string APIKey;
	public JSONNode currenthourlydalyData;

	/// <summary>
	/// day is "yyyy-MM-dd". Noon UTC of that day is asked, so the place's own date is the same
	/// wherever it lies.
	/// </summary>
	public void SearchForDay(string day) {
		StartCoroutine(GetDay(day));
	}

	private IEnumerator GetDay(string day) {
		DateTime date = DateTime.ParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture);
		long time = (long)(date.AddHours(12) - new DateTime(1970, 1, 1)).TotalSeconds;
		string units = PlayerPrefs.GetInt("Metrics") == 1 ? "si" : "us";
		CountryController country = ApplicationController.GetInstance().countryController;
		WWW www = new WWW("https://api.darksky.net/forecast/" + APIKey + "/" + country.yesterdayLat + "," + country.yesterdayLon + "," + time
			+ "?units=" + units + "&lang=" + PlayerPrefs.GetString("DarkSkyLanguage"));
		yield return www;

		if (www.error != null) {
			Debug.Log(www.error);
		} else {
			currenthourlydalyData = JSON.Parse(www.text);
			if (OnDateSearched != null) {
				OnDateSearched(currenthourlydalyData);
			}
		}
	}
}
