/*
 * Acts as the app's single shared hub: Awake stores the instance that GetInstance returns and
 * opens the "Config" bucket, and other scripts reach views and controllers through its public
 * references. Start checks a version file against a server flag to decide whether to wipe local
 * data, then fills in language and default preferences. After login, OnUserLogged starts five
 * independent asynchronous fetches of configuration objects from the bucket. Each fetch swaps the
 * refreshed object into a public field when its callback succeeds, so readers may see an
 * unrefreshed object until then.
 */
using UnityEngine;
using I2.Loc;
using UnityEngine.UI;
using KiiCorp.Cloud.Storage;
using System;
using System.IO;
using System.Collections.Generic;

#pragma warning disable CS0618 // 'KiiBaseObject' is obsolete: 'This class is for internal use only, you should not write to it.'
public class ApplicationController : MonoBehaviour {

    //cache tiers
    public KiiObject tierUser;
    public KiiObject tierGroup;
    public KiiObject ticketUser;
    public KiiObject minAppVersion;

    /// <summary>
    /// Object IDs inside the "Config" bucket. idMinAppVersion is a public serialized field, so a
    /// value set in the inspector replaces this initializer.
    /// </summary>
    private static string idTierUser = "7bb141a0-58d6-11e8-abe0-0258171566e9";
    private static string idTierGroup = "7b91d2c0-58d6-11e8-b7a2-06595e3e735b";
    private static string idTicketUserValue = "7b556600-58d6-11e8-b7a2-06595e3e735b";
    public string idMinAppVersion = "7bcfed30-58d6-11e8-b7a2-06595e3e735b";
    private static string idShop = "7b72b200-58d6-11e8-abe0-0258171566e9";
    public KiiObject shop;
    public const string gameObjectId = "AppController";
    public GoogleAnalyticsV3 googleAnalytics;
    public AdController adController;
    public NavigationController navigationController;
    public ChatListController chatListController;
    public LeftMenuViewController leftMenuViewController;
    public BottomMenuViewController bottomMenuViewController;
    public AlertViewController alertViewController;
    public ResultsAlertViewController resultsAlertViewController;
    public TopMenuViewController topMenuViewController;
    public ChatViewController chat;
    public ChatListsViewController chatList;
    public StoreViewController store;
    public HomeViewController home;
    public GamesViewController games;
    public ContactController contactController;
    public GamesViewGroupController gamesGroup;
    public CustomizeViewController customizeView;
    public PlayViewController homePlayController;
    public NewsViewController newsViewController;
    public Text debugLog;
    public AudioSource audioSource;
    public AvatarCustomizationController customizationController;
    public WeatherController weatherController;
    public AccuWeatherAPIController acuWeatherController;
    public OpenWeatherAPIController openWeatherController;
    public DarkSkyAPIController darkskyController;
    public CountryController countryController;
    public GameObject world3D;
    public GraphicDrawerController graphicDrawer;

    public int min1 = 1, max1 = 1, min2 = 1, max2 = 1, min3 = 1, max3 = 1;

    public Transform avatarPosition;
    public DateTime selectedDate = DateTime.Now;
    public GameObject currentAvatar;
    public string currentFriend = string.Empty, currentFriendNumber = string.Empty;
    public Dictionary<string, string> contactsDictionary = new Dictionary<string, string>();
    public bool DailyBonusClaimed;
    public bool avatarInitialized;
    public bool gameInitialized;
    public bool userLogged;
    public bool fakeOpening;
    public bool adminMode;
    public int groupPoints;
    public bool ignoreClicks;
    public Texture2D rainOn, rainOff;
    public TimeSpan timeOffset;
    public DateTime currentTime;
    private string appVersion;

    /// <summary>
    /// Set in Awake; GetInstance returns null if called before this component has awoken.
    /// </summary>
    private static ApplicationController instance;
    private KiiBucket bucket;
    private KiiCorp.Cloud.Unity.KiiPushPlugin kiiPushPlugin;
    internal string selectedUri;

    void OnEnable() {
        Application.logMessageReceived += HandleLog;
    }

    void OnDisable() {
        Application.logMessageReceived -= HandleLog;
    }

    /// <summary>
    /// Replaces the debug text with only the latest message and stack trace, and does nothing in
    /// admin mode.
    /// </summary>
    void HandleLog(string condition, string stackTrace, LogType type) {
        if (!adminMode)
            debugLog.text = condition + ", " + stackTrace;
    }

    public static ApplicationController GetInstance() {
        return instance;
    }
    internal bool needReset;

    /// <summary>
    /// The instance and bucket are assigned first so that later callers of GetInstance and the
    /// fetches in OnUserLogged find them ready. DontDestroyOnLoad keeps this object alive across
    /// scene loads.
    /// </summary>
    void Awake() {
        Debug.Log("METEOTIME AwakeMainScene time : " + Time.realtimeSinceStartup);
        instance = this;
        bucket = Kii.Bucket("Config");
        needReset = false;

        GetInstance();
        googleAnalytics.StartSession();
        DontDestroyOnLoad(gameObject);
        // Selects Mono's reflection-based serializer through an environment variable read by the
        // runtime.
        Environment.SetEnvironmentVariable("MONO_REFLECTION_SERIALIZER", "yes");
    }

    void Start() {

        if (!adminMode)
            customizationController.gameObject.SetActive(true);
        CheckCacheData();
        gameInitialized = true;

        // The first two letters of the localization code pick the stored language, for example
        // "es-MX" gives "es". A code other than en, es or zh is stored but sets none of the
        // provider language keys. Substring(0, 2) needs a code of at least two characters.
        if (!PlayerPrefs.HasKey("MainLanguage")) {
            PlayerPrefs.SetString("MainLanguage", LocalizationManager.CurrentLanguageCode.Substring(0, 2));

            if (PlayerPrefs.GetString("MainLanguage").Equals("en"))
                SetLanguageEnglish();
            if (PlayerPrefs.GetString("MainLanguage").Equals("es"))
                SetLanguageSpanish();
            if (PlayerPrefs.GetString("MainLanguage").Equals("zh"))
                SetLanguageChinese();
        }

        // NewsLanguage is rewritten on every start from the current localization code, not from
        // the stored MainLanguage.
        if (LocalizationManager.CurrentLanguageCode.Substring(0, 2).Equals("en")) {
            Debug.Log("MAIN LANGUAGE IS ENGLISH");
            PlayerPrefs.SetString("NewsLanguage", "English");
        } else if (LocalizationManager.CurrentLanguageCode.Substring(0, 2).Equals("es")) {
            Debug.Log("MAIN LANGUAGE IS SPANISH");
            PlayerPrefs.SetString("NewsLanguage", "Spanish");
        } else if (LocalizationManager.CurrentLanguageCode.Substring(0, 2).Equals("zh")) {
            Debug.Log("MAIN LANGUAGE IS CHINESE");
            PlayerPrefs.SetString("NewsLanguage", "Chinese");
        }

        // Defaults are written only when the key is missing, so values the user already chose are
        // kept.
        if (!PlayerPrefs.HasKey("Metrics"))
            PlayerPrefs.SetInt("Metrics", 1);
        if (!PlayerPrefs.HasKey("Male"))
            PlayerPrefs.SetInt("Male", 0);
        if (!PlayerPrefs.HasKey("Tutorial"))
            PlayerPrefs.SetInt("Tutorial", 0);
    }

    /// <summary>
    /// Each language setter writes the same six keys, using the code format each weather or news
    /// provider expects.
    /// </summary>
    public void SetLanguageSpanish() {
        PlayerPrefs.SetString("MainLanguage", "es");
        PlayerPrefs.SetString("NewsLanguage", "Spanish");
        PlayerPrefs.SetString("AccuWeatherLanguage", "es-es");
        PlayerPrefs.SetString("WeatherChannelLanguage", "SP");
        PlayerPrefs.SetString("OpenWeatherChannelLanguage", "es");
        PlayerPrefs.SetString("DarkSkyLanguage", "es");
    }

    public void SetLanguageEnglish() {
        PlayerPrefs.SetString("MainLanguage", "en");
        PlayerPrefs.SetString("NewsLanguage", "English");
        PlayerPrefs.SetString("AccuWeatherLanguage", "en-us");
        PlayerPrefs.SetString("WeatherChannelLanguage", "EN");
        PlayerPrefs.SetString("OpenWeatherChannelLanguage", "en");
        PlayerPrefs.SetString("DarkSkyLanguage", "en");
    }

    public void SetLanguageChinese() {
        PlayerPrefs.SetString("MainLanguage", "zh");
        PlayerPrefs.SetString("NewsLanguage", "Chinese");
        PlayerPrefs.SetString("AccuWeatherLanguage", "zh-hans");
        PlayerPrefs.SetString("WeatherChannelLanguage", "CN");
        PlayerPrefs.SetString("OpenWeatherChannelLanguage", "zh_cn");
        PlayerPrefs.SetString("DarkSkyLanguage", "zh");
    }

    void Update() {

    }

    /// <summary>
    /// Does nothing unless userLogged is already true. The five fetches run concurrently and finish
    /// in any order.
    /// </summary>
    public void OnUserLogged() {

        if (userLogged) {
            GetAppVersion();
            GetTierUser();
            GetTierGroup();
            GetTicketUserValue();
            GetShop();
            Debug.Log("UserLogged, confirm getters");
        }
    }

    private void GetAppVersion() {
        minAppVersion = bucket.NewKiiObject(idMinAppVersion);
        int i = 0;
        // The counter records how many times the callback ran. On error the field keeps the
        // unrefreshed object created above.
        minAppVersion.Refresh((refreshedObj, e) => {
            i++;
            if (e == null) {
                minAppVersion = refreshedObj;
                Debug.Log(minAppVersion["minAppVersion"] + " " + i.ToString());
            }
        });
    }

    /// <summary>
    /// cache.dat stores the app version from the previous run. Local data is wiped only when the
    /// server's DeleteCache value equals the running version and exceeds the stored one. For
    /// example, stored 1.2, server 1.3 and app 1.3 wipe the cache; a second start with stored 1.3
    /// does not. On a failed refresh the callback returns before rewriting the file, so the check
    /// runs again next start. Without the file, the current version is simply recorded.
    /// </summary>
    private void CheckCacheData() {
        if (File.Exists(Application.persistentDataPath + "/cache.dat")) {
            string versionFile_str = File.ReadAllText(Application.persistentDataPath + "/cache.dat");
            double fileVer = double.Parse(versionFile_str, System.Globalization.CultureInfo.InvariantCulture);
            // This local object shadows the minAppVersion field, so the check never changes the
            // field.
            KiiObject minAppVersion = Kii.Bucket("Config").NewKiiObject(idMinAppVersion);
            minAppVersion.Refresh((refreshedObj, e) => {
                if (e != null)
                    return;
                double serverAppVer = refreshedObj.GetDouble("DeleteCache");
                if (serverAppVer == double.Parse(Application.version, System.Globalization.CultureInfo.InvariantCulture) && serverAppVer > fileVer) {
                    DeleteCache();
                }
                File.WriteAllText(Application.persistentDataPath + "/cache.dat", Application.version);
            });
        } else {
            File.WriteAllText(Application.persistentDataPath + "/cache.dat", Application.version);
        }
    }

    /// <summary>
    /// Removes every PlayerPrefs key, including languages and defaults written in Start, and
    /// deletes the chats, contacts and user.dat files when present.
    /// </summary>
    private void DeleteCache() {
        PlayerPrefs.DeleteAll();
        if (File.Exists(Application.persistentDataPath + "/chats")) {
            File.Delete(Application.persistentDataPath + "/chats");
        }
        if (File.Exists(Application.persistentDataPath + "/contacts")) {
            File.Delete(Application.persistentDataPath + "/contacts");
        }
        if (File.Exists(Application.persistentDataPath + "/user.dat")) {
            File.Delete(Application.persistentDataPath + "/user.dat");
        }
    }

    private void GetTierUser() {
        // Same fetch pattern as GetAppVersion: create by ID, refresh, and keep the refreshed
        // object only on success.
        tierUser = bucket.NewKiiObject(idTierUser);
        int i = 0;
        tierUser.Refresh((refreshedObj, e) => {
            i++;
            if (e == null) {
                tierUser = refreshedObj;
                Debug.Log(tierUser["TierUser0"] + " " + i.ToString());
            }
        });
    }

    private void GetTierGroup() {
        tierGroup = bucket.NewKiiObject(idTierGroup);
        int i = 0;
        tierGroup.Refresh((refreshedObj, e) => {
            i++;
            if (e == null) {
                tierGroup = refreshedObj;
                Debug.Log(tierGroup["TierGroup0"] + " " + i.ToString());
            }
        });
    }

    private void GetTicketUserValue() {
        ticketUser = bucket.NewKiiObject(idTicketUserValue);
        int i = 0;
        ticketUser.Refresh((refreshedObj, e) => {
            i++;
            if (e == null) {
                ticketUser = refreshedObj;
                Debug.Log(ticketUser["ticket_value"] + " " + i.ToString());
            }
        });
    }

    private void GetShop() {
        shop = bucket.NewKiiObject(idShop);
        int i = 0;
        shop.Refresh((refreshedObj, e) => {
            i++;
            if (e == null) {
                shop = refreshedObj;
                Debug.Log(shop["female_avatar_1"] + " " + i.ToString());
            }
        });
    }
}
#pragma warning restore CS0618 // 'KiiBaseObject' is obsolete: 'This class is for internal use only, you should not write to it.'
