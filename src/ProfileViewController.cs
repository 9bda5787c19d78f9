/*
 * Drives the profile screen. It fills stat labels and five-star rows from the current Kii cloud
 * user's fields, fills the settings form (alias, gender toggles, birthday dropdowns), and writes
 * the form back to the user when the screen is disabled. A picked photo runs a chain of event
 * handlers: the native picker fires ImagePicked, which creates an object in the "Pictures" app
 * bucket; ObjectCreated scales and uploads a JPEG body; ObjectUploaded records the object's URI
 * and saves the profile again so the picture fields are written. Handlers are subscribed in
 * OnEnable only for a logged-in user and removed in OnDisable. An existing picture is fetched
 * through the stored object URI and cached on disk under the object's id.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;
using KiiCorp.Cloud.Storage;
using I2.Loc;
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

/// <summary>
/// Most public fields are scene references. The private ones hold state that the picture-upload
/// handlers and the save share between calls.
/// </summary>
public class ProfileViewController : GenericViewController
{
    //Profile View
    public Text alias;
    public Text league;
    public Text points;
    public Text playerTimes;
    public Text wonPer;
    public Text tempPer;
    public Text rainPer;

    /// <summary>
    /// SetProfile, ConfigurePercentages and ConfigureTotalPlays all index each star row from 0 to
    /// 4, so every array needs at least five images.
    /// </summary>
    public RawImage[] playerTimesStars;
    public RawImage[] wonPerStars;
    public RawImage[] tempPerStars;
    public RawImage[] rainPerStars;

    /// <summary>
    /// Textures swapped into the star rows. A row shows full stars first, then at most one half
    /// star, then empty ones.
    /// </summary>
    public Texture2D emptyStar;
    public Texture2D halfStar;
    public Texture2D fullStar;

    public Text maxTempTimes;
    public Text minTempTimes;
    public Text rainTimes;

    public Button photo;

    //Settings View
    public InputField _alias;
    public Toggle _genderMale;
    public Toggle _genderFemale;
    /// <summary>
    /// Indices into the birthday dropdowns, copied in SaveProfileData. Index 0 is treated there as
    /// nothing chosen.
    /// </summary>
    private int dayValue;
    private int monthValue;
    private int yearValue;
    public Dropdown _birthdayDay;
    public Dropdown _birthdayMonth;
    public Dropdown _birthdayYear;
    public RawImage profilePicture;
    /// <summary>
    /// The image from the native picker. ObjectCreated scales it in place before upload, and the
    /// user update callback shows it again.
    /// </summary>
    private Texture2D picturePicked;
    /// <summary>
    /// A placeholder texture created anew on each download. LoadImage replaces its size and pixels
    /// with the decoded image.
    /// </summary>
    private Texture2D profilePickDownloaded;
    private KiiUser user;
    private UserFields profileData;
    /// <summary>
    /// Set when an image is picked during this session. Together with currentUri it decides whether
    /// SaveProfileData writes the picture fields.
    /// </summary>
    private bool imagePicked;
    private bool imageUploaded;
    /// <summary>
    /// Name of the gender toggle last turned on, stored as is in the gender field. It is null until
    /// a toggle reports being on.
    /// </summary>
    private string currentGender;
    /// <summary>
    /// URI of the uploaded picture object, set in ObjectUploaded before the save that writes it.
    /// </summary>
    private Uri currentUri;
    /// <summary>
    /// Public URL kept by ObjectPublished and written as picture_uri on a later save.
    /// </summary>
    private string pictureUri;
    /// <summary>
    /// Path the picker reported for the picked image.
    /// </summary>
    private string imagePath = string.Empty;
    IEnumerator coroutine;

    /// <summary>
    /// Runs once before OnEnable, so the year options exist before SetProfile matches the stored
    /// birthday against them.
    /// </summary>
    private void Awake()
    {
        Initialize();
        viewName = "PROFILE_VIEW";
        viewType = ViewTypes.CONTENT_PANEL;
        profileData = new UserFields();

        // Appends 101 years, from a hundred years ago up to the current year, after any options
        // set in the editor. A birthday outside that range finds no matching year option.
        int currentDayYear = System.DateTime.Now.Year;
        for (int i = currentDayYear - 100; i <= currentDayYear; i++) {
            _birthdayYear.options.Add (new Dropdown.OptionData (i.ToString ()));
        }
    }

    /// <summary>
    /// The title and banner refresh on every enable. User data and handlers are set up only when
    /// someone is logged in, so user stays null otherwise and SaveProfileData then skips the save.
    /// </summary>
    private void OnEnable()
    {
        applicationController.topMenuViewController.SetTitle(I2.Loc.LocalizationManager.GetTranslation("profile"));
        applicationController.topMenuViewController.bannerController.UpdateBannerViews();

        if (applicationController.userLogged)
        {
            user = KiiUser.CurrentUser;
            // Each += here has a matching -= in OnDisable. Without it, a second enable would add
            // the same handler twice and every event would run twice.
            NativeToolkit.OnImagePicked += ImagePicked;
            KiiHelper.OnObjectCreatedInAppBucket += ObjectCreated;
            KiiHelper.OnObjectUploaded += ObjectUploaded;
            KiiHelper.OnObjectUploading += ObjectUploading;
            KiiHelper.OnObjectDownloaded += ObjectDownloaded;
            SetProfile();
        }
    }

    /// <summary>
    /// Runs whenever the screen is deactivated, including through Show(false), so leaving the
    /// screen saves the form. Handlers are removed before the save, so upload events no longer
    /// reach an inactive screen.
    /// </summary>
    private void OnDisable()
    {
        NativeToolkit.OnImagePicked -= ImagePicked;
        KiiHelper.OnObjectCreatedInAppBucket -= ObjectCreated;
        KiiHelper.OnObjectUploaded -= ObjectUploaded;
        KiiHelper.OnObjectUploading -= ObjectUploading;
        KiiHelper.OnObjectDownloaded -= ObjectDownloaded;
        SaveProfileData();
    }

    public override void Show (bool value = true, string previousScreenPath = "")
    {
        // The previous screen path is not passed on to the base view.
        base.Show(value, string.Empty);
        if (value) {
            string code = string.Empty;
            string age = string.Empty;
            string gender = string.Empty;
            // Each analytics value stays an empty string when the user has no such field.
            if (KiiUser.CurrentUser.Has ("code")) {
                code = KiiUser.CurrentUser.GetString ("code");
            }

            if (KiiUser.CurrentUser.Has ("birthday")) {
                string format = "dd/MM/yyyy";
                System.DateTime now = System.DateTime.Now;
                System.DateTime dt;
                // When the stored text contains an "s", only its first ten characters are parsed.
                // Both branches expect the dd/MM/yyyy layout, and ParseExact throws on any other.
                if (KiiUser.CurrentUser.GetString ("birthday").Contains("s")) {
                    dt = System.DateTime.ParseExact (KiiUser.CurrentUser.GetString ("birthday").Substring (0, 10), format, System.Globalization.CultureInfo.InvariantCulture);
                } else {
                    dt = System.DateTime.ParseExact (KiiUser.CurrentUser.GetString ("birthday"), format, System.Globalization.CultureInfo.InvariantCulture);
                }
                // Both dates become yyyyMMdd integers, so dividing their difference by 10000
                // counts whole years, one fewer while this year's birthday is still ahead. For
                // example, ten years on and one day before the anniversary, the month-day part is
                // short by 1: 100000 − 1 = 99999, and 99999 / 10000 = 9.
                int nowValue = (now.Year * 100 + now.Month) * 100 + now.Day;
                int birthdayCalculate = (dt.Year * 100 + dt.Month) * 100 + dt.Day;
                age = ((nowValue - birthdayCalculate)/10000).ToString();
            }
            if (KiiUser.CurrentUser.Has ("gender")) {
                gender = KiiUser.CurrentUser.GetString ("gender");
            }
            // Dimensions 6 and 7 read the navigation controller's current and previous views, so
            // both must be set and carry a GenericViewController.
            applicationController.googleAnalytics.LogScreen (new AppViewHitBuilder ()
                .SetScreenName (viewName)
                .SetCustomDimension (1, "User")
                .SetCustomDimension (2, code)
                .SetCustomDimension (3, age)
                .SetCustomDimension (4, gender)
                .SetCustomDimension (5, UnityEngine.Application.version)
                .SetCustomDimension (6, navigationController.currentView.GetComponent<GenericViewController> ().viewName)
                .SetCustomDimension (7, navigationController.previousView.GetComponent<GenericViewController> ().viewName)
                .SetCustomDimension (8, UnityEngine.Application.platform.ToString ())
                .SetCustomDimension (9, KiiUser.CurrentUser.ID)
                .SetCustomDimension (10, applicationController.countryController.geoCity)
                .SetCustomDimension (11, applicationController.countryController.geoAdArea)
                .SetCustomDimension (12, applicationController.countryController.geoCountry)
            );
        } else {
            // Deactivating the object triggers OnDisable, which unsubscribes the handlers and
            // saves the profile.
            this.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Reads every stat from the cloud user and writes the labels, star rows and form controls. A
    /// missing field shows zero and empty stars. When the user has a picture object URI, it also
    /// starts a download.
    /// </summary>
    public void SetProfile()
    {
        applicationController.alertViewController.SetDescription(I2.Loc.LocalizationManager.GetTranslation("loading"));
        if (KiiUser.CurrentUser.Has ("total_points")) {
            // 1 + sqrt(p) / 10, rounded to the nearest whole league. For example, 400 points gives
            // 1 + 20 / 10 = 3, and 0 points league 1.
            league.text = I2.Loc.LocalizationManager.GetTranslation("league").Replace ("%number%", (Mathf.RoundToInt (1 + Mathf.Sqrt (KiiUser.CurrentUser.GetInt ("total_points")) / 10)).ToString ());

            // Points are read again from the same field as a string, with an "m" appended.
            points.text = user.GetString ("total_points") + "m";
        } else {
            league.text = I2.Loc.LocalizationManager.GetTranslation("league").Replace ("%number%", "1");
            points.text = "0m";
        }

        if (user.Has("birthday")) {
            alias.text = user.Displayname;
        }
        else {
            alias.text = user.Displayname;
        }

        // The play count drives both its label and its star row, at one half star per hundred
        // plays.
        if (KiiUser.CurrentUser.Has ("total_plays")) {
            int totalPlays = KiiUser.CurrentUser.GetInt ("total_plays");
            ConfigureTotalPlays (totalPlays);
        } else {
            playerTimes.text = "0";
            playerTimesStars [0].texture = emptyStar;
            playerTimesStars [1].texture = emptyStar;
            playerTimesStars [2].texture = emptyStar;
            playerTimesStars [3].texture = emptyStar;
            playerTimesStars [4].texture = emptyStar;
        }

        // Wins, temperature hits and rain hits show as rounded percentages of total_plays. For
        // example, 7 wins out of 20 plays gives 0.35, shown as 35% and as one full and one half
        // star.
        if (KiiUser.CurrentUser.Has ("total_wins")) {
            int totalPlays = KiiUser.CurrentUser.GetInt ("total_plays");
            int totalWins = KiiUser.CurrentUser.GetInt ("total_wins");
            wonPer.text = Mathf.RoundToInt ((float)totalWins / (float)totalPlays * 100).ToString () + "%";
            ConfigurePercentages (wonPerStars, (float)totalWins / (float)totalPlays);
        } else {
            wonPer.text = "0";
            wonPerStars [0].texture = emptyStar;
            wonPerStars [1].texture = emptyStar;
            wonPerStars [2].texture = emptyStar;
            wonPerStars [3].texture = emptyStar;
            wonPerStars [4].texture = emptyStar;
        }

        if (KiiUser.CurrentUser.Has ("temp_per_wins")) {
            int totalPlays = KiiUser.CurrentUser.GetInt ("total_plays");
            int tempWins = KiiUser.CurrentUser.GetInt ("temp_per_wins");
            tempPer.text = Mathf.RoundToInt ((float)tempWins / (float)totalPlays * 100).ToString () + "%";
            ConfigurePercentages (tempPerStars, (float)tempWins / (float)totalPlays);
        } else {
            tempPer.text = "0";
            tempPerStars [0].texture = emptyStar;
            tempPerStars [1].texture = emptyStar;
            tempPerStars [2].texture = emptyStar;
            tempPerStars [3].texture = emptyStar;
            tempPerStars [4].texture = emptyStar;
        }

        if (KiiUser.CurrentUser.Has ("prep_guesses")) {
            int totalPlays = KiiUser.CurrentUser.GetInt ("total_plays");
            int rainWins = KiiUser.CurrentUser.GetInt ("prep_guesses");
            rainPer.text = Mathf.RoundToInt ((float)rainWins / (float)totalPlays * 100).ToString () + "%";
            // Rain hits also show as a raw count, unlike the other two ratios.
            rainTimes.text = rainWins.ToString ();
            ConfigurePercentages (rainPerStars, (float)rainWins / (float)totalPlays);
        } else {
            rainPer.text = "0";
            rainTimes.text = "0";
            rainPerStars [0].texture = emptyStar;
            rainPerStars [1].texture = emptyStar;
            rainPerStars [2].texture = emptyStar;
            rainPerStars [3].texture = emptyStar;
            rainPerStars [4].texture = emptyStar;
        }

        if (KiiUser.CurrentUser.Has ("min_temp_guesses")) {
            minTempTimes.text = KiiUser.CurrentUser.GetInt ("min_temp_guesses").ToString ();
        } else {
            minTempTimes.text = "0";
        }

        if (KiiUser.CurrentUser.Has ("max_temp_guesses")) {
            maxTempTimes.text = KiiUser.CurrentUser.GetInt ("max_temp_guesses").ToString ();
        } else {
            maxTempTimes.text = "0";
        }

        // Only the exact value "Male" selects the male toggle. Any other value, or a missing
        // field, turns the female toggle on.
        if (user.Has ("gender") && user.GetString ("gender").Equals ("Male"))
        {
            _genderMale.isOn = true;
            _genderFemale.isOn = false;
        }
        else
        {
            _genderMale.isOn = false;
            _genderFemale.isOn = true;
        }

        // The loading alert described at the start of this method is shown only here, and the
        // download callbacks hide it.
        if (user.Has ("picture_object_uri"))
        {
            Debug.Log ("METEOG Down");
            applicationController.alertViewController.Show();
            DownloadProfilePicture(); 
        }

        // An empty display name leaves whatever text the alias field already holds.
        if (!string.IsNullOrEmpty(KiiUser.CurrentUser.Displayname))
        {
            _alias.text = KiiUser.CurrentUser.Displayname;
        }

        // The stored birthday is split by position: day at 0, month at 3, year at 6. Each dropdown
        // then picks the option whose text contains that part. Every option is checked, so when
        // several match, the last one wins.
        if (KiiUser.CurrentUser.Has("birthday")) {
            int i = 0;
            foreach (Dropdown.OptionData ss in _birthdayDay.options) {
                if (ss.text.Contains (KiiUser.CurrentUser.GetString ("birthday").Substring (0, 2))) {
                    _birthdayDay.value = i;
                }
                i = i + 1;
            }
            i = 0;
            foreach (Dropdown.OptionData ss in _birthdayMonth.options) {
                if (ss.text.Contains (KiiUser.CurrentUser.GetString ("birthday").Substring (3, 2))) {
                    _birthdayMonth.value = i;
                }
                i = i + 1;
            }
            i = 0;
            foreach (Dropdown.OptionData ss in _birthdayYear.options) {
                if (ss.text.Contains (KiiUser.CurrentUser.GetString ("birthday").Substring (6, 4))) {
                    _birthdayYear.value = i;
                }
                i = i + 1;
            }
        }
    }

    /// <summary>
    /// Maps a ratio to five stars in steps of 0.1, each step adding half a star. Below 0.1 all
    /// stars are empty, 0.45 gives two full stars, 0.95 gives four full and one half, and 1 or more
    /// gives all full. A NaN ratio matches no branch, so the stars keep their earlier textures.
    /// </summary>
    private void ConfigurePercentages(RawImage[] stars, float per) {
        if (per < 0.1) {
            stars [0].texture = emptyStar;
            stars [1].texture = emptyStar;
            stars [2].texture = emptyStar;
            stars [3].texture = emptyStar;
            stars [4].texture = emptyStar;
        } else if(per >= 0.1 && per < 0.2) {
            stars [0].texture = halfStar;
            stars [1].texture = emptyStar;
            stars [2].texture = emptyStar;
            stars [3].texture = emptyStar;
            stars [4].texture = emptyStar;
        } else if(per >= 0.2 && per < 0.3) {
            stars [0].texture = fullStar;
            stars [1].texture = emptyStar;
            stars [2].texture = emptyStar;
            stars [3].texture = emptyStar;
            stars [4].texture = emptyStar;
        } else if(per >= 0.3 && per < 0.4) {
            stars [0].texture = fullStar;
            stars [1].texture = halfStar;
            stars [2].texture = emptyStar;
            stars [3].texture = emptyStar;
            stars [4].texture = emptyStar;
        } else if(per >= 0.4 && per < 0.5) {
            stars [0].texture = fullStar;
            stars [1].texture = fullStar;
            stars [2].texture = emptyStar;
            stars [3].texture = emptyStar;
            stars [4].texture = emptyStar;
        } else if(per >= 0.5 && per < 0.6) {
            stars [0].texture = fullStar;
            stars [1].texture = fullStar;
            stars [2].texture = halfStar;
            stars [3].texture = emptyStar;
            stars [4].texture = emptyStar;
        } else if(per >= 0.6 && per < 0.7) {
            stars [0].texture = fullStar;
            stars [1].texture = fullStar;
            stars [2].texture = fullStar;
            stars [3].texture = emptyStar;
            stars [4].texture = emptyStar;
        } else if(per >= 0.7 && per < 0.8) {
            stars [0].texture = fullStar;
            stars [1].texture = fullStar;
            stars [2].texture = fullStar;
            stars [3].texture = halfStar;
            stars [4].texture = emptyStar;
        } else if(per >= 0.8 && per < 0.9) {
            stars [0].texture = fullStar;
            stars [1].texture = fullStar;
            stars [2].texture = fullStar;
            stars [3].texture = fullStar;
            stars [4].texture = emptyStar;
        } else if(per >= 0.9 && per < 1) {
            stars [0].texture = fullStar;
            stars [1].texture = fullStar;
            stars [2].texture = fullStar;
            stars [3].texture = fullStar;
            stars [4].texture = halfStar;
        } else if (per >= 1) {
            stars [0].texture = fullStar;
            stars [1].texture = fullStar;
            stars [2].texture = fullStar;
            stars [3].texture = fullStar;
            stars [4].texture = fullStar;
        }
    }

    /// <summary>
    /// Uses the same half-star steps as ConfigurePercentages, but per hundred plays. For example,
    /// 250 plays gives one full star, and 1000 or more gives five full stars. It also writes the
    /// play count label.
    /// </summary>
    private void ConfigureTotalPlays(int totalPlays) {
        playerTimes.text = totalPlays.ToString();
        if (totalPlays < 100) {
            playerTimesStars [0].texture = emptyStar;
            playerTimesStars [1].texture = emptyStar;
            playerTimesStars [2].texture = emptyStar;
            playerTimesStars [3].texture = emptyStar;
            playerTimesStars [4].texture = emptyStar;
        } else if(totalPlays >= 100 && totalPlays < 200) {
            playerTimesStars [0].texture = halfStar;
            playerTimesStars [1].texture = emptyStar;
            playerTimesStars [2].texture = emptyStar;
            playerTimesStars [3].texture = emptyStar;
            playerTimesStars [4].texture = emptyStar;
        } else if(totalPlays >= 200 && totalPlays < 300) {
            playerTimesStars [0].texture = fullStar;
            playerTimesStars [1].texture = emptyStar;
            playerTimesStars [2].texture = emptyStar;
            playerTimesStars [3].texture = emptyStar;
            playerTimesStars [4].texture = emptyStar;
        } else if(totalPlays >= 300 && totalPlays < 400) {
            playerTimesStars [0].texture = fullStar;
            playerTimesStars [1].texture = halfStar;
            playerTimesStars [2].texture = emptyStar;
            playerTimesStars [3].texture = emptyStar;
            playerTimesStars [4].texture = emptyStar;
        } else if(totalPlays >= 400 && totalPlays < 500) {
            playerTimesStars [0].texture = fullStar;
            playerTimesStars [1].texture = fullStar;
            playerTimesStars [2].texture = emptyStar;
            playerTimesStars [3].texture = emptyStar;
            playerTimesStars [4].texture = emptyStar;
        } else if(totalPlays >= 500 && totalPlays < 600) {
            playerTimesStars [0].texture = fullStar;
            playerTimesStars [1].texture = fullStar;
            playerTimesStars [2].texture = halfStar;
            playerTimesStars [3].texture = emptyStar;
            playerTimesStars [4].texture = emptyStar;
        } else if(totalPlays >= 600 && totalPlays < 700) {
            playerTimesStars [0].texture = fullStar;
            playerTimesStars [1].texture = fullStar;
            playerTimesStars [2].texture = fullStar;
            playerTimesStars [3].texture = emptyStar;
            playerTimesStars [4].texture = emptyStar;
        } else if(totalPlays >= 700 && totalPlays < 800) {
            playerTimesStars [0].texture = fullStar;
            playerTimesStars [1].texture = fullStar;
            playerTimesStars [2].texture = fullStar;
            playerTimesStars [3].texture = halfStar;
            playerTimesStars [4].texture = emptyStar;
        } else if(totalPlays >= 800 && totalPlays < 900) {
            playerTimesStars [0].texture = fullStar;
            playerTimesStars [1].texture = fullStar;
            playerTimesStars [2].texture = fullStar;
            playerTimesStars [3].texture = fullStar;
            playerTimesStars [4].texture = emptyStar;
        } else if(totalPlays >= 900 && totalPlays < 1000) {
            playerTimesStars [0].texture = fullStar;
            playerTimesStars [1].texture = fullStar;
            playerTimesStars [2].texture = fullStar;
            playerTimesStars [3].texture = fullStar;
            playerTimesStars [4].texture = halfStar;
        } else if(totalPlays >= 1000) {
            playerTimesStars [0].texture = fullStar;
            playerTimesStars [1].texture = fullStar;
            playerTimesStars [2].texture = fullStar;
            playerTimesStars [3].texture = fullStar;
            playerTimesStars [4].texture = fullStar;
        }
    }

    /// <summary>
    /// Rebuilds the picture object from the URI stored on the user and refreshes it, so its fields,
    /// including _id, are loaded before DownloadBody uses them. A failed refresh only hides the
    /// loading alert and leaves the current picture as it is.
    /// </summary>
    private void DownloadProfilePicture() {
        KiiObject obj = KiiObject.CreateByUri(new Uri(user.GetString("picture_object_uri")));
        obj.Refresh((refreshObj, e) =>
        {
            if (e != null)
            {
                applicationController.alertViewController.Hide ();
                return;
            }
            DownloadBody (refreshObj);
            Debug.Log ("METEOG DownloadProfilePicture()");
        });
    }

    /// <summary>
    /// Uses a file under persistentDataPath, named by the object's _id, as a cache. A missing file
    /// is created and filled from the cloud; an existing one is loaded with no network call. The
    /// texture shown is the placeholder made first, so it stays blank until LoadImage fills it.
    /// </summary>
    void DownloadBody (KiiObject obj) {
        profilePickDownloaded = new Texture2D(100, 100);
        profilePicture.texture = profilePickDownloaded;
        if (!File.Exists (Application.persistentDataPath + "/" + obj.GetString ("_id"))) {
            FileStream fs = new FileStream (Application.persistentDataPath + "/" + obj.GetString ("_id"), FileMode.Create);
            Debug.Log ("METEOG " + Application.persistentDataPath + "/" + obj.GetString ("_id"));
            // The file stream is handed to the download and closed in its completion callback,
            // before the file is read back. That way the written bytes are on disk and the file is
            // no longer held open.
            obj.DownloadBody(fs,
                (downloadedObj, s, e2) =>
                {
                    s.Close();

                    if (e2 != null)
                    {
                        // On a failed download the placeholder texture stays blank, and the empty
                        // cache file goes so that the next visit downloads again.
                        File.Delete (Application.persistentDataPath + "/" + obj.GetString ("_id"));
                        return;
                    }
                    profilePickDownloaded.LoadImage(System.IO.File.ReadAllBytes(Application.persistentDataPath + "/" + obj.GetString ("_id")));
                    profilePickDownloaded.Apply();
                    applicationController.alertViewController.Hide ();
                    Debug.Log ("METEOG DownloadBody(KiiObject obj) 1");
                },
                (downloadingObj, progress) =>
                {
                    Debug.Log ("METEOG downloadingObj");
                });
            // The alert is hidden right after the download is started, not when it ends.
            applicationController.alertViewController.Hide ();
        } else {
            profilePickDownloaded.LoadImage(System.IO.File.ReadAllBytes(Application.persistentDataPath + "/" + obj.GetString ("_id")));
            profilePickDownloaded.Apply();
            applicationController.alertViewController.Hide ();
            Debug.Log ("METEOG DownloadBody(KiiObject obj) 2");
        }
    }

    /// <summary>
    /// A coroutine that waits for the request and shows the fetched texture only when the response
    /// has a body. It hides the loading alert either way, and the using block disposes of the
    /// request when the coroutine finishes.
    /// </summary>
    IEnumerator GetTexture(string url) {
        using (WWW www = new WWW(url)) {
            yield return www;
            if (www != null && www.size != 0) {
                profilePicture.texture = www.texture;
            }
            applicationController.alertViewController.Hide ();
        }
    }

    /// <summary>
    /// Handler for KiiHelper's download event. It reads the whole stream into one buffer and
    /// decodes it into a fresh texture. An empty stream leaves the blank placeholder shown, and the
    /// loading alert is hidden in both cases.
    /// </summary>
    private void ObjectDownloaded(KiiObject obj, Stream stream)
    {
        profilePickDownloaded = new Texture2D(100, 100);
        profilePicture.texture = profilePickDownloaded;
        Debug.Log ("METEOG ObjectDownloaded(KiiObject obj, Stream stream)");
        if (stream.Length != 0)
        {
            byte[] bytes = new byte[stream.Length];
            stream.Read(bytes, 0, (int)stream.Length);
            profilePickDownloaded.LoadImage(bytes);
            profilePickDownloaded.Apply();

            profilePicture.texture = profilePickDownloaded;
        }
        applicationController.alertViewController.Hide ();
    }

    /// <summary>
    /// Takes the toggle that changed and ignores one turning off, so the value tracks the last
    /// toggle turned on. The stored gender is that toggle's GameObject name, which SetProfile
    /// compares against "Male".
    /// </summary>
    public void SetCurrentGender(Toggle toggle)
    {
        if (toggle.isOn)
        {
            currentGender = toggle.name;
        }
    }

    /// <summary>
    /// Called from OnDisable and again from ObjectUploaded, so a photo upload while the screen is
    /// open writes the form once then and again on leaving.
    /// </summary>
    private void SaveProfileData()
    {
        Debug.Log ("ZZZZZZZZZZZZZ :" + (_birthdayDay.value == 0));
        // Index 0 in any birthday dropdown counts as not chosen. No user (the screen was shown
        // with no one logged in), an empty alias or an unchosen date skips the whole save without
        // telling the player.
        if (user == null || string.IsNullOrEmpty(_alias.text) || _birthdayDay.value == 0 || _birthdayMonth.value == 0 || _birthdayYear.value == 0) {
            
        } else {
            // The analytics event is logged before the date check, so it is sent even when the
            // date then fails.
            RegisterAnalyticsBasics();
            profileData.Displayname = _alias.text;

            dayValue = _birthdayDay.value;
            monthValue = _birthdayMonth.value;
            yearValue = _birthdayYear.value;

            // The date is checked only for a logged-in user: the option texts joined as
            // year-month-day must parse. For example, day 31 in a 30-day month fails, shows the
            // invalid-date alert with an OK button, and returns without saving.
            if (applicationController.userLogged) {
                DateTime x;
                if (!(DateTime.TryParse (_birthdayYear.options [yearValue].text + "-" + _birthdayMonth.options [monthValue].text + "-" + _birthdayDay.options [dayValue].text, out x))) {
                    Debug.Log ("false:" + x);
                    applicationController.alertViewController.SetDescription (I2.Loc.LocalizationManager.GetTranslation("invalid_date"));
                    applicationController.alertViewController.SetButton1 (I2.Loc.LocalizationManager.GetTranslation("ok"), () => {
                        applicationController.alertViewController.Hide ();
                    });
                    applicationController.alertViewController.Show ();
                    return;
                }
                Debug.Log ("true:" + x);
            }
            // Stored as day/month/year from the option texts, the layout that Show and
            // RegisterAnalyticsBasics parse with dd/MM/yyyy.
            profileData ["birthday"] = (_birthdayDay.options [dayValue].text + "/" + _birthdayMonth.options [monthValue].text + "/" + _birthdayYear.options [yearValue].text);
            // Written on every save, whatever value currentGender holds.
            profileData ["gender"] = currentGender;
              
            if (imagePicked && currentUri != null) {
                profileData ["picture_uri"] = pictureUri;
                // The picture fields are written only after an image picked during this session
                // was uploaded. Otherwise the stored values are left as they are.
                profileData ["picture_object_uri"] = currentUri;
            }

            // Update sends profileData to the cloud. The callback ignores any error and puts the
            // picked texture in the preview.
            this.user.Update (null, profileData, (user, e) => {
                if (e != null) {
                }
                profilePicture.texture = picturePicked;
            });
            Debug.Log ("METEOG Updated");
        }
    }

    /// <summary>
    /// Opens the native picker, which reports back through NativeToolkit.OnImagePicked. That event
    /// reaches ImagePicked only while the screen is enabled for a logged-in user.
    /// </summary>
    public void OnPickImagePress () {
        NativeToolkit.PickImage ();
    }

    /// <summary>
    /// Shows the picked image at once and starts the upload chain. It creates an object in the
    /// "Pictures" app bucket whose "user" field is the current user's ID, and ObjectCreated
    /// continues once KiiHelper reports the new object.
    /// </summary>
    void ImagePicked (Texture2D img, string path) {
        imagePicked = true;
        picturePicked = img;
        imagePath = path;
        profilePicture.texture = picturePicked;
        Debug.Log ("METEOG Image Picked");
        KiiHelper.CreateObjectInAppBucket (
            "Pictures",
            new string[] {"user"},
            new object[] {user.ID});
    }

    /// <summary>
    /// Scales the picked texture down to at most 720 pixels high, keeping its aspect ratio, then
    /// encodes it as JPEG and uploads it as the new object's body. For example, 1080 × 1920 becomes
    /// 1080 × 720 / 1920 = 405 wide by 720 high. Images 720 high or less keep their size.
    /// </summary>
    void ObjectCreated (KiiObject obj) {
        Debug.Log ("METEOG object created");
        Debug.Log ("METEOG " + picturePicked);
        int width = picturePicked.width;
        int height = picturePicked.height;
        if (picturePicked.height > 720) {
            // Multiplying before the integer division keeps the width from losing more than the
            // final fraction.
            width = (picturePicked.width * 720) / picturePicked.height;
            height = 720;
        }
        TextureScale.Bilinear(picturePicked, width, height);
        MemoryStream stream = new MemoryStream (picturePicked.EncodeToJPG());
        KiiHelper.UploadBodyToObject (obj, stream, "image/jpg");
    }

    /// <summary>
    /// Runs on each progress report and keeps the loading alert up during the upload.
    /// </summary>
    void ObjectUploading(KiiObject obj, float progress) {
        Debug.Log("Uploading: " + (progress*100) + "%");
        applicationController.alertViewController.SetDescription(I2.Loc.LocalizationManager.GetTranslation("loading"));
        applicationController.alertViewController.Show();
    }

    /// <summary>
    /// currentUri must be set before SaveProfileData is called, so that this save includes the
    /// picture fields. The object is published only afterwards.
    /// </summary>
    void ObjectUploaded(KiiObject obj) {
        currentUri = obj.Uri;
        applicationController.alertViewController.Hide();
        Debug.Log ("METEOG Image Uploaded");
        SaveProfileData ();
        KiiHelper.PublishObject (obj);
    }

    /// <summary>
    /// Keeps the published URL so the next save writes it as picture_uri.
    /// </summary>
    void ObjectPublished(KiiObject obj, string url) {
        pictureUri = url;
        Debug.Log ("METEOG Image Published");
    }

    /// <summary>
    /// Logs a PROFILE / CHANGE PROFILE event with the same custom dimensions as Show. It reaches
    /// the singleton's controllers through locals that hide the inherited fields, and returns
    /// without logging when there is no instance. Age and gender come from the values stored before
    /// this save, not from the form.
    /// </summary>
    private void RegisterAnalyticsBasics() {
        ApplicationController applicationController;
        NavigationController navigationController;
        if(ApplicationController.GetInstance() != null) {
            applicationController = ApplicationController.GetInstance();
            navigationController = applicationController.navigationController;
        } else {
            return;
        }

        string eventAction = "CHANGE PROFILE";
        string eventLabel = "PROFILE MODIFIED";
        string code = string.Empty;
        string age = string.Empty;
        string gender = string.Empty;
        if (KiiUser.CurrentUser.Has ("code")) {
            code = KiiUser.CurrentUser.GetString ("code");
        }

        if (KiiUser.CurrentUser.Has ("birthday")) {
            string format = "dd/MM/yyyy";
            System.DateTime now = System.DateTime.Now;
            System.DateTime dt;
            if (KiiUser.CurrentUser.GetString ("birthday").Contains("s")) {
                dt = System.DateTime.ParseExact (KiiUser.CurrentUser.GetString ("birthday").Substring (0, 10), format, System.Globalization.CultureInfo.InvariantCulture);
            } else {
                dt = System.DateTime.ParseExact (KiiUser.CurrentUser.GetString ("birthday"), format, System.Globalization.CultureInfo.InvariantCulture);
            }
            int nowValue = (now.Year * 100 + now.Month) * 100 + now.Day;
            int birthdayCalculate = (dt.Year * 100 + dt.Month) * 100 + dt.Day;
            age = ((nowValue - birthdayCalculate)/10000).ToString();
        }
        if (KiiUser.CurrentUser.Has ("gender")) {
            gender = KiiUser.CurrentUser.GetString ("gender");
        }
        applicationController.googleAnalytics.LogEvent (new EventHitBuilder ()
            .SetEventCategory ("PROFILE")
            .SetEventAction (eventAction)
            .SetEventLabel (eventLabel)
            .SetEventValue (1)
            .SetCustomDimension (1, "User")
            .SetCustomDimension (2, code)
            .SetCustomDimension (3, age)
            .SetCustomDimension (4, gender)
            .SetCustomDimension (5, UnityEngine.Application.version)
            .SetCustomDimension (6, navigationController.currentView.GetComponent<GenericViewController> ().viewName)
            .SetCustomDimension (7, navigationController.previousView.GetComponent<GenericViewController> ().viewName)
            .SetCustomDimension (8, UnityEngine.Application.platform.ToString ())
            .SetCustomDimension (9, KiiUser.CurrentUser.ID)
            .SetCustomDimension (10, applicationController.countryController.geoCity)
            .SetCustomDimension (11, applicationController.countryController.geoAdArea)
            .SetCustomDimension (12, applicationController.countryController.geoCountry)
        );
    }

}
