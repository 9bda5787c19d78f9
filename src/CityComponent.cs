/*
 * Each city entry in a search list handles three picks. A weather pick stores the city key, waits
 * for AccuWeatherAPIController to resolve its position, then updates the home view, clears cached
 * weather data and records the city. The other two picks copy the city name into the news or ads
 * input field.
 */
using UnityEngine;
using UnityEngine.UI;

public class CityComponent : MonoBehaviour {
    
    public Text cityName;
    public Text cityLat;
    public Text cityLon;
    public string cityKey;
    GameObject cityInputField;
    GameObject regionInputField;
    GameObject cityAdInputField;

    public void OnClick()
    {
        ApplicationController.GetInstance().acuWeatherController.cityCode = cityKey;
        // CityLatLonGot is a static event, so the handler removes itself when it runs so it
        // handles only one result per click.
        AccuWeatherAPIController.CityLatLonGot += CityLatLonGot;
        ApplicationController.GetInstance().acuWeatherController.GetCityLatLonFromKey();
    }



    public void CityLatLonGot()
    {
        AccuWeatherAPIController.CityLatLonGot -= CityLatLonGot;

        ApplicationController.GetInstance().countryController.currentCityName = cityName.text;
        ApplicationController.GetInstance().countryController.geoCity = cityName.text;

        cityInputField = GameObject.Find("CityInputField");
		cityInputField.GetComponent<InputField> ().text = cityName.text;
        

        ApplicationController.GetInstance().countryController.cityText.text = cityName.text;

        // Sets the stored current, hourly and Dark Sky data of all three weather controllers to
        // null.
        ApplicationController.GetInstance().acuWeatherController.currentData = null;

        ApplicationController.GetInstance().acuWeatherController.hourlyData = null;

        ApplicationController.GetInstance().darkskyController.currenthourlydalyData = null;

        ApplicationController.GetInstance().openWeatherController.currentData = null;

        ApplicationController.GetInstance().openWeatherController.hourlyData = null;

        GameObject.Find("HomePanel").GetComponent<HomeViewController>().CloseCityPanel();
        GameObject.Find("HomePanel").GetComponent<HomeViewController>().ResetDate();

        ApplicationController.GetInstance().countryController.SetBackground();
        ApplicationController.GetInstance().home.SetPredictionText();

        AddToHistory();
    }

    /// <summary>
    /// Keeps a three-slot recent list in PlayerPrefs with slot 1 newest. Empty slots fill in order,
    /// skipping names already in earlier slots. When all three are full, a repeat of slot 1 changes
    /// nothing and a repeat of slot 2 swaps slots 1 and 2. Any other name shifts 1→2 and 2→3,
    /// dropping slot 3, so A,B,C with C picked becomes C,A,B.
    /// </summary>
    void AddToHistory()
    {

        if (!PlayerPrefs.HasKey("search1value"))
        {
            PlayerPrefs.SetString("search1value", cityName.text);
            PlayerPrefs.SetString("search1key", cityKey);
        }
        else if (!PlayerPrefs.HasKey("search2value"))
        {
            if (!PlayerPrefs.GetString("search1value").Equals(cityName.text))
            {
                PlayerPrefs.SetString("search2value", cityName.text);
                PlayerPrefs.SetString("search2key", cityKey);
            }
        }
        else if (!PlayerPrefs.HasKey("search3value"))
        {
            if (!PlayerPrefs.GetString("search1value").Equals(cityName.text) && !PlayerPrefs.GetString("search2value").Equals(cityName.text))
            {
                PlayerPrefs.SetString("search3value", cityName.text);
                PlayerPrefs.SetString("search3key", cityKey);
            }
        }
        else
        {
            if (!PlayerPrefs.GetString("search1value").Equals(cityName.text))
            {

                if (PlayerPrefs.GetString("search2value").Equals(cityName.text))
                {
                    //Cambiar de orden a la 1 y 2
                    PlayerPrefs.SetString("search2value", PlayerPrefs.GetString("search1value"));
                    if (PlayerPrefs.HasKey("search1key"))
                    {
                        PlayerPrefs.SetString("search2key", PlayerPrefs.GetString("search1key"));
                    }
                    PlayerPrefs.SetString("search1value", cityName.text);
                    PlayerPrefs.SetString("search1key", cityKey);
                }
                else
                {

                    //Borrar la 3 y bajar la 2 y 1
                    PlayerPrefs.SetString("search3value", PlayerPrefs.GetString("search2value"));
                    if (PlayerPrefs.HasKey("search2key"))
                    {
                        PlayerPrefs.SetString("search3key", PlayerPrefs.GetString("search2key"));
                    }
                    PlayerPrefs.SetString("search2value", PlayerPrefs.GetString("search1value"));
                    if (PlayerPrefs.HasKey("search1key"))
                    {
                        PlayerPrefs.SetString("search2key", PlayerPrefs.GetString("search1key"));
                    }
                    PlayerPrefs.SetString("search1value", cityName.text);
                    PlayerPrefs.SetString("search1key", cityKey);
                }
            }
        }

    }

    /// <summary>
    /// Copies the city name into the "Region" field and closes the news view's city panel.
    /// </summary>
    public void OnSelectCity()
    {
        regionInputField = GameObject.Find("Region");
        regionInputField.GetComponent<InputField>().text = cityName.text;
        GameObject.Find("Panel_news").GetComponent<NewsViewController>().CloseCityPanel();
    }

    public void OnSelectAdCity()
    {
        cityAdInputField = GameObject.Find("CityAd");
        cityAdInputField.GetComponent<InputField>().text = cityName.text;
        GameObject.Find("Panel_ads").GetComponent<AdsViewController>().CloseCityPanel();
    }
}
