/*
 * Shows a list of news items from the Kii "News" bucket and, in admin mode, provides a form that
 * creates or edits those items with an optional JPEG image. OnEnable subscribes to KiiHelper and
 * AccuWeather events, loads either regular or expert items, and starts a chain of topic callbacks
 * that ends with the user subscribed to "newsNotifications". Each query result is turned into an
 * inactive card; CreateObject refreshes the object, fills the card, counts a view and then
 * downloads and caches the image. Saving with an image runs a chain of steps: save, then
 * ObjectCreated or ObjectUpdatedWithNewImage uploads the body, then ObjectUploaded publishes it,
 * then ObjectPublished stores the published URL. Non-admin loads also schedule a local
 * notification for each upcoming item.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine.EventSystems;
using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using KiiCorp.Cloud.Storage;
using SimpleJSON;

public class NewsViewController : GenericViewController
{
    /// <summary>
    /// True once SelectImage has a texture; CreateNew then flags the object with "body" and uploads
    /// the image after the save.
    /// </summary>
    private bool imageUpload;
    /// <summary>
    /// Set just before a save so ShowDialog shows the "saved" message; it is reset on save failure
    /// and by Reload.
    /// </summary>
    private bool newsCreated = false;
    private bool newsUpdated = false;
    private IEnumerator coroutine;

    /// <summary>
    /// Cards currently shown; CreateObject adds a card only after its object has been refreshed and
    /// the card has been filled.
    /// </summary>
    private List<GameObject> newsComponents = new List<GameObject>();
    /// <summary>
    /// City rows built by ShowListOfCities; they are destroyed on the next search or when the panel
    /// closes.
    /// </summary>
    private List<GameObject> listOfCityComponent = new List<GameObject>();

    public GameObject newsPanel;
    public Transform newsPanelParent;

    public Text titletext;
    public InputField title;
    public Text descriptiontext;
    public InputField description;
    public Text text;
    public InputField textfield;
    public Text authortext;
    public InputField author;
    public Text datetext;
    public InputField date;
    public InputField region;
    public Toggle expert;

    public Button update;
    public Button save;
    public Button buttonUploadPhoto;
    public Button buttonUpdatePhoto;


    public GameObject cityComponent;
    public GameObject cityPanel;
    public Transform cityParent;

    /// <summary>
    /// Card picked by OnItemClicked. UpdateNews reads its newsUri, so it must be set before an
    /// update.
    /// </summary>
    private GameObject newsToEdit;
    /// <summary>
    /// JPEG bytes from SelectImage; ObjectCreated and ObjectUpdatedWithNewImage wrap them in a
    /// MemoryStream for upload.
    /// </summary>
    private byte[] textureToUpload;
    private Uri currentUri;
    private string url = string.Empty;
    private KiiCorp.Cloud.Unity.KiiPushPlugin kiiPushPlugin;
    /// <summary>
    /// Same meaning as imageUpload for the edit path; SelectImage sets both flags, and Reload
    /// clears both.
    /// </summary>
    private bool imageUpdate;
    /// <summary>
    /// Chooses whether OnEnable reloads the expert list or the regular list; LoadNews and
    /// LoadExpert set it, so the last list loaded is shown again on the next enable.
    /// </summary>
    public bool expertBool = false;
    /// <summary>
    /// Spinner; it is hidden once a card has been filled, or straight away when a query returns no
    /// items.
    /// </summary>
    public GameObject loadIcon;


    [SerializeField]
    private WebGlBridge _webGlBridge;


    /// <summary>
    /// In admin mode the form starts in "create" state: the update buttons are hidden, no item is
    /// being edited, and Reload clears the fields and flags.
    /// </summary>
    void Awake(){
        Initialize ();
        viewName = "NEWS_VIEW";
        viewType = ViewTypes.CONTENT_PANEL;
        if (applicationController.adminMode) {
            update.gameObject.SetActive (false);
            buttonUpdatePhoto.gameObject.SetActive (false);
            newsToEdit = null;
            imageUpload = false;
            newsCreated = false;
            newsUpdated = false;
            expert.isOn = false;
            Reload ();
        }

    }

    void Start(){
        // GameObject.Find needs an active object named "KiiPushPlugin" in the scene; if there is
        // none, GetComponent is called on null and Start throws.
        kiiPushPlugin = GameObject.Find ("KiiPushPlugin").GetComponent<KiiCorp.Cloud.Unity.KiiPushPlugin> ();
        kiiPushPlugin.OnPushMessageReceived += (message) => {
            /* Called when a push notification has arrived */
            switch (message.PushMessageType) {
            case ReceivedMessage.MessageType.KII_NOTIFICATION:
                break;
            case ReceivedMessage.MessageType.KII_MESSAGE:
                break;
            }
        };
    }


    /// <summary>
    /// The selected image is stored, not uploaded. Both flags are set, so whichever of CreateNew or
    /// UpdateNews runs next uploads it after its save succeeds.
    /// </summary>
    public void SelectImage()
    {
        _webGlBridge.SelectImage(100, "news", (bool success, Texture2D texture, string url) => {

            if (texture != null)
            {
                // Re-encoding as JPEG matches the "image/jpeg" content type used when the body is
                // uploaded.
                textureToUpload = texture.EncodeToJPG();
                this.url = url;
                imageUpload = true;
                imageUpdate = true;
            }
        });
    }

    /// <summary>
    /// The date uses the invariant yyyy/MM/dd form. The queries compare "date" as text, and
    /// zero-padded year/month/day strings sort in the same order as the days they name.
    /// </summary>
    void InitializeNew(){
        author.text = KiiUser.CurrentUser.Email;
        date.text = DateTime.Now.ToString ("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Every handler added here must be removed in OnDisable; otherwise each re-enable would add a
    /// second copy and every callback would run twice.
    /// </summary>
    void OnEnable(){
        if (!applicationController.adminMode) {
            applicationController.topMenuViewController.SetTitle (I2.Loc.LocalizationManager.GetTranslation ("community"));
            applicationController.topMenuViewController.bannerController.UpdateBannerViews();
        }

        KiiHelper.OnObjectCreatedInAppBucket += ObjectCreated;
        KiiHelper.OnObjectUploaded += ObjectUploaded;
        KiiHelper.OnObjectUploading += ObjectUploading;
        KiiHelper.OnObjectPublished += ObjectPublished;
        KiiHelper.OnObjectDownloaded += ObjectDownloaded;
        KiiHelper.OnTopicExistChecked += TopicExist;
        KiiHelper.OnUserTopicCreated += TopicCreated;
        KiiHelper.OnTopicSubscriptionChecked += TopicSubscriptionChecked;
        KiiHelper.OnTopicSubscribed += TopicSubscribed;
        KiiHelper.OnObjectRetrievedFromAppBucket += ObjectRetrieved;


        AccuWeatherAPIController.AutoCompleteRetrieved += ShowListOfCities;


        // Cards from an earlier visit are destroyed before the reload, so an item is not shown
        // twice.
        foreach (var news in newsComponents) {
            Destroy (news);
        }
        if (applicationController.userLogged) {
            if (expertBool) {
                LoadExpert ();
            } else {
                LoadNews ();
            }

            if (applicationController.adminMode) {
                InitializeNew ();
            }
        }


        // Starts the topic chain: TopicExist, then either TopicCreated or
        // TopicSubscriptionChecked, then TopicSubscribed.
        if (applicationController.userLogged) {
            KiiHelper.TopicExists (KiiUser.CurrentUser.Topic ("newsNotifications"));
        }
    }

    /// <summary>
    /// Waits one second, then repeats the setup in OnEnable. It does not add ObjectRetrieved to the
    /// retrieval event, and it calls TopicExists without checking userLogged.
    /// </summary>
    IEnumerator EnableCallbacks(){
        yield return new WaitForSeconds (1f);
        if (!applicationController.adminMode) {
            applicationController.topMenuViewController.SetTitle (I2.Loc.LocalizationManager.GetTranslation ("community"));
        }

        KiiHelper.OnObjectCreatedInAppBucket += ObjectCreated;
        KiiHelper.OnObjectUploaded += ObjectUploaded;
        KiiHelper.OnObjectUploading += ObjectUploading;
        KiiHelper.OnObjectPublished += ObjectPublished;
        KiiHelper.OnObjectDownloaded += ObjectDownloaded;
        KiiHelper.OnTopicExistChecked += TopicExist;
        KiiHelper.OnUserTopicCreated += TopicCreated;
        KiiHelper.OnTopicSubscriptionChecked += TopicSubscriptionChecked;
        KiiHelper.OnTopicSubscribed += TopicSubscribed;

        AccuWeatherAPIController.AutoCompleteRetrieved += ShowListOfCities;
        foreach (var news in newsComponents) {
            Destroy(news);
        }
        if(applicationController.userLogged){
            if (expertBool) {
                LoadExpert ();
            } else {
                LoadNews ();
            }
            if (applicationController.adminMode) {
                InitializeNew ();
            }
        }

        KiiHelper.TopicExists (KiiUser.CurrentUser.Topic ("newsNotifications"));
    }

    /// <summary>
    /// Admin mode lists every item, newest first, through KiiHelper; the result comes back through
    /// OnObjectRetrievedFromAppBucket to ObjectRetrieved. Other users run a direct, filtered query
    /// for ten items.
    /// </summary>
    public void LoadNews(){
        loadIcon.SetActive (true);
        expertBool = false;
        if (applicationController.adminMode) {

            var query = new KiiQuery ();
            query.SortByDesc ("date");
            KiiHelper.RetrieveObjectsFromAppBucket (query, "News");
        } else {
            var userLocale = applicationController.countryController;
            // Matches non-expert items dated today or earlier in the stored news language. An item
            // also needs one of these: all three location fields empty (global), the user's city,
            // the "country-area" pair, or the user's country. For example, geoCountry "XX" with
            // geoAdArea "YY" matches administrativeArea "XX-YY".
            var query = new KiiQuery (KiiClause.And (KiiClause.LessThanOrEqual ("date", DateTime.Now.ToString ("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture)), KiiClause.Equals ("expert", false), KiiClause.Equals ("language", PlayerPrefs.GetString ("NewsLanguage")),
                KiiClause.Or (
                    KiiClause.And (KiiClause.Equals ("country", string.Empty), KiiClause.Equals ("city", string.Empty), KiiClause.Equals ("administrativeArea", string.Empty)),
                    KiiClause.And (KiiClause.Equals ("city", userLocale.geoCity)),
                    KiiClause.Equals ("administrativeArea", userLocale.geoCountry + "-" + userLocale.geoAdArea),
                    KiiClause.Equals ("country", userLocale.geoCountry)
                )));
            query.SortByDesc ("date");
            query.Limit = 10;
            Kii.Bucket ("News").Query (query, (result, e) => {
                if (e != null) {
                    // On a query error the same method is handed to KiiHelper.RetryLater as a
                    // coroutine. OnDisable's StopAllCoroutines cancels any retry that is still
                    // pending.
                    StartCoroutine (KiiHelper.RetryLater (LoadNews));
                    return;
                }
                // Called directly because this path does not go through KiiHelper's retrieval
                // event. The future-item query runs only after the current list has arrived.
                ObjectRetrieved (result, "News");
                LoadFutureNews ();
            });
        }
    }

    /// <summary>
    /// Same filter as the non-admin LoadNews, but with expert set to true. It has no admin branch
    /// and does not schedule notifications for upcoming items.
    /// </summary>
    public void LoadExpert(){
        loadIcon.SetActive (true);
        expertBool = true;
        var userLocale = applicationController.countryController;
        var query = new KiiQuery (KiiClause.And (KiiClause.LessThanOrEqual ("date", DateTime.Now.ToString ("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture)), KiiClause.Equals ("expert", true), KiiClause.Equals ("language", PlayerPrefs.GetString ("NewsLanguage")),
            KiiClause.Or (
                KiiClause.And (KiiClause.Equals ("country", string.Empty), KiiClause.Equals ("city", string.Empty), KiiClause.Equals ("administrativeArea", string.Empty)),
                KiiClause.And (KiiClause.Equals ("city", userLocale.geoCity)),
                KiiClause.Equals ("administrativeArea", userLocale.geoCountry + "-" + userLocale.geoAdArea),
                KiiClause.Equals ("country", userLocale.geoCountry)
            )));
        query.SortByDesc ("date");
        query.Limit = 10;
        Kii.Bucket("News").Query(query, (result, e) => {
            if(e != null){
                StartCoroutine (KiiHelper.RetryLater (LoadExpert));
                return;
            }
            ObjectRetrieved(result, "News");
        });
    }

    /// <summary>
    /// Uses a strict "greater than today" date filter, so it finds only upcoming non-expert items
    /// for notifications. Errors are dropped without a retry.
    /// </summary>
    public void LoadFutureNews(){
        var userLocale = applicationController.countryController;
        var query = new KiiQuery (KiiClause.And (KiiClause.GreaterThan ("date", DateTime.Now.ToString ("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture)), KiiClause.Equals ("expert", false), KiiClause.Equals ("language", PlayerPrefs.GetString ("NewsLanguage")),
            KiiClause.Or (
                KiiClause.And (KiiClause.Equals ("country", string.Empty), KiiClause.Equals ("city", string.Empty), KiiClause.Equals ("administrativeArea", string.Empty)),
                KiiClause.And (KiiClause.Equals ("city",  userLocale.geoCity)),
                KiiClause.Equals ("administrativeArea", userLocale.geoCountry + "-" + userLocale.geoAdArea),
                KiiClause.Equals ("country", userLocale.geoCountry)
            )));
        query.SortByDesc ("date");
        query.Limit = 10;
        Kii.Bucket("News").Query(query, (result, e) => {
            if(e != null){
                return;
            }
            PrepareNotification (result);
        });
    }

    /// <summary>
    /// A marker file per publication day means at most one notification per day is scheduled, even
    /// across reloads. The file is created before scheduling, so a later load skips that day.
    /// </summary>
    private void PrepareNotification(KiiQueryResult<KiiObject> news){
        foreach (var obj in news) {
            var newsDate = DateTime.Parse(obj.GetString("date"));
            // The name joins year, month and day without padding; for example, year Y, month 3 and
            // day 7 give "n" followed by Y and then "37".
            if (!File.Exists (Application.persistentDataPath + "/n" + newsDate.Year+newsDate.Month+newsDate.Day)) {
                File.Create (Application.persistentDataPath + "/n" + newsDate.Year+newsDate.Month+newsDate.Day).Dispose ();
                // The notification fires at 11:00 local time on the item's day. The gap is passed
                // in seconds, and the cast to long drops any fraction of a second.
                DateTime date = new DateTime (newsDate.Year, newsDate.Month, newsDate.Day,11,0,0);
                TimeSpan difference = date.Subtract (DateTime.Now);
                ScheduleLocalNotification(CreateNotification ((long) difference.TotalSeconds, VoxelBusters.NativePlugins.eNotificationRepeatInterval.NONE, obj.GetString("title"), obj.GetString("description")));
            }
        }
    }

    /// Schedules the local notification.
    string ScheduleLocalNotification(VoxelBusters.NativePlugins.CrossPlatformNotification _notification)
    {
        return NPBinding.NotificationService.ScheduleLocalNotification(_notification);
    }

    /// Create a CrossPlatformNotification instance with the given atttributes.
    VoxelBusters.NativePlugins.CrossPlatformNotification CreateNotification(long _fireAfterSec, VoxelBusters.NativePlugins.eNotificationRepeatInterval _repeatInterval, string title, string body)
    {
        // UserInfo carries one fixed "data" entry; nothing here reads it back.
        System.Collections.IDictionary _userInfo   = new System.Collections.Generic.Dictionary <string, string>();
        _userInfo ["data"]  = "custom data";

        // Configure iOS properties
        VoxelBusters.NativePlugins.CrossPlatformNotification.iOSSpecificProperties _iosProperties  = new VoxelBusters.NativePlugins.CrossPlatformNotification.iOSSpecificProperties();
        _iosProperties.HasAction			  = true;
        _iosProperties.AlertAction			  = "alert action";
        // Configure Android properties
        VoxelBusters.NativePlugins.CrossPlatformNotification.AndroidSpecificProperties _androidProperties  = new VoxelBusters.NativePlugins.CrossPlatformNotification.AndroidSpecificProperties();
        _androidProperties.ContentTitle		= title;
        _androidProperties.TickerText			= "ticker ticks over here";
        _androidProperties.LargeIcon			= "METEO_07.png";
        // Default Properties
        VoxelBusters.NativePlugins.CrossPlatformNotification _notification	= new VoxelBusters.NativePlugins.CrossPlatformNotification();
        _notification.AlertBody			= body;
        _notification.FireDate				= DateTime.Now.AddSeconds(_fireAfterSec);;
        _notification.RepeatInterval		= _repeatInterval;
        _notification.SoundName			= "Notification.mp3";
        _notification.UserInfo				= _userInfo;
        _notification.iOSProperties		= _iosProperties;
        _notification.AndroidProperties	= _androidProperties;


        return _notification;
    }

    /// <summary>
    /// StopAllCoroutines also cancels a pending ShowDialog. If the view is disabled during that
    /// wait, Reload does not run and the form keeps its values.
    /// </summary>
    void OnDisable(){
        StopAllCoroutines ();
        KiiHelper.OnObjectCreatedInAppBucket -= ObjectCreated;
        KiiHelper.OnObjectUploaded -= ObjectUploaded;
        KiiHelper.OnObjectUploading -= ObjectUploading;
        KiiHelper.OnObjectPublished -= ObjectPublished;
        KiiHelper.OnObjectDownloaded -= ObjectDownloaded;
        KiiHelper.OnTopicExistChecked -= TopicExist;
        KiiHelper.OnUserTopicCreated -= TopicCreated;
        KiiHelper.OnTopicSubscriptionChecked -= TopicSubscriptionChecked;
        KiiHelper.OnTopicSubscribed -= TopicSubscribed;
        KiiHelper.OnObjectRetrievedFromAppBucket -= ObjectRetrieved;


        AccuWeatherAPIController.AutoCompleteRetrieved -= ShowListOfCities;

        DeleteAllNews ();
    }

    /// <summary>
    /// Destroys the card objects but leaves the list's entries in place.
    /// </summary>
    void DeleteAllNews(){
        foreach (var news in newsComponents) {
            Destroy (news);
        }
    }

    /// <summary>
    /// Location is stored only as "city", taken from the region field, with country and
    /// administrativeArea empty. Such an item reaches users only through the city clause, or as
    /// global when the region field is empty.
    /// </summary>
    public void CreateNew(){
        var newObj = Kii.Bucket ("News").NewKiiObject();
        newObj ["title"] = title.text;
        newObj ["description"] = description.text;
        newObj ["date"] = date.text;
        newObj ["text"] = textfield.text;
        newObj ["author"] = author.text;
        newObj ["region"] = region.text;
        newObj ["language"] = PlayerPrefs.GetString ("NewsLanguage");
        newObj ["city"] = region.text;
        newObj ["country"] = string.Empty;
        newObj ["administrativeArea"] = string.Empty;
        if (expert.isOn) {
            newObj ["expert"] = true;
        } else {
            newObj ["expert"] = false;
        }
        // The flag is set before the asynchronous save so that ShowDialog, started from the
        // callback, knows which message to show.
        newsCreated = true;
        if(imageUpload){
            // "body" tells DownloadBody that an image exists for this object. It is written before
            // the upload, so a card can briefly show an item whose image is not published yet.
            newObj ["body"] = true;
        }
        newObj.Save((savedObj, e) => {
            if (e != null) {
                newsCreated = false;
                applicationController.alertViewController.SetDescription ("Unexpected error");
                applicationController.alertViewController.SetButton1 ("Accept", () => { applicationController.alertViewController.Hide (); });
                applicationController.alertViewController.Show ();
                return;
            }
            if(imageUpload){
                // Starts the image chain. ObjectCreated uploads the bytes, KiiHelper raises
                // OnObjectUploaded, ObjectUploaded publishes the body, and ObjectPublished stores
                // the published URL.
                ObjectCreated(savedObj);
            }
            StartCoroutine (ShowDialog ());
        });
    }

    /// <summary>
    /// Reloads the stored object by the card's URI before writing the form fields over it.
    /// Language, country and administrativeArea are left as they were.
    /// </summary>
    public void UpdateNews(){
        Uri uri = newsToEdit.GetComponent<NewsComponentController>().newsUri;
        var obj = KiiObject.CreateByUri (uri);
        obj.Refresh((obj2, e) => {
            if (e != null) {
                // A refresh failure returns without any alert, and newsUpdated stays false.
                return;
            }
            obj2 ["title"] = title.text;
            obj2 ["description"] = description.text;
            obj2 ["date"] = date.text;
            obj2 ["text"] = textfield.text;
            obj2 ["author"] = author.text;
            obj2 ["region"] = region.text;
            obj2 ["city"] = region.text;

            newsUpdated = true;

            if (imageUpdate) {
                obj2 ["body"] = true;
            }
            if (expert.isOn) {
                obj2 ["expert"] = true;
            } else {
                obj2 ["expert"] = false;
            }
            obj2.SaveAllFields (false, (updatedObj, e2) => {
                if (e2 != null) {
                    newsUpdated = false;
                    applicationController.alertViewController.SetDescription ("Unexpected error");
                    applicationController.alertViewController.SetButton1 ("Accept", () => { applicationController.alertViewController.Hide (); });
                    applicationController.alertViewController.Show ();
                    return;
                }
                if (imageUpdate) {
                    // With a new image, the bytes are uploaded through the same upload, publish
                    // and store-URL chain used for new items.
                    ObjectUpdatedWithNewImage (obj2);
                }
                StartCoroutine (ShowDialog ());
            });
        });

    }

    /// <summary>
    /// Runs only when an image is pending, called from CreateNew's save callback; it is also
    /// attached to KiiHelper.OnObjectCreatedInAppBucket. textureToUpload must already hold the JPEG
    /// bytes.
    /// </summary>
    void ObjectCreated(KiiObject obj){
        Debug.Log ("Object created");
        text.text = text.text + "\nObject created";
        var stream = new MemoryStream (textureToUpload);
        KiiHelper.UploadBodyToObject (obj, stream, "image/jpeg");
    }

    /// <summary>
    /// currentUri keeps the last uploaded object's URI. Publishing makes KiiHelper raise
    /// OnObjectPublished with the public URL.
    /// </summary>
    void ObjectUploaded(KiiObject obj){
        Debug.Log ("File uploaded");
        text.text = text.text + "\nFileUploaded";
        currentUri = obj.Uri;
        KiiHelper.PublishObject (obj);
    }

    void ObjectDownloaded(KiiObject obj, Stream stream){
    }

    /// <summary>
    /// KiiHelper's retrieval event can report other buckets; only "News" results are drawn.
    /// </summary>
    void ObjectRetrieved(KiiQueryResult<KiiObject> news, string bucketName){
        if (!bucketName.Equals ("News")) {
            return;
        }
        foreach (var component in newsComponents) {
            Destroy (component);
        }

        // Cards are created inactive and appear only after CreateObject's refresh fills them, so
        // empty cards are never shown.
        foreach (var n in news) {
            var newsCompo = Instantiate (newsPanel, newsPanelParent);
            newsCompo.SetActive (false);
            CreateObject(newsCompo, n);
        }

        // With results, the spinner is hidden by CreateObject's callback instead; with none, no
        // callback will come, so it is hidden here.
        if (news.Count == 0) {
            loadIcon.SetActive (false);
        }
    }

    /// <summary>
    /// Refreshes each object to get all of its fields, fills the card, and in admin mode also fills
    /// the body, region and expert fields. Every refresh also counts one view.
    /// </summary>
    private void CreateObject(GameObject newsComponent, KiiObject obj){
        obj.Refresh ((refreshedObj, e) => {
            newsComponent.GetComponent<NewsComponentController> ().newsTitleText.text = refreshedObj.GetString ("title");
            newsComponent.GetComponent<NewsComponentController> ().newsDescriptionText.text = refreshedObj.GetString ("description");
            newsComponent.GetComponent<NewsComponentController> ().newsDateText.text = refreshedObj.GetString ("date");
            newsComponent.GetComponent<NewsComponentController> ().newsUri = refreshedObj.Uri;
            if (refreshedObj.Has ("redir_url")) {
                newsComponent.GetComponent<NewsComponentController> ().url = refreshedObj.GetString ("redir_url");
            }
            if (applicationController.adminMode) {
                newsComponent.GetComponent<NewsComponentController> ().newsBodyText.text = refreshedObj.GetString ("text");
                newsComponent.GetComponent<NewsComponentController> ().newsUri = refreshedObj.Uri;
                newsComponent.GetComponent<NewsComponentController> ().newsRegionText.text = refreshedObj.GetString ("region");
                if (refreshedObj.Has ("expert")) {
                    newsComponent.GetComponent<NewsComponentController> ().setExpert (refreshedObj.GetBoolean ("expert"));
                } else {
                    newsComponent.GetComponent<NewsComponentController> ().setExpert (false);
                }

                Debug.Log (refreshedObj.GetString ("region"));
            }
            // The view counter is read from the refreshed copy, incremented and saved without
            // checking the result. A missing counter starts at 1. Admin loads count as views too.
            if (refreshedObj.Has ("views")) {
                int views = refreshedObj.GetInt ("views");
                views++;
                refreshedObj ["views"] = views;
                refreshedObj.Save ((savedObj, e1) => {
                });
            } else {
                refreshedObj ["views"] = 1;
                refreshedObj.Save ((savedObj, e1) => {
                });
            }
            newsComponent.SetActive (true);
            // The image is loaded after the card is visible, so text shows first and the picture
            // fills in when it is ready.
            DownloadBody (newsComponent, refreshedObj);
            newsComponents.Add (newsComponent);
            loadIcon.SetActive (false);
        });
    }

    /// <summary>
    /// Loads the published image into the card, reading it from a local cache file when present.
    /// Each failed attempt calls the method again with retry lowered by one; 10 attempts are
    /// allowed by default.
    /// </summary>
    void DownloadBody(GameObject newsComponent, KiiObject obj, int retry = 10){

        // "url" is written by ObjectPublished. Without it the image was never published, so there
        // is nothing to fetch.
        if (obj.Has ("url") == false) {
            Debug.Log (obj.GetString ("_id") + " has no url");
            return;
        }
        
        // The cache file is named by the text after the last dot in the stored URL.
        string[] urlArray = obj.GetString ("url").Split ('.');
        Texture2D texture = new Texture2D (100,100);
        Debug.Log ("Donwloading "+urlArray [urlArray.Length - 1]+" from "+obj.GetString ("_id")+" r "+retry);
        // The limit is checked only after the name is built, so the log line above also shows the
        // last attempt count.
        if (retry <= 0) {
            Debug.Log ("Too much retries for " + obj.GetString ("_id"));
            return;
        }
        if (obj.Has ("body")) {
            if (!File.Exists (Application.persistentDataPath + "/" + urlArray[urlArray.Length - 1])) {
                // FileMode.Create truncates any partial file. The stream is closed in the callback
                // before the file is read back.
                var downloadTo = new FileStream (Application.persistentDataPath + "/" + urlArray[urlArray.Length - 1], FileMode.Create);
                Debug.Log (Application.persistentDataPath + "/" + urlArray[urlArray.Length - 1]);
                obj.DownloadBody (downloadTo, (downloadedObj, s, e2) => {
                    s.Close();
                    if (e2 != null) {
                        DownloadBody (newsComponent, obj, retry - 1);
                        return;
                    } else {
                        texture.LoadImage (File.ReadAllBytes (Application.persistentDataPath + "/" + urlArray [urlArray.Length - 1]));
                        texture.Apply ();
                        // A decoded size with width or height equal to 8 counts as a bad file: the
                        // cached copy is deleted and the download is tried again.
                        if (texture.width != 8 && texture.height != 8) {
                            newsComponent.GetComponent<NewsComponentController> ().newsRawImage.texture = texture;
                            // The fitter keeps the image's proportions; for example, 800×600 gives
                            // 800/600 ≈ 1.33.
                            newsComponent.GetComponent<NewsComponentController> ().newsRawImage.GetComponent<AspectRatioFitter> ().aspectRatio = (float)texture.width / (float)texture.height;
                        } else {
                            File.Delete (Application.persistentDataPath + "/" + urlArray [urlArray.Length - 1]);
                            DownloadBody (newsComponent, obj, retry - 1);
                        }
                    }
                }, (downloadingObj, progress) => {
                });
            } else {
                FileInfo file = new FileInfo(Application.persistentDataPath + "/" + urlArray [urlArray.Length - 1]);
                // A zero-length cache file is treated as a failed earlier download; it is deleted
                // and fetched again.
                if (file.Length == 0) {
                    Debug.Log ("File is corrupted");
                    File.Delete (Application.persistentDataPath + "/" + urlArray [urlArray.Length - 1]);
                    DownloadBody (newsComponent, obj, retry - 1);
                } else {
                    texture.LoadImage (File.ReadAllBytes (Application.persistentDataPath + "/" + urlArray [urlArray.Length - 1]));
                    texture.Apply ();
                    if (texture.width != 8 && texture.height != 8) {
                        newsComponent.GetComponent<NewsComponentController> ().newsRawImage.texture = texture;
                        newsComponent.GetComponent<NewsComponentController> ().newsRawImage.GetComponent<AspectRatioFitter> ().aspectRatio = (float)texture.width / (float)texture.height;
                    } else {
                        File.Delete (Application.persistentDataPath + "/" + urlArray [urlArray.Length - 1]);
                        DownloadBody (newsComponent, obj, retry - 1);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Yields until the WWW request finishes, then assigns the downloaded texture. The using block
    /// disposes the request after that.
    /// </summary>
    IEnumerator GetTexture(GameObject component, string url) {
        using( WWW www =  new WWW(url))
        {
            yield return www;
            Debug.Log ("3");
            component.GetComponent<NewsComponentController> ().newsRawImage.texture = www.texture;
        }
    }

    public override void Show(bool value = true, string previousScreenPath = "")
    {
        // The previous screen path is always passed as empty. Hiding goes through the else branch,
        // which deactivates the view and so triggers OnDisable.
        base.Show(value, string.Empty);
        if (value)
        {
            string gender = string.Empty;
            string age = string.Empty;
            string code = string.Empty;
            if (KiiUser.CurrentUser.Has ("code")) {
                code = KiiUser.CurrentUser.GetString ("code");
            }
            if (KiiUser.CurrentUser.Has ("birthday")) {
                String format = "dd/MM/yyyy";

                DateTime today = DateTime.Now;
                DateTime birthday;
                // When the stored birthday contains an "s", only its first ten characters, the
                // dd/MM/yyyy part, are parsed. Either way ParseExact throws if the text does not
                // match that format.
                if (KiiUser.CurrentUser.GetString ("birthday").Contains ("s")) {
                    birthday = DateTime.ParseExact (KiiUser.CurrentUser.GetString ("birthday").Substring (0, 10), format, System.Globalization.CultureInfo.InvariantCulture);            
                } else {            
                    birthday = DateTime.ParseExact (KiiUser.CurrentUser.GetString ("birthday"), format, System.Globalization.CultureInfo.InvariantCulture);    
                }


                // Encoding both days as the integer (Y*100+M)*100+D and dividing the difference by
                // 10000 gives whole years. For example, the day before a 34th birthday gives
                // 339999, which becomes 33.
                int toIntToday = (today.Year * 100 + today.Month) * 100 + today.Day;
                int toIntBirthday = (birthday.Year * 100 + birthday.Month) * 100 + birthday.Day;
                age = ((toIntToday - toIntBirthday) / 10000).ToString();
            }
            if (KiiUser.CurrentUser.Has ("gender")) {
                gender = KiiUser.CurrentUser.GetString ("gender");
            }


            // Dimensions 6 and 7 read viewName from the current and previous views, so both must
            // exist when the screen is logged.
            applicationController.googleAnalytics.LogScreen(new AppViewHitBuilder()
                .SetScreenName(viewName)
                .SetCustomDimension(1, "User")
                .SetCustomDimension(2, code)
                .SetCustomDimension(3, age)
                .SetCustomDimension(4, gender)
                .SetCustomDimension(5, Application.version)
                .SetCustomDimension(6, navigationController.currentView.GetComponent<GenericViewController>().viewName)
                .SetCustomDimension(7, (navigationController.previousView.GetComponent<GenericViewController>().viewName))
                .SetCustomDimension(8, Application.platform.ToString())
                .SetCustomDimension(9, KiiUser.CurrentUser.ID)
                .SetCustomDimension(10, applicationController.countryController.geoCity)
                .SetCustomDimension(11, applicationController.countryController.geoAdArea)
                .SetCustomDimension(12, applicationController.countryController.geoCountry)
            );
        }
        else
            this.gameObject.SetActive(false);
    }

    /// <summary>
    /// Copies the card's values into the form and switches to edit state. The stored card is what
    /// UpdateNews uses to find the object.
    /// </summary>
    public void OnItemClicked(GameObject news){
        
        Debug.Log (news.GetComponent<NewsComponentController> ().newsUri.ToString());
        title.text = news.GetComponent<NewsComponentController> ().newsTitleText.text;
        description.text = news.GetComponent<NewsComponentController> ().newsDescriptionText.text;
        date.text = news.GetComponent<NewsComponentController> ().newsDateText.text;
        textfield.text = news.GetComponent<NewsComponentController> ().newsBodyText.text;
        expert.isOn = news.GetComponent<NewsComponentController> ().getExpert ();
        region.text = news.GetComponent<NewsComponentController> ().newsRegionText.text;
        UpdateView ();
        newsToEdit = news;

    }

    void UpdateView(){
        save.gameObject.SetActive (false);
        buttonUploadPhoto.gameObject.SetActive (false);
        update.gameObject.SetActive (true);
        buttonUpdatePhoto.gameObject.SetActive (true);
    }


    /// <summary>
    /// Same upload as ObjectCreated, but used on the update path; the resulting OnObjectUploaded
    /// event leads to publishing and storing the URL.
    /// </summary>
    void ObjectUpdatedWithNewImage(KiiObject obj){
        Debug.Log ("Object updated");
        text.text = text.text + "\nObject created";
        var stream = new MemoryStream (textureToUpload);
        KiiHelper.UploadBodyToObject (obj, stream, "image/jpeg");
    }

    void ObjectUploading(KiiObject obj, float progress){
        // progress is a fraction, so it is multiplied by 100 for the log; for example, 0.25 is
        // logged as 25%.
        Debug.Log ("Uploading: "+progress*100+"%");
        applicationController.alertViewController.SetDescription("Uploading image...");
    }

    /// <summary>
    /// Stores the public URL in "url", which DownloadBody needs before it will fetch an image.
    /// Refresh and save errors are not reported.
    /// </summary>
    void ObjectPublished(KiiObject obj, string url){
        Debug.Log ("Updating new");
        obj.Refresh ((obj2, e) => {
            if (e != null) {
                    return;
            }
            obj2 ["url"] = url;

            obj2.SaveAllFields (false, (updatedObj, e2) => {
                if (e2 != null) {
                }
            });
        });
    }

    /// <summary>
    /// Returns the form to "create" state. Author and date are not cleared, so the values set by
    /// InitializeNew stay. Hiding the alert also closes any "Uploading image..." message.
    /// </summary>
    public void Reload(){
        Debug.Log ("Created/Updated new");
        title.text = string.Empty;
        description.text = string.Empty;
        textfield.text = string.Empty;
        region.text = string.Empty;
        save.gameObject.SetActive (true);
        buttonUploadPhoto.gameObject.SetActive (true);
        update.gameObject.SetActive (false);
        buttonUpdatePhoto.gameObject.SetActive (false);
        newsCreated = false;
        newsUpdated = false;
        imageUpload = false;
        imageUpdate = false;
        applicationController.alertViewController.Hide ();
        expert.isOn = false;
    }

    /// <summary>
    /// The create and update paths set different flags. When the first block runs, its Reload
    /// clears newsUpdated, so at most one message is shown per save.
    /// </summary>
    IEnumerator ShowDialog(){
        if (newsCreated) {
            applicationController.alertViewController.SetDescription("New saved correctly.");
            applicationController.alertViewController.Show ();
            yield return new WaitForSeconds (2.5f);
            if (!imageUpload) {
                Debug.Log ("Created no image");
                applicationController.alertViewController.Hide ();
            }
            Reload ();
        }
        if (newsUpdated) {
            applicationController.alertViewController.SetDescription("Updated correctly.");
            applicationController.alertViewController.Show ();
            yield return new WaitForSeconds (2.5f);
            if (!imageUpdate) {
                Debug.Log ("Updated no image");
                applicationController.alertViewController.Hide ();
            }
            Reload ();
        }
    }

    /// <summary>
    /// Empty text is not sent. Results arrive through AutoCompleteRetrieved, which is handled by
    /// ShowListOfCities.
    /// </summary>
    public void SearchForCities(){
        if (region.text.Length > 0) {
            applicationController.acuWeatherController.Autocomplete (region.text);
        }
    }

    /// <summary>
    /// Expects a "RESULTS" array whose entries have name, lat and lon. An empty array shows the
    /// panel with no rows.
    /// </summary>
    public void ShowListOfCities(JSONNode N){
        cityPanel.SetActive (true);
        foreach (var city in listOfCityComponent) {
            Destroy (city);
        }
        for (int i = 0; i < N ["RESULTS"].Count; i++) {
            GameObject city = Instantiate (cityComponent, cityParent);
            city.GetComponent<CityComponent> ().cityName.text = (string)N ["RESULTS"] [i] ["name"];
            city.GetComponent<CityComponent> ().cityLat.text = (string)N ["RESULTS"] [i] ["lat"];
            city.GetComponent<CityComponent> ().cityLon.text = (string)N ["RESULTS"] [i] ["lon"];
            city.SetActive (true);
            listOfCityComponent.Add (city);
        }
    }

    public void CloseCityPanel(){
        cityPanel.SetActive (false);
        foreach (var city in listOfCityComponent) {
            Destroy (city);
        }
    }

    /// <summary>
    /// TopicExists reports back here. An existing topic leads to a subscription check; a missing
    /// topic is created first, and TopicCreated then subscribes.
    /// </summary>
    private void TopicExist(bool exist){
        if (exist) {
            Debug.Log ("topic exist");
            KiiHelper.CheckSubscriptionToUserTopic ("newsNotifications", KiiUser.CurrentUser);
        } else {
            Debug.Log ("topic doesnt exist");
            KiiHelper.CreateUserTopic ("newsNotifications");
        }
    }
    private void TopicCreated(KiiTopic obj){
        Debug.Log ("creado");
        KiiHelper.SubscribeToUserTopic ("newsNotifications");
    }
    /// <summary>
    /// The grant in TopicSubscribed runs only after a new subscription; when the user is already
    /// subscribed, the chain stops here.
    /// </summary>
    private void TopicSubscriptionChecked(bool subscribed){
        if (!subscribed) {
            KiiHelper.SubscribeToUserTopic ("newsNotifications");
            Debug.Log ("sucribo");
        } else {
            Debug.Log ("Ya suscrito");
        }
    }
    /// <summary>
    /// After subscribing, every authenticated user is allowed to send to this user's
    /// "newsNotifications" topic.
    /// </summary>
    private void TopicSubscribed(){
        Debug.Log ("Privilegios");
        KiiHelper.GrantTopicSendMessageToAnyAuthenticatedUser (KiiUser.CurrentUser.Topic ("newsNotifications"));

    }

    /// <summary>
    /// Logs a "NEWS CLICKED" event with the given label and the same user dimensions as Show. It
    /// returns without logging when no ApplicationController instance exists.
    /// </summary>
    private void RegisterAnalyticsBasics(string data)
    {
        ApplicationController app;
        NavigationController nav;

        if(ApplicationController.GetInstance() != null)
        {
            app = ApplicationController.GetInstance();
            nav = app.navigationController;
        }
        else
        {
            return;
        }

        string action = "NEWS CLICKED";
        string label = data;
        string gender = string.Empty;
        string age = string.Empty;
        string code = string.Empty;

        if (KiiUser.CurrentUser.Has ("code")) {
            code = KiiUser.CurrentUser.GetString ("code");
        }
        if (KiiUser.CurrentUser.Has ("birthday")) {
            String format = "dd/MM/yyyy";

            DateTime today = DateTime.Now;
            DateTime birthday;
            // Birthday is parsed and converted to age in the same way as in Show; text that does
            // not match dd/MM/yyyy makes ParseExact throw.
            if (KiiUser.CurrentUser.GetString ("birthday").Contains ("s")) {
                birthday = DateTime.ParseExact (KiiUser.CurrentUser.GetString ("birthday").Substring (0, 10), format, System.Globalization.CultureInfo.InvariantCulture);            
            } else {            
                birthday = DateTime.ParseExact (KiiUser.CurrentUser.GetString ("birthday"), format, System.Globalization.CultureInfo.InvariantCulture);    
            }


            int toIntToday = (today.Year * 100 + today.Month) * 100 + today.Day;
            int toIntBirthday = (birthday.Year * 100 + birthday.Month) * 100 + birthday.Day;
            age = ((toIntToday - toIntBirthday) / 10000).ToString();
        }
        if (KiiUser.CurrentUser.Has ("gender")) {
            gender = KiiUser.CurrentUser.GetString ("gender");
        }

        app.googleAnalytics.LogEvent(new EventHitBuilder()
                .SetEventCategory("NEWS")
                .SetEventAction(action)
                .SetEventLabel(label)
                .SetEventValue(1)
                .SetCustomDimension(1, "User" )
                .SetCustomDimension(2, code )
                .SetCustomDimension(3, age )
                .SetCustomDimension(4, gender )
                .SetCustomDimension(5, Application.version )
                .SetCustomDimension(6, nav.currentView.GetComponent<GenericViewController>().viewName)
                .SetCustomDimension(7, (nav.previousView.GetComponent<GenericViewController>().viewName) )
                .SetCustomDimension(8, Application.platform.ToString() )
                .SetCustomDimension(9, KiiUser.CurrentUser.ID )
                .SetCustomDimension(10, app.countryController.geoCity )
                .SetCustomDimension(11, app.countryController.geoAdArea )
                .SetCustomDimension(12, app.countryController.geoCountry )
            );
    }
}
