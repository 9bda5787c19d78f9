/*
 * Picks a city landmark for the 3D scene from the city text field, and lets the user step through
 * a fixed list of city names. SetBackground destroys the previously spawned landmark and hides the
 * default one in slot 0. It then clones the prefab whose keywords appear in the lowercased text
 * under the world3D object, or shows slot 0 again when nothing matches. ChangeCurrentCity moves an
 * index through cityName, switching the matching cityMonument entries and writing the name into
 * the text field. OnAwake is a plain public method rather than Unity's Awake, so it runs only when
 * something calls it.
 */
using UnityEngine;
using UnityEngine.UI;
using KiiCorp.Cloud.Storage;

public class CountryController : MonoBehaviour
{
    public string[] cityName;
    public string[] cityCode;
    public string[] countryCode;
    public GameObject[] cityMonument;

    public InputField cityText;
    public GameObject monumentPlaceholder;

    [HideInInspector]
    public int currentCity = 0;

    public int realTimezone = 0;
    public int timezone = 0;

    public string currentCityName = string.Empty;
    public string currentLat = string.Empty;
    public string currentLon = string.Empty;

    public string yesterdayLat = string.Empty;
    public string yesterdayLon = string.Empty;

    public string geoCity;
    public string geoCountry;
    public string geoAdArea;
    public string geoRegion;

    GameObject currentCityMonument;

    public void OnAwake()
    {
       SetBackground();   
    }

    public void SetBackground()
    {
        Destroy(currentCityMonument);
        cityMonument[0].SetActive(false);
        
        // Keywords are tested as substrings in this order and the first hit wins, so a text such
        // as "Roma, Madrid" spawns slot 2; slots 1 to 8 must all be filled.
        if (cityText.text.ToLower().Contains("paris") || cityText.text.ToLower().Contains("parís"))
        { 
            currentCityMonument = Instantiate(cityMonument[1], ApplicationController.GetInstance().world3D.transform);
        }
        else if (cityText.text.ToLower().Contains("rome") || cityText.text.ToLower().Contains("roma"))
        {
            currentCityMonument = Instantiate(cityMonument[2], ApplicationController.GetInstance().world3D.transform);
        }
        else if (cityText.text.ToLower().Contains("london") || cityText.text.ToLower().Contains("londres"))
        {
            currentCityMonument = Instantiate(cityMonument[3], ApplicationController.GetInstance().world3D.transform);
        }
        else if (cityText.text.ToLower().Contains("madrid"))
        {
            currentCityMonument = Instantiate(cityMonument[4], ApplicationController.GetInstance().world3D.transform);
        }
        else if (cityText.text.ToLower().Contains("barcelona"))
        {
            currentCityMonument = Instantiate(cityMonument[5], ApplicationController.GetInstance().world3D.transform);
        }
        else if (cityText.text.ToLower().Contains("new york") || cityText.text.ToLower().Contains("nueva york"))
        {
            currentCityMonument = Instantiate(cityMonument[6], ApplicationController.GetInstance().world3D.transform);
        }
        else if (cityText.text.ToLower().Contains("beijing") || cityText.text.ToLower().Contains("pekín") || cityText.text.ToLower().Contains("beiying"))
        {
            currentCityMonument = Instantiate(cityMonument[7], ApplicationController.GetInstance().world3D.transform);
        }
        else if (cityText.text.ToLower().Contains("miami"))
        {
            currentCityMonument = Instantiate(cityMonument[8], ApplicationController.GetInstance().world3D.transform);
        }
        else
        {
            cityMonument[0].SetActive(true);
        }

    }

    public void ChangeCurrentCity()
    {
        // The index wraps: with three names, 2 becomes 3 and resets to 0, so cityMonument must be
        // at least as long as cityName.
        cityMonument[currentCity].SetActive(false);
        currentCity++;
        if(currentCity >= cityName.Length)
        {
            currentCity = 0;
        }
        cityMonument[currentCity].SetActive(true);
        // Only the text changes here; SetBackground is not called, so any cloned landmark stays
        // until it runs.
        cityText.text = cityName[currentCity];
    }
}
