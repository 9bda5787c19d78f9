/*
 * Runs an ad-management screen that lists stored ads, creates banner and video ads, and filters
 * ads by tracking code. A new ad is a record saved to the "Ads" bucket from the form fields. If a
 * file was chosen, its bytes are then uploaded as the record body, the record is published, and
 * the published URL is written back onto it. The steps pass through KiiHelper events in a fixed
 * order: ObjectCreated, ObjectUploaded, then ObjectPublished. The fields id, bannerCreated and
 * videoCreated carry state between those callbacks, and itemcount and coincidencias decide when a
 * filter's result panels appear.
 */
using KiiCorp.Cloud.Storage;
using SimpleJSON;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Members used here but not declared, such as Initialize, viewName and applicationController, are
/// inherited.
/// </summary>
public class AdsViewController : GenericViewController
{
    //SHARED
    public static event Action<KiiQueryResult<KiiObject>> OnObjectRetrievedFromAppBucketAdList;
    [SerializeField]
    private WebGlBridge _webGlBridge;
    /// <summary>
    /// Holds the URL of the last chosen file; an image choice and a video choice both overwrite it.
    /// </summary>
    private string url = string.Empty;

    //BANNER and VIDEO
    public Text titlePhoto, redirUrlPhoto, cpmPhoto, cpcPhoto;
    public InputField _titlePhoto, _redirUrlPhoto, _cpmPhoto, _cpcPhoto;
    public Dropdown ageMinPhoto, ageMaxPhoto, sexPhoto, weatherPhoto;
    /// <summary>
    /// When on, the banner is saved with type "bushAd", which the list then shows as "bus ad".
    /// </summary>
    public Toggle bushAd;
    /// <summary>
    /// Each of these holds a dropdown index only long enough to read that option's text in the
    /// upload methods.
    /// </summary>
    int regionPhotoValue, ageMinPhotoValue, ageMaxPhotoValue, sexPhotoValue, weatherPhotoValue;

    /// <summary>
    /// Set only when a chosen image passes ControlDimension; it decides whether UploadBanner marks
    /// the banner as created and uploads a body.
    /// </summary>
    bool imageUpload;

    //VIDEO
    public Text titleVideo, redirUrlVideo, cpmVideo, cpcVideo;
    public InputField _titleVideo, _redirUrlVideo, _cpmVideo, _cpcVideo;
    public Dropdown ageMinVideo, ageMaxVideo, sexVideo, weatherVideo;
    int regionVideoValue, ageMinVideoValue, ageMaxVideoValue, sexVideoValue, weatherVideoValue;

    bool videoUpload;
    /// <summary>
    /// The bytes stay here until ObjectCreated wraps them in a stream. Image bytes are JPEG because
    /// SelectImage encodes them that way.
    /// </summary>
    byte[] textureToUpload, videoToUpload;
    Uri currentUri;

    /// <summary>
    /// 0 selects the banner bytes and 1 the video bytes in ObjectCreated. The starting value 3
    /// matches neither branch, so ObjectCreated uploads nothing until a save sets it.
    /// </summary>
    int id = 3;

    /// <summary>
    /// Set before a save when a file is ready. They are cleared on a save error and by Reload, and
    /// ShowDialog shows a success message only while one is set.
    /// </summary>
    bool bannerCreated, videoCreated;

    //Cities
    List<GameObject> listOfCityComponent = new List<GameObject>();
    public InputField cityAdInput;
    public GameObject cityComponent;
    public GameObject cityPanel;
    public Transform cityParent;

    // Filters
    public InputField filterAdInput;
    public Dropdown filterDrop;
    int filterDropValue;
    Text savedSearchedString;

    // List of Ads
    List<GameObject> adsComponents = new List<GameObject>();
    /// <summary>
    /// Holds the panels built by the current code filter; ClearFilteredAds destroys them.
    /// </summary>
    List<GameObject> adsFilteredComponents = new List<GameObject>();
    public GameObject adPanel;
    public Transform adPanelParent;

    /// <summary>
    /// itemcount counts the filter records compared so far, and coincidencias holds how many
    /// records the latest filter returned.
    /// </summary>
    int itemcount;
    int coincidencias;

    /// <summary>
    /// Resets the upload flags and filter counters so each new instance starts with an empty form
    /// state.
    /// </summary>
    private void Awake()
    {
        Initialize();

        viewName = "ADS_VIEW";
        viewType = ViewTypes.CONTENT_SEQUENCE;

        imageUpload = false;
        videoUpload = false;

        bannerCreated = false;
        videoCreated = false;

        bushAd.isOn = false;
        savedSearchedString = null;
        itemcount = 0;
        coincidencias = 0;
    }

     
    /// <summary>
    /// Handlers are added here and removed in OnDisable, so they run only while the view is active
    /// and are never added twice. Old panels are destroyed before the list is fetched again.
    /// </summary>
    private void OnEnable()
    {
        OnObjectRetrievedFromAppBucketAdList += AdsReceived;
        KiiHelper.OnObjectCreatedInAppBucket += ObjectCreated;
        KiiHelper.OnObjectUploaded += ObjectUploaded;
        KiiHelper.OnObjectUploading += ObjectUploading;
        KiiHelper.OnObjectPublished += ObjectPublished;
        KiiHelper.OnObjectRetrievedFromAppBucket += ObjectRetrieved;
        AccuWeatherAPIController.AutoCompleteRetrieved += ShowCities;
        foreach (GameObject adComponent in adsComponents)
        { 
            Destroy(adComponent);
        }
        adsComponents.Clear();
        ClearFilteredAds();
        // With no logged-in user no query is made and the list stays empty.
        if (applicationController.userLogged)
        {
            KiiQuery query = new KiiQuery();
            // Newest-modified ads come first. Each Instantiate appends a child, so the on-screen
            // order follows the result order even if refreshes finish in another order.
            query.SortByDesc("_modified");
            KiiHelper.RetrieveObjectsFromAppBucket(query, "Ads");
        }
    }

    /// <summary>
    /// Destroys the listed panels but leaves the list itself; OnEnable clears it before reloading.
    /// </summary>
    private void OnDisable()
    {
        OnObjectRetrievedFromAppBucketAdList -= AdsReceived;
        KiiHelper.OnObjectCreatedInAppBucket -= ObjectCreated;
        KiiHelper.OnObjectUploaded -= ObjectUploaded;
        KiiHelper.OnObjectUploading -= ObjectUploading;
        KiiHelper.OnObjectPublished -= ObjectPublished;
        KiiHelper.OnObjectRetrievedFromAppBucket -= ObjectRetrieved;
        AccuWeatherAPIController.AutoCompleteRetrieved -= ShowCities;
        foreach (GameObject adComponent in adsComponents)
        {
            Destroy(adComponent);
        }
    }

    /// <summary>
    /// The caller's previousScreenPath is not passed on. Hiding also deactivates the object, which
    /// runs OnDisable.
    /// </summary>
    public override void Show(bool value = true, string previousScreenPath = "")
    {
        base.Show(value, string.Empty);

        if (value)
        {

        }
        else
        {
            gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Accepts the image only if its size is allowed. ShowDialog is started either way, but it
    /// shows nothing unless a save has already set a created flag.
    /// </summary>
    public void SelectImage()
    {
        _webGlBridge.SelectImage(100, "ads", (bool success, Texture2D texture, string url) =>
        {
            if (texture != null)
            {
                // A rejected size leaves the previous bytes and imageUpload as they were. For
                // example, 320 by 50 is accepted and 320 by 100 is not.
                if (ControlDimension(texture))
                {
                    textureToUpload = texture.EncodeToJPG();
                    this.url = url;
                    imageUpload = true;
                }
                StartCoroutine(ShowDialog());
            }
        });
    }

    /// <summary>
    /// Videos get no size check; any non-null byte array is kept and marks videoUpload.
    /// </summary>
    public void SelectVideo()
    {
        _webGlBridge.SelectVideo(100000, "ads", (bool success, byte[] videoBytes, string url) =>
        {
            if (videoBytes != null)
            {
                videoToUpload = videoBytes;
                this.url = url;
                videoUpload = true;
                StartCoroutine(ShowDialog());
            }
        });
    }

    /// <summary>
    /// Returns true only for exactly 172x220, 320x50, 640x100, 728x90 or 1496x180. The width picks
    /// the case, and any other width falls through to false.
    /// </summary>
    private bool ControlDimension(Texture2D texture)
    {
        switch (texture.width)
        {
            case 172:
                if (texture.height == 220)
                {
                    Debug.Log(texture.width + " by " + texture.height);
                    return true;
                }
                return false;
            case 320:
                if (texture.height == 50)
                {
                    Debug.Log(texture.width + " by " + texture.height);
                    return true;
                }
                return false;
            case 640:
                if (texture.height == 100)
                {
                    Debug.Log(texture.width + " by " + texture.height);
                    return true;
                }
                return false;
            case 728:
                if (texture.height == 90)
                {
                    Debug.Log(texture.width + " by " + texture.height);
                    return true;
                }
                return false;
            case 1496:
                if (texture.height == 180)
                {
                    Debug.Log(texture.width + " by " + texture.height);
                    return true;
                }
                return false;
        }
        return false;
    }

    /// <summary>
    /// Saves numbers as the input text and stores dropdown option text rather than indexes. The
    /// city input is shared with the video form.
    /// </summary>
    public void UploadBanner()
    {
        KiiObject obj = Kii.Bucket("Ads").NewKiiObject();
        if (bushAd.isOn)
        {
            obj["type"] = "bushAd";

        }
        else
        {
            obj["type"] = "banner";

        }

        obj["title"] = _titlePhoto.text;
        obj["redir_url"] = _redirUrlPhoto.text;
        obj["cpm"] = _cpmPhoto.text;
        obj["cpc"] = _cpcPhoto.text;
        obj["enable"] = true;
        obj["city"] = cityAdInput.text;
        obj["country"] = string.Empty;
        obj["administrativeArea"] = string.Empty;

        //Region
        if (cityAdInput.text.Length > 0)
        {
            obj["region"] = cityAdInput.text;
        }
        else
        {
            obj["region"] = "All";
        }

        //Age Min
        ageMinPhotoValue = ageMinPhoto.value;
        // The option's label is stored; with value 2, the third option's text is saved.
        obj["minAge"] = ageMinPhoto.options[ageMinPhotoValue].text;

        //Age Max
        ageMaxPhotoValue = ageMaxPhoto.value;
        obj["maxAge"] = ageMaxPhoto.options[ageMaxPhotoValue].text;

        //Sex
        sexPhotoValue = sexPhoto.value;
        obj["sex"] = sexPhoto.options[sexPhotoValue].text;

        //Weather
        weatherPhotoValue = weatherPhoto.value;
        obj["weather"] = weatherPhoto.options[weatherPhotoValue].text;

        // Without an accepted image, the record is saved with no body and ShowDialog shows nothing
        // afterwards.
        if (imageUpload)
        {
            bannerCreated = true;
        }

        //Save
        obj.Save((savedObj, e) =>
        {
            if (e != null)
            {
                bannerCreated = false;
                applicationController.alertViewController.SetDescription("Unexpected error");
                applicationController.alertViewController.SetButton1("Accept", () => { applicationController.alertViewController.Hide(); });
                applicationController.alertViewController.Show();
                return;
            }
            if (bannerCreated)
            {
                // id must be set before ObjectCreated runs, because it chooses which byte array
                // and MIME type are uploaded.
                id = 0;
                ObjectCreated(savedObj);
            }
            // The dialog starts once the save is done, so Reload clears the flags only after the
            // upload has started.
            StartCoroutine(ShowDialog());
        });


    }

    /// <summary>
    /// Works like UploadBanner but uses the video form fields, always saves type "video", and has
    /// no bus-ad option.
    /// </summary>
    public void UploadAdVideo()
    {
        KiiObject obj = Kii.Bucket("Ads").NewKiiObject();
        Debug.Log("upload el ad video ");
        obj["type"] = "video";

        obj["title"] = _titleVideo.text;
        obj["redir_url"] = _redirUrlVideo.text;
        obj["cpm"] = _cpmVideo.text;
        obj["cpc"] = _cpcVideo.text;
        obj["enable"] = true;
        obj["city"] = cityAdInput.text;
        obj["country"] = string.Empty;
        obj["administrativeArea"] = string.Empty;

        //Region
        if (cityAdInput.text.Length > 0)
        {
            obj["region"] = cityAdInput.text;
        }
        else
        {
            obj["region"] = "All";
        }

        //Age Min
        ageMinVideoValue = ageMinVideo.value;
        obj["minAge"] = ageMinVideo.options[ageMinVideoValue].text;

        //Age Max
        ageMaxVideoValue = ageMaxVideo.value;
        obj["maxAge"] = ageMaxVideo.options[ageMaxVideoValue].text;

        //Sex
        sexVideoValue = sexVideo.value;
        obj["sex"] = sexVideo.options[sexVideoValue].text;

        //Weather
        weatherVideoValue = weatherVideo.value;
        obj["weather"] = weatherVideo.options[weatherVideoValue].text;

        if (videoUpload)
        {
            Debug.Log("videoupload=true ");
            videoCreated = true;
        }

        //Save
        obj.Save((savedObj, e) =>
        {
            Debug.Log("lo salva ");
            if (e != null)
            {
                videoCreated = false;
                applicationController.alertViewController.SetDescription("Unexpected error");
                applicationController.alertViewController.SetButton1("Accept", () => { applicationController.alertViewController.Hide(); });
                applicationController.alertViewController.Show();
                return;
            }
            if (videoCreated)
            {
                Debug.Log("el video fue creado");
                // Selects the video branch in ObjectCreated.
                id = 1;
                ObjectCreated(savedObj);
            }

            StartCoroutine(ShowDialog());
        });
    }

    /// <summary>
    /// Runs both from the save callbacks and from KiiHelper.OnObjectCreatedInAppBucket, each time
    /// using whatever id was last set. Upload progress then arrives through ObjectUploading and
    /// completion through ObjectUploaded.
    /// </summary>
    private void ObjectCreated(KiiObject obj)
    {
        if (id == 0)
        {
            //Only for Banners
            Debug.Log("Banner created");
            MemoryStream stream = new MemoryStream(textureToUpload);
            KiiHelper.UploadBodyToObject(obj, stream, "image/jpeg");
        }
        else if(id == 1)
        {
            //Only for Videos
            Debug.Log("Video created");
            Debug.Log(videoToUpload.Length);
            MemoryStream stream = new MemoryStream(videoToUpload);
            KiiHelper.UploadBodyToObject(obj, stream, "video/mp4");
        }

    }

    /// <summary>
    /// Second step of the upload chain: publishing the uploaded object leads to ObjectPublished
    /// with its URL.
    /// </summary>
    private void ObjectUploaded(KiiObject obj)
    {
        Debug.Log("File uploaded");
        currentUri = obj.Uri;

        KiiHelper.PublishObject(obj);
    }

    /// <summary>
    /// Progress is scaled for the log, so 0.45 logs as 45%. The alert text reads the same for
    /// videos.
    /// </summary>
    private void ObjectUploading(KiiObject obj, float progress)
    {
        Debug.Log("Uploading: " + progress * 100 + "%");
        applicationController.alertViewController.SetDescription("Uploading image...");
    }

    /// <summary>
    /// Refreshes the object first so the URL is written onto its latest fields, then saves it.
    /// Errors in either step end the chain without any message.
    /// </summary>
    private void ObjectPublished(KiiObject obj, string url)
    {
        Debug.Log("Updating new");
        obj.Refresh((obj2, e) =>
        {
            if (e != null)
            {
                return;
            }
            obj2["url"] = url;
            obj2.SaveAllFields(false, (updatedObj, e2) =>
            {
                if (e2 != null)
                {
                    return;
                }
            });
        });
    }

    /// <summary>
    /// Because Reload clears both flags, a banner message stops the video branch from running
    /// afterwards, so one run shows at most one message. Each message stays up for 2.5 seconds.
    /// </summary>
    IEnumerator ShowDialog()
    {
        if (bannerCreated)
        {
            applicationController.alertViewController.SetDescription("Banner saved correctly.");
            applicationController.alertViewController.Show();
            yield return new WaitForSeconds(2.5f);
            Reload();
        }
        if (videoCreated)
        {
            applicationController.alertViewController.SetDescription("Video Ad saved correctly.");
            applicationController.alertViewController.Show();
            yield return new WaitForSeconds(2.5f);
            Reload();
        }
    }


    /// <summary>
    /// Resets the form, the flags, the bus-ad toggle and the city input, then hides the alert. The
    /// stored file bytes and url are kept.
    /// </summary>
    private void Reload()
    {
        Debug.Log("Created Banner/Video ad");

        //1 Clear photo inputs
        _titlePhoto.text = string.Empty;
        _redirUrlPhoto.text = string.Empty;
        _cpmPhoto.text = string.Empty;
        _cpcPhoto.text = string.Empty;

        ageMinPhoto.value = 0;
        ageMaxPhoto.value = 0;
        weatherPhoto.value = 0;
        sexPhoto.value = 0;

        //Clear video input
        _titleVideo.text = string.Empty;
        _redirUrlVideo.text = string.Empty;
        _cpmVideo.text = string.Empty;
        _cpcVideo.text = string.Empty;

        ageMinVideo.value= 0;
        ageMaxVideo.value= 0;
        sexVideo.value= 0;
        weatherVideo.value= 0;


        //2 colocar todas las banderas y variables en su estado original
        imageUpload = false;
        videoUpload = false;

        bannerCreated = false;
        videoCreated = false;

        // 3 colocar el bushAd default
        bushAd.isOn = false;

        cityAdInput.text = string.Empty;

        // 4ocultar la alerta
        applicationController.alertViewController.Hide();
    }

    /// <summary>
    /// Handles KiiHelper.OnObjectRetrievedFromAppBucket without checking bucketName. Each panel
    /// stays hidden until CreateObject fills it.
    /// </summary>
    void ObjectRetrieved(KiiQueryResult<KiiObject> ads, string bucketName)
    {

        foreach (KiiObject obj in ads)
        {
            GameObject adComponent = Instantiate(adPanel, adPanelParent);
            adComponent.SetActive(false);
            CreateObject(adComponent, obj);

        }
    }


    /// <summary>
    /// Fills the panel from the refreshed record, showing "0" for missing views or clicks. Then it
    /// shows the panel and adds it to adsComponents, so Filter can match it only after this point.
    /// </summary>
    void CreateObject(GameObject adComponent, KiiObject obj)
    {
        obj.Refresh((refreshedObj, e) =>
        {
            adComponent.GetComponent<AdComponentController>().title.text = refreshedObj.GetString("title");
            adComponent.GetComponent<AdComponentController>().url.text = refreshedObj.GetString("redir_url");
            if (refreshedObj.GetString("type").Equals("bushAd"))
            {
                adComponent.GetComponent<AdComponentController>().type.text = "bus ad";
            }
            else
            {
                adComponent.GetComponent<AdComponentController>().type.text = refreshedObj.GetString("type");
            }

            adComponent.GetComponent<AdComponentController>().region.text = refreshedObj.GetString("region");
            adComponent.GetComponent<AdComponentController>().cpm.text = refreshedObj.GetString("cpm");
            adComponent.GetComponent<AdComponentController>().cpc.text = refreshedObj.GetString("cpc");
            adComponent.GetComponent<AdComponentController>().id.text = refreshedObj.GetString("_id");

            if (refreshedObj.Has("views"))
            {
                adComponent.GetComponent<AdComponentController>().views.text = refreshedObj.GetString("views");
            }
            else
            {
                adComponent.GetComponent<AdComponentController>().views.text = "0";
            }
            if (refreshedObj.Has("clicks"))
            {
                adComponent.GetComponent<AdComponentController>().clicks.text = refreshedObj.GetString("clicks");
            }
            else
            {
                adComponent.GetComponent<AdComponentController>().clicks.text = "0";
            }
            adComponent.SetActive(true);
            adsComponents.Add(adComponent);
        });
    }

    /// <summary>
    /// An empty input sends no request. Results arrive through AutoCompleteRetrieved, which calls
    /// ShowCities.
    /// </summary>
    public void SearchForCities()
    {
        if (cityAdInput.text.Length > 0)
        {
            applicationController.acuWeatherController.Autocomplete(cityAdInput.text);
        }
    }

    /// <summary>
    /// Expects N["RESULTS"] to be an array whose entries have name, lat and lon. Earlier panels are
    /// destroyed and one panel is built per entry.
    /// </summary>
    public void ShowCities(JSONNode N)
    {
        cityPanel.SetActive(true);
        foreach (GameObject component in listOfCityComponent)
        {
            Destroy(component);
        }

        for (int i = 0; i < N["RESULTS"].Count; i++)
        {
            GameObject comp = Instantiate(cityComponent, cityParent);
            comp.GetComponent<CityComponent>().cityName.text = N["RESULTS"][i]["name"];
            comp.GetComponent<CityComponent>().cityLat.text = N["RESULTS"][i]["lat"];
            comp.GetComponent<CityComponent>().cityLon.text = N["RESULTS"][i]["lon"];
            comp.SetActive(true);
            listOfCityComponent.Add(comp);
        }
    }

    /// <summary>
    /// Hides the panel and destroys the city panels built by ShowCities.
    /// </summary>
    public void CloseCityPanel()
    {
        cityPanel.SetActive(false);
        foreach (GameObject component in listOfCityComponent)
        {
            Destroy(component);
        }
    }

    /// <summary>
    /// A null input reloads the full list. With dropdown value 1 it queries ClicksViewsPerCode for
    /// the typed code; any other value makes no query.
    /// </summary>
    public void Filter(Text inputString)
    {
        filterDropValue = filterDrop.value;
        KiiBucket aux = Kii.Bucket("ClicksViewsPerCode");
        if (inputString != null)
        {

            savedSearchedString = inputString;
            switch (filterDropValue)
            {
                case 1:
                    Debug.Log("Filtrado por codigo");
                    savedSearchedString = inputString;
                    string code = inputString.text;
                    // Matches on prefix, so typing "AB" finds the codes "AB" and "AB12".
                    KiiQuery query = new KiiQuery(
                        KiiClause.And(
                            KiiClause.StartsWith("code", code)));
                    // Sorts by ad_id ascending. The result reaches AdsReceived through the static
                    // event.
                    query.SortByAsc("ad_id");

                    //  This is how we query our ClickThrough Bucket
                    aux.Query(query, (result,e)=>
                    {
                        if (e != null)
                        {
                            return;
                        }
                        if (OnObjectRetrievedFromAppBucketAdList != null)
                        {
                            OnObjectRetrievedFromAppBucketAdList(result);
                        }
                    });

                    break;
                case 2:
                    break;
                case 3:
                    break;


            }

        }
        else
        {
            // Rebuilds the list the same way OnEnable does, but without checking the login state.
            foreach (GameObject adComponent in adsComponents)
            {
                Destroy(adComponent);
            }
            adsComponents.Clear();
            ClearFilteredAds();
            KiiQuery fullquery = new KiiQuery();
            fullquery.SortByDesc("_modified");
            KiiHelper.RetrieveObjectsFromAppBucket(fullquery, "Ads");
        }
    }

    /// <summary>
    /// With three records, coincidencias is 3, and the filtered panels appear after the third
    /// refresh reaches SetFilteredView. With zero records no callback runs, so the unfiltered list
    /// stays as it is.
    /// </summary>
    private void AdsReceived(KiiQueryResult<KiiObject> obj)
    {
        // The matched panels show only once itemcount reaches this count. The last filter's
        // panels are removed first.
        ClearFilteredAds();
        coincidencias = obj.Count;
        foreach (KiiObject item in obj)
        {

            item.Refresh((obj2, e) =>
            {
                if (e != null)
                {
                    return;
                }
                CompareAdId(obj2);
                SetFilteredView();
            });
        }
        

    }

    /// <summary>
    /// For each listed panel whose id text equals the record's ad_id, builds a hidden panel. It
    /// combines that listing's title, region, type, cpc, cpm and URL with the record's views,
    /// clicks and code. If several listed panels share an id, each gets its own copy.
    /// </summary>
    private void CompareAdId(KiiObject item)
    {
        string adId;
        //por cada elemento comparo ad_id con mis campo id
        foreach (GameObject item2 in adsComponents)
        {
            adId = item.GetString("ad_id");
            Debug.Log(adId);
            Debug.Log(item2.GetComponent<AdComponentController>().id.text);
            if (item2.GetComponent<AdComponentController>().id.text.Equals(adId))
            {
                //Si encuentro copio los datos en un nuevo gamobject
                string views = item.GetString("views");
                string code = item.GetString("code");
                GameObject filteredComponent;

                Debug.Log("Se ha encontrado coincidencia");
                filteredComponent = Instantiate(adPanel, adPanelParent);
                filteredComponent.SetActive(false);
                filteredComponent.GetComponent<AdComponentController>().title.text = item2.GetComponent<AdComponentController>().title.text;
                // When the record has no clicks, the copy keeps the prefab's clicks text.
                if (item.Has("clicks"))
                {
                    filteredComponent.GetComponent<AdComponentController>().clicks.text = item.GetString("clicks");
                }
                
                filteredComponent.GetComponent<AdComponentController>().region.text = item2.GetComponent<AdComponentController>().region.text;
                filteredComponent.GetComponent<AdComponentController>().views.text = views;
                filteredComponent.GetComponent<AdComponentController>().type.text = item2.GetComponent<AdComponentController>().type.text;
                filteredComponent.GetComponent<AdComponentController>().cpc.text = item2.GetComponent<AdComponentController>().cpc.text;
                filteredComponent.GetComponent<AdComponentController>().cpm.text = item2.GetComponent<AdComponentController>().cpm.text;
                filteredComponent.GetComponent<AdComponentController>().url.text = item2.GetComponent<AdComponentController>().url.text;
                filteredComponent.GetComponent<AdComponentController>().code.text = code;
                adsFilteredComponents.Add(filteredComponent);
            }
        }
        // Every record adds one to itemcount once compared, also one whose ad is not listed, so
        // the counts still meet.
        itemcount++;
        Debug.Log(itemcount);
    }

    /// <summary>
    /// Called after every compared record, but acts only once itemcount reaches coincidencias.
    /// </summary>
    void SetFilteredView()
    {
        // Nothing is shown until every record has been compared with the listed ads.
        if(itemcount == coincidencias)
        {
            Debug.Log("Estoy colocando la vista");
            foreach(GameObject filtered in adsFilteredComponents)
            {
                filtered.SetActive(true);
                filtered.GetComponent<AdComponentController>().code.gameObject.SetActive(true);
            }
            // The unfiltered panels are hidden only after the filtered ones are shown, so the next
            // filter still finds them.
            foreach (GameObject ad in adsComponents)
            {
                ad.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Resets itemcount but not coincidencias, which AdsReceived sets for each new result. The
    /// hidden listed panels are not shown again here; only a full reload rebuilds them.
    /// </summary>
    void ClearFilteredAds()
    {
        foreach (GameObject filtered in adsFilteredComponents)
        {
            Destroy(filtered);
        }
        adsFilteredComponents.Clear();
        itemcount = 0;
    }
}
