/*
 * Picks and shows the app's own ads for a logged-in user from the Kii "Ads" bucket, falls back to
 * an AdMob banner when no custom banner matches, and counts views and clicks. CheckWeather starts
 * a chain that looks up a banner for the current weather or else for "All", then a video ad, then
 * a bus ad. Each lookup is started from the previous one's callback, so that order is fixed. Each
 * ad found has its object URI and redirect URL copied onto the BannerController of the object that
 * shows it, and onBannerClicked reads them back. Views and clicks are read, incremented and saved
 * on the ad object, sent to Google Analytics, and, for users with a "code", also tallied in the
 * ClicksViewsPerCode bucket.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;
using GoogleMobileAds.Api;
using System;
using System.IO;
using KiiCorp.Cloud.Storage;

public class TopBannerController : MonoBehaviour

{

	private BannerView bannerView;
	/// <summary>
	/// UI image that shows the custom banner texture; its BannerController receives the chosen
	/// banner's URI and redirect URL, and its AspectRatioFitter is set to the image's proportions.
	/// </summary>
	public RawImage bannerImage;

	/// <summary>
	/// Needs both a MediaPlayerCtrl, whose file name is set to the video ad's "url", and a
	/// BannerController for click tracking.
	/// </summary>
	public GameObject videoAd;
	/// <summary>
	/// Shows the bus ad through its MeshRenderer material and carries a BannerController like the
	/// banner image does.
	/// </summary>
	public GameObject busAd;

	// GameObject that was clicked
	private GameObject bannerClicked;

	Uri bannerUri;

	/// <summary>
	/// Becomes true once a custom banner is found, and nothing in this class sets it back to false,
	/// so later empty banner queries stop requesting the AdMob banner.
	/// </summary>
	private bool thereIsBanner;
	/// <summary>
	/// Stays empty until CheckWeather matches one of its four statuses; the fallback steps read it
	/// to choose between the weather-specific and the "All" lookups.
	/// </summary>
	private string currentWeather = string.Empty;
	private WeatherController weatherController;

	/// <summary>
	/// The ads currently on screen, set when each is shown; the public Update…Views methods do
	/// nothing while the matching field is null.
	/// </summary>
	KiiObject currentBanner;
	KiiObject currentVideo;
	KiiObject currentBusAd;


	/// <summary>
	/// Initializes the Mobile Ads SDK once at startup. On iOS the app is set to pause while in the
	/// background.
	/// </summary>
	void Start ()

	{
		bannerClicked = null;

		UnityEngine.Debug.Log ("METEOAD Setting Android appId");
		string appId = "YOUR_ADMOB_APP_ID";
		MobileAds.SetiOSAppPauseOnBackground (true);


		UnityEngine.Debug.Log ("METEOAD Initializing");
		MobileAds.Initialize (appId);

		UnityEngine.Debug.Log ("METEOAD Requesting Banner");


	}

	/// <summary>
	/// Caches the weather controller from the ApplicationController singleton; CheckWeather
	/// dereferences it, so it must not run before this component has been enabled.
	/// </summary>
	void OnEnable ()
	{
		weatherController = ApplicationController.GetInstance ().weatherController;

		if (ApplicationController.GetInstance().userLogged) {
			UnityEngine.Debug.Log ("METEOAD Requesting Banner");
		}

	}



	/// <summary>
	/// Looks up the newest enabled banner meant for every weather, and does nothing unless the user
	/// is logged in. If none matches, it goes on to the video lookup and shows the AdMob banner
	/// instead.
	/// </summary>
	public void LoadBanner ()
	{
		UnityEngine.Debug.Log ("Loading all banners");

		if (ApplicationController.GetInstance ().userLogged) {
			// Matches enabled ads of this type and weather whose targeting is global (country,
			// city and area all empty) or matches the device's city, area or country. The area key
			// joins country and area with a dash, e.g. "XX" and "YY" give "XX-YY".
			KiiQuery query = new KiiQuery (
				KiiClause.And (
					KiiClause.Equals ("enable", (true)),
					KiiClause.Equals ("type", "banner"),
					KiiClause.Equals ("weather", ("All")),
					KiiClause.Or (
						KiiClause.And (
							KiiClause.Equals ("country", string.Empty),
							KiiClause.Equals ("city", string.Empty),
							KiiClause.Equals ("administrativeArea", string.Empty)
						),

						KiiClause.And (
							KiiClause.Equals ("city", ApplicationController.GetInstance ().countryController.geoCity)
						),

						KiiClause.Equals ("administrativeArea", ApplicationController.GetInstance ().countryController.geoCountry + "-" + ApplicationController.GetInstance ().countryController.geoAdArea),

						KiiClause.Equals ("country", (ApplicationController.GetInstance ().countryController.geoCountry))

					)
				)
			);

			// Newest first, so result[0] is the most recently modified matching ad.
			query.SortByDesc ("_modified");

			UnityEngine.Debug.Log ("Querying all banners");


			// A failed query is asked again after a pause (KiiHelper.RetryLater).
			Kii.Bucket ("Ads").Query (query, (result, e0) => {
				if (e0 != null) {
					// error handling
					StartCoroutine (KiiHelper.RetryLater (() => LoadBanner ()));

				} else {

					UnityEngine.Debug.Log ("loading banner " + result.Count);

					// With no custom banner, the chain goes on to video ads, and the AdMob banner
					// fills the slot unless a custom banner was shown earlier.
					if (result.Count == 0) {
						UnityEngine.Debug.Log ("No banners");
						LoadVideo (currentWeather);

						if (!thereIsBanner) {
							ApplicationController.GetInstance ().adController.RequestBanner ();

						}
					} else {

						// Hides the AdMob banner before the custom one loads, so the two are not
						// shown together.
						ApplicationController.GetInstance ().adController.HideBanner ();
						thereIsBanner = true;

						// Fetches the full object before its fields are read; DownloadBody then
						// shows the image and continues the chain to the video lookup.
						result [0].Refresh ((refreshedObj, e) => {
							UnityEngine.Debug.Log ("more than 1 banner: " + refreshedObj.GetString ("_id"));
							bannerImage.gameObject.GetComponent<BannerController> ().objectUri = refreshedObj.Uri;
							bannerImage.gameObject.GetComponent<BannerController> ().redirUrl = refreshedObj.GetString ("redir_url");

							DownloadBody (refreshedObj);


						});
					}


				}
			});

		}

	}

	/// <summary>
	/// Looks up the newest enabled bus ad meant for every weather. This is the last step of the
	/// chain, so finding nothing only logs a message.
	/// </summary>
	public void LoadBusAd ()
	{
		UnityEngine.Debug.Log ("Loading all bus ad");

		if (ApplicationController.GetInstance ().userLogged) {
			KiiQuery query = new KiiQuery (
				KiiClause.And (
					KiiClause.Equals ("enable", (true)),
					KiiClause.Equals ("type", "bushAd"),
					KiiClause.Equals ("weather", ("All")),
					KiiClause.Or (
						KiiClause.And (
							KiiClause.Equals ("country", string.Empty),
							KiiClause.Equals ("city", string.Empty),
							KiiClause.Equals ("administrativeArea", string.Empty)
						),

						KiiClause.And (
							KiiClause.Equals ("city", ApplicationController.GetInstance ().countryController.geoCity)
						),

						KiiClause.Equals ("administrativeArea", ApplicationController.GetInstance ().countryController.geoCountry + "-" + ApplicationController.GetInstance ().countryController.geoAdArea),

						KiiClause.Equals ("country", (ApplicationController.GetInstance ().countryController.geoCountry))

					)
				)
			);

			query.SortByDesc ("_modified");

			Kii.Bucket ("Ads").Query (query, (result, e0) => {
				if (e0 != null) {
					// error handling
					StartCoroutine (KiiHelper.RetryLater (() => LoadBusAd ()));

				} else {

					if (result.Count == 0) {
						UnityEngine.Debug.Log ("No ads");
					} else {

						result [0].Refresh ((refreshedObj, e) => {
							UnityEngine.Debug.Log ("more than 1 ad: " + refreshedObj.GetString ("_id"));

							// The image shows up only once the body has been downloaded and
							// decoded, while the click data below is set at once.
							DownloadBusAdBody (refreshedObj);
							busAd.gameObject.GetComponent<BannerController> ().objectUri = refreshedObj.Uri;
							busAd.gameObject.GetComponent<BannerController> ().redirUrl = refreshedObj.GetString ("redir_url");


						});
					}


				}
			});

		}

	}

	/// <summary>
	/// Weather-specific banner lookup used by CheckWeather; it is the same query as LoadBanner()
	/// but filtered on the given weather, and a failed query retries with the same weather.
	/// </summary>
	public void LoadBanner (string weather)
	{
		UnityEngine.Debug.Log ("Loading banners for " + weather);

		if (ApplicationController.GetInstance ().userLogged) {
			KiiQuery query = new KiiQuery (
				KiiClause.And (
					KiiClause.Equals ("enable", (true)),
					KiiClause.Equals ("type", "banner"),
					KiiClause.Equals ("weather", (weather)),
					KiiClause.Or (
						KiiClause.And (
							KiiClause.Equals ("country", string.Empty),
							KiiClause.Equals ("city", string.Empty),
							KiiClause.Equals ("administrativeArea", string.Empty)
						),

						KiiClause.And (
							KiiClause.Equals ("city", ApplicationController.GetInstance ().countryController.geoCity)
						),

						KiiClause.Equals ("administrativeArea", ApplicationController.GetInstance ().countryController.geoCountry + "-" + ApplicationController.GetInstance ().countryController.geoAdArea),

						KiiClause.Equals ("country", (ApplicationController.GetInstance ().countryController.geoCountry))

					)
				)
			);

			query.SortByDesc ("_modified");

			Kii.Bucket ("Ads").Query (query, (result, e0) => {
				if (e0 != null) {
					// error handling
					StartCoroutine (KiiHelper.RetryLater (() => LoadBanner (weather)));

				} else {

					UnityEngine.Debug.Log ("loading banner " + result.Count);

					// With nothing for this weather, the "All" lookup runs, and it goes on to
					// videos and to the AdMob banner by itself. The check below can request the
					// AdMob banner a second time.
					if (result.Count == 0) {
						UnityEngine.Debug.Log ("No banners");
						LoadBanner ();
						if (!thereIsBanner) {
							ApplicationController.GetInstance ().adController.RequestBanner ();

						}

					} else {

						ApplicationController.GetInstance ().adController.HideBanner ();
						thereIsBanner = true;

						result [0].Refresh ((refreshedObj, e) => {
							UnityEngine.Debug.Log ("more than 1 banner: " + refreshedObj.GetString ("_id"));
							bannerImage.gameObject.GetComponent<BannerController> ().objectUri = refreshedObj.Uri;
							bannerImage.gameObject.GetComponent<BannerController> ().redirUrl = refreshedObj.GetString ("redir_url");

							DownloadBody (refreshedObj);


						});
					}


				}
			});

		}

	}

	/// <summary>
	/// Weather-specific bus ad lookup; when nothing matches it falls back to the "All" bus ad
	/// lookup.
	/// </summary>
	public void LoadBusAd (string weather)
	{
		UnityEngine.Debug.Log ("Loading bus ads for " + weather);

		if (ApplicationController.GetInstance ().userLogged) {
			KiiQuery query = new KiiQuery (
				KiiClause.And (
					KiiClause.Equals ("enable", (true)),
					KiiClause.Equals ("type", "bushAd"),
					KiiClause.Equals ("weather", (weather)),
					KiiClause.Or (
						KiiClause.And (
							KiiClause.Equals ("country", string.Empty),
							KiiClause.Equals ("city", string.Empty),
							KiiClause.Equals ("administrativeArea", string.Empty)
						),

						KiiClause.And (
							KiiClause.Equals ("city", ApplicationController.GetInstance ().countryController.geoCity)
						),

						KiiClause.Equals ("administrativeArea", ApplicationController.GetInstance ().countryController.geoCountry + "-" + ApplicationController.GetInstance ().countryController.geoAdArea),

						KiiClause.Equals ("country", (ApplicationController.GetInstance ().countryController.geoCountry))

					)
				)
			);

			query.SortByDesc ("_modified");

			Kii.Bucket ("Ads").Query (query, (result, e0) => {
				if (e0 != null) {
					// error handling
					StartCoroutine (KiiHelper.RetryLater (() => LoadBusAd (weather)));

				} else {

					if (result.Count == 0) {
						UnityEngine.Debug.Log ("No ads");
						LoadBusAd ();
					} else {
						// if there are; show the first one
						result [0].Refresh ((refreshedObj, e) => {
							UnityEngine.Debug.Log ("more than 1 ad: " + refreshedObj.GetString ("_id"));

							DownloadBusAdBody (refreshedObj);
							busAd.gameObject.GetComponent<BannerController> ().objectUri = refreshedObj.Uri;
							busAd.gameObject.GetComponent<BannerController> ().redirUrl = refreshedObj.GetString ("redir_url");


						});
					}


				}
			});

		}

	}

	/// <summary>
	/// Looks up the newest enabled video ad meant for every weather. Whether or not one is found,
	/// the chain then goes on to the bus ad for currentWeather.
	/// </summary>
	public void LoadVideo ()
	{
		UnityEngine.Debug.Log ("Loading all video ads");

		if (ApplicationController.GetInstance ().userLogged) {
			KiiQuery query = new KiiQuery (
				KiiClause.And (
					KiiClause.Equals ("enable", (true)),
					KiiClause.Equals ("type", "video"),
					KiiClause.Equals ("weather", ("All")),
					KiiClause.Or (
						KiiClause.And (
							KiiClause.Equals ("country", string.Empty),
							KiiClause.Equals ("city", string.Empty),
							KiiClause.Equals ("administrativeArea", string.Empty)
						),

						KiiClause.And (
							KiiClause.Equals ("city", ApplicationController.GetInstance ().countryController.geoCity)
						),

						KiiClause.Equals ("administrativeArea", ApplicationController.GetInstance ().countryController.geoCountry + "-" + ApplicationController.GetInstance ().countryController.geoAdArea),

						KiiClause.Equals ("country", (ApplicationController.GetInstance ().countryController.geoCountry))

					)
				)
			);

			query.SortByDesc ("_modified");


			Kii.Bucket ("Ads").Query (query, (result, e0) => {
				if (e0 != null) {
					// error handling
					StartCoroutine (KiiHelper.RetryLater (() => LoadVideo ()));

				} else {

					if (result.Count == 0) {
						UnityEngine.Debug.Log ("No videos");

						LoadBusAd (currentWeather);
					} else {
						// if there are; show the first one
						result [0].Refresh ((refreshedObj, e) => {
							UnityEngine.Debug.Log ("more than 1 video: " + refreshedObj.GetString ("_id"));

							// Points the player at the video's "url" field and counts a view
							// through RefreshBanner as soon as the video is chosen, before it is
							// played.
							videoAd.GetComponent<MediaPlayerCtrl> ().m_strFileName = refreshedObj.GetString ("url");
							currentVideo = refreshedObj;
							RefreshBanner (refreshedObj);
							videoAd.gameObject.GetComponent<BannerController> ().objectUri = refreshedObj.Uri;
							videoAd.gameObject.GetComponent<BannerController> ().redirUrl = refreshedObj.GetString ("redir_url");

							// Passes currentWeather even when it is still empty, which makes the
							// bus ad query filter on an empty weather value.
							LoadBusAd (currentWeather);
						});
					}


				}
			});

		}

	}

	/// <summary>
	/// Weather-specific video lookup; when nothing matches, the "All" video lookup takes over and
	/// leads on to the bus ad.
	/// </summary>
	public void LoadVideo (string weather)
	{
		UnityEngine.Debug.Log ("Loading video ads for " + weather);

		if (ApplicationController.GetInstance ().userLogged) {
			KiiQuery query = new KiiQuery (
				KiiClause.And (
					KiiClause.Equals ("enable", (true)),
					KiiClause.Equals ("type", "video"),
					KiiClause.Equals ("weather", (weather)),
					KiiClause.Or (
						KiiClause.And (
							KiiClause.Equals ("country", string.Empty),
							KiiClause.Equals ("city", string.Empty),
							KiiClause.Equals ("administrativeArea", string.Empty)
						),

						KiiClause.And (
							KiiClause.Equals ("city", ApplicationController.GetInstance ().countryController.geoCity)
						),

						KiiClause.Equals ("administrativeArea", ApplicationController.GetInstance ().countryController.geoCountry + "-" + ApplicationController.GetInstance ().countryController.geoAdArea),

						KiiClause.Equals ("country", (ApplicationController.GetInstance ().countryController.geoCountry))

					)
				)
			);

			query.SortByDesc ("_modified");

			Kii.Bucket ("Ads").Query (query, (result, e0) => {
				if (e0 != null) {
					// error handling
					StartCoroutine (KiiHelper.RetryLater (() => LoadVideo (weather)));

				} else {

					if (result.Count == 0) {

						UnityEngine.Debug.Log ("No videos");
						LoadVideo ();
					} else {
						// if there are; show the first one


						result [0].Refresh ((refreshedObj, e) => {
							UnityEngine.Debug.Log ("more than 1 video: " + refreshedObj.GetString ("_id"));
							videoAd.GetComponent<MediaPlayerCtrl> ().m_strFileName = refreshedObj.GetString ("url");
							currentVideo = refreshedObj;
							RefreshBanner (refreshedObj);
							videoAd.gameObject.GetComponent<BannerController> ().objectUri = refreshedObj.Uri;
							videoAd.gameObject.GetComponent<BannerController> ().redirUrl = refreshedObj.GetString ("redir_url");

							LoadBusAd (currentWeather);
						});
					}


				}
			});

		}

	}

	/// <summary>
	/// Handles a banner query result in the form (results, bucket name), ignoring any bucket other
	/// than "Ads". It then follows the same steps as the LoadBanner callbacks.
	/// </summary>
	void ObjectRetrieved (KiiQueryResult<KiiObject> banners, string bucketName)
	{

		UnityEngine.Debug.Log ("ZZZZZZZZZZZZ");
		UnityEngine.Debug.Log (bucketName);

		if (!bucketName.Equals ("Ads")) {
			return;
		}

		UnityEngine.Debug.Log ("loading banner " + banners.Count);

		// Picks the "All" or the weather-specific video lookup depending on whether a weather has
		// been set.
		if (banners.Count == 0) {
			UnityEngine.Debug.Log ("No banners");
			if (string.IsNullOrEmpty (currentWeather)) {
				LoadVideo ();
			} else {
				LoadVideo (currentWeather);
			}

			if (!thereIsBanner) {
				ApplicationController.GetInstance ().adController.RequestBanner ();
			}
		}else {

			ApplicationController.GetInstance().adController.HideBanner ();
			thereIsBanner = true;

			banners [0].Refresh ((refreshedObj, e) => {
				UnityEngine.Debug.Log ("more than 1 banner: " + refreshedObj.GetString ("_id"));
				bannerImage.gameObject.GetComponent<BannerController> ().objectUri = refreshedObj.Uri;
				bannerImage.gameObject.GetComponent<BannerController> ().redirUrl = refreshedObj.GetString ("redir_url");

				DownloadBody (refreshedObj);


			});

		}
	}

	/// <summary>
	/// Bus ad counterpart of ObjectRetrieved: it ignores other buckets and does nothing when the
	/// result is empty.
	/// </summary>
	void BusAdRetrieved (KiiQueryResult<KiiObject> banners, string bucketName)
	{
		UnityEngine.Debug.Log ("ZZZZZZZZZZZZ");
		UnityEngine.Debug.Log (bucketName);

		if (!bucketName.Equals ("Ads")) {
			return;
		}

		if (banners.Count == 0) {
			UnityEngine.Debug.Log ("No ads");
			return;
		}

		banners [0].Refresh ((refreshedObj, e) => {
			UnityEngine.Debug.Log ("more than 1 ad: " + refreshedObj.GetString ("_id"));

			DownloadBusAdBody (refreshedObj);
			busAd.gameObject.GetComponent<BannerController> ().objectUri = refreshedObj.Uri;
			busAd.gameObject.GetComponent<BannerController> ().redirUrl = refreshedObj.GetString ("redir_url");


		});
	}

	/// <summary>
	/// Video counterpart of ObjectRetrieved; with or without a video, it goes on to the bus ad
	/// lookup for the current weather, or to the "All" lookup if no weather is set.
	/// </summary>
	void VideoRetrieved (KiiQueryResult<KiiObject> videos, string bucketName)
	{

		if (!bucketName.Equals ("Ads")) {
			return;
		}



		if (videos.Count == 0) {
			UnityEngine.Debug.Log ("No videos");

			if (string.IsNullOrEmpty (currentWeather)) {
				LoadBusAd ();
			} else {
				LoadBusAd (currentWeather);
			}

			return;
		}

		videos [0].Refresh ((refreshedObj, e) => {
			UnityEngine.Debug.Log ("more than 1 video: " + refreshedObj.GetString ("_id"));
			videoAd.GetComponent<MediaPlayerCtrl> ().m_strFileName = refreshedObj.GetString ("url");
			currentVideo = refreshedObj;
			RefreshBanner (refreshedObj);
			videoAd.gameObject.GetComponent<BannerController> ().objectUri = refreshedObj.Uri;
			videoAd.gameObject.GetComponent<BannerController> ().redirUrl = refreshedObj.GetString ("redir_url");

			if (string.IsNullOrEmpty (currentWeather)) {
				LoadBusAd ();
			} else {
				LoadBusAd (currentWeather);
			}

		});

		if (string.IsNullOrEmpty (currentWeather)) {
			LoadBusAd ();
		} else {
			LoadBusAd (currentWeather);
		}

	}

	/// <summary>
	/// Shows a banner's attached image, caching it as a file named after the object's _id in
	/// persistentDataPath so later loads read it from disk. Objects without "_bodyType" get no
	/// image. Either way the method ends by starting the video lookup.
	/// </summary>
	void DownloadBody (KiiObject obj)
	{
		// The starting size does not matter, because LoadImage resizes the texture to the decoded
		// image.
		Texture2D texture = new Texture2D (100, 100);

		if (obj.Has ("_bodyType")) {
			bannerImage.color = Color.white;
			// An existing file is used as it is, whatever the object's body currently holds.
			if (!File.Exists (Application.persistentDataPath + "/" + obj.GetString ("_id"))) {
				FileStream saveTo = new FileStream (Application.persistentDataPath + "/" + obj.GetString ("_id"), FileMode.Create);
				UnityEngine.Debug.Log (Application.persistentDataPath + "/" + obj.GetString ("_id"));
				// The download finishes in the callback, but control falls through at once to the
				// video lookup at the end of this method, without waiting for the image.
				obj.DownloadBody (
					saveTo,
					(downloadedObj, s, e2) => {
						// Closes the stream before the file is read back; on a download error the
						// partly written file is kept, so the next load reads it from the cache.
						s.Close ();
						if (e2 != null)
							return;

						texture.LoadImage (File.ReadAllBytes (Application.persistentDataPath + "/" + obj.GetString ("_id")));
						texture.Apply ();

						// A texture that stays 8 pixels wide or high after LoadImage is treated as
						// a failed image load; the downloaded file is deleted, so the next load
						// downloads the body again.
						if (texture.width != 8 && texture.height != 8) {

							bannerImage.texture = texture;

							currentBanner = obj;
							RefreshBanner (obj);

							// Keeps the image's proportions on screen, e.g. a 728×90 image gives
							// 728 / 90 ≈ 8.09.
							bannerImage.GetComponent<AspectRatioFitter> ().aspectRatio = (float)texture.width / (float)texture.height;
						} else {
							File.Delete (Application.persistentDataPath + "/" + obj.GetString ("_id"));
						}
					},
					(downloadingObj, progress) => {
					}
				);
			} else {
				texture.LoadImage (File.ReadAllBytes (Application.persistentDataPath + "/" + obj.GetString ("_id")));
				texture.Apply ();

				if (texture.width != 8 && texture.height != 8) {

					bannerImage.texture = texture;

					currentBanner = obj;
					RefreshBanner (obj);

					bannerImage.GetComponent<AspectRatioFitter> ().aspectRatio = (float)texture.width / (float)texture.height;
				} else {
					// A bad cached file is downloaded afresh; that call also starts the video lookup.
					File.Delete (Application.persistentDataPath + "/" + obj.GetString ("_id"));
					DownloadBody (obj);
					return;
				}
			}
		}

		// An empty weather means no weather has been set yet, so the "All" video lookup runs.
		if (string.IsNullOrEmpty (currentWeather)) {
			LoadVideo ();
		} else {
			LoadVideo (currentWeather);
		}

	}

	/// <summary>
	/// Does the same download-or-cache steps as DownloadBody, but puts the texture on the bus ad's
	/// material and sets its tint to white. It starts no further lookup, because this is the end of
	/// the chain.
	/// </summary>
	void DownloadBusAdBody (KiiObject obj)
	{
		Texture2D texture = new Texture2D (100, 100);

		if (obj.Has ("_bodyType")) {
			if (!File.Exists (Application.persistentDataPath + "/" + obj.GetString ("_id"))) {
				FileStream saveTo = new FileStream (Application.persistentDataPath + "/" + obj.GetString ("_id"), FileMode.Create);
				UnityEngine.Debug.Log (Application.persistentDataPath + "/" + obj.GetString ("_id"));
				obj.DownloadBody (
					saveTo,
					(downloadedObj, s, e2) => {
						s.Close ();
						if (e2 != null)
							return;

						texture.LoadImage (File.ReadAllBytes (Application.persistentDataPath + "/" + obj.GetString ("_id")));
						texture.Apply ();

						if (texture.width != 8 && texture.height != 8) {

							// Counts a bus ad view only once its image is on screen; a failed
							// decode shows nothing and counts nothing.
							busAd.GetComponent<MeshRenderer> ().material.mainTexture = texture;
							busAd.GetComponent<MeshRenderer> ().material.color = Color.white;
							currentBusAd = obj;
							RefreshBanner (obj);
						} else {
							File.Delete (Application.persistentDataPath + "/" + obj.GetString ("_id"));
						}
					},
					(downloadingObj, progress) => {
					}
				);
			} else {
				texture.LoadImage (File.ReadAllBytes (Application.persistentDataPath + "/" + obj.GetString ("_id")));
				texture.Apply ();

				if (texture.width != 8 && texture.height != 8) {

					busAd.GetComponent<MeshRenderer> ().material.mainTexture = texture;
					busAd.GetComponent<MeshRenderer> ().material.color = Color.white;
					currentBusAd = obj;
					RefreshBanner (obj);
				} else {
					// Deletes the bad cached file and calls itself again; without a cached file
					// that call takes the download path.
					File.Delete (Application.persistentDataPath + "/" + obj.GetString ("_id"));
					DownloadBusAdBody (obj);
				}
			}
		}
	}

	/// <summary>
	/// Coroutine that downloads an image from a URL with WWW and puts it straight on the banner
	/// image once the request ends.
	/// </summary>
	IEnumerator GetTexture (string url)
	{
		using (WWW www = new WWW (url)) {

			yield return www;

			bannerImage.texture = www.texture;
		}

	}

	/// <summary>
	/// Counts one more view for the banner on screen: it reads the latest count from the server,
	/// adds one (or starts at 1), logs an "AD VIEW" event and saves. The per-code tally is updated
	/// only after the save callback.
	/// </summary>
	public void UpdateBannerViews ()
	{

		if (currentBanner == null) {
			return;
		}


		// Refreshing first makes the increment start from the server's current value instead of
		// the value cached when the banner was loaded.
		currentBanner.Refresh ((refreshObj, e) => {
			if (refreshObj.Has ("views")) {
				int views = refreshObj.GetInt ("views");
				views++;
				refreshObj ["views"] = views;
			} else {
				refreshObj ["views"] = 1;

			}

			RegisterAnalyticsBasics (refreshObj.GetString ("title"), 0);

			// The per-code update below still runs when the save reports an error.
			refreshObj.Save ((savedObj, e2) => {
				// save the object completed
				// to handle error

				if (e2 != null) {
					// error handling
				}

				// Only users whose profile has a "code" field get per-code tallies.
				if (KiiUser.CurrentUser.Has ("code")) {
					UpdateViewCode (savedObj);
				}


			});
		});


	}

	/// <summary>
	/// Same view counting as UpdateBannerViews, applied to the current video ad.
	/// </summary>
	public void UpdateVideoViews ()
	{

		if (currentVideo == null) {
			return;
		}


		currentVideo.Refresh ((refreshObj, e) => {
			if (refreshObj.Has ("views")) {
				int views = refreshObj.GetInt ("views");
				views++;
				refreshObj ["views"] = views;
			} else {
				refreshObj ["views"] = 1;

			}

			RegisterAnalyticsBasics (refreshObj.GetString ("title"), 0);

			refreshObj.Save ((savedObj, e2) => {
				// save the object completed
				// to handle error

				if (e2 != null) {
					// error handling
				}

				if (KiiUser.CurrentUser.Has ("code")) {
					UpdateViewCode (savedObj);
				}

			});
		});



	}

	/// <summary>
	/// Same view counting as UpdateBannerViews, applied to the current bus ad.
	/// </summary>
	public void UpdateBusAdViews ()
	{

		if (currentBusAd == null) {
			return;
		}


		currentBusAd.Refresh ((refreshObj, e) => {
			if (refreshObj.Has ("views")) {
				int views = refreshObj.GetInt ("views");
				views++;
				refreshObj ["views"] = views;
			} else {
				refreshObj ["views"] = 1;

			}

			RegisterAnalyticsBasics (refreshObj.GetString ("title"), 0);

			refreshObj.Save ((savedObj, e2) => {
				// save the object completed
				// to handle error

				if (e2 != null) {
					// error handling
				}

				if (KiiUser.CurrentUser.Has ("code")) {
					UpdateViewCode (savedObj);
				}

			});
		});



	}

	/// <summary>
	/// Despite its name, it counts one view of the given ad: it refreshes the object, adds one to
	/// "views" or sets it to 1, logs an "AD VIEW" event, saves, and then updates the per-code
	/// tally. The display paths call it when an ad is shown.
	/// </summary>
	void RefreshBanner (KiiObject obj)
	{
		obj.Refresh ((refreshObj, e) => {
			if (refreshObj.Has ("views")) {
				int views = refreshObj.GetInt ("views");
				views++;
				refreshObj ["views"] = views;
			} else {
				refreshObj ["views"] = 1;

			}

			RegisterAnalyticsBasics (refreshObj.GetString ("title"), 0);

			refreshObj.Save ((savedObj, e2) => {
				// save the object completed
				// to handle error

				if (e2 != null) {
					// error handling
				}

				if (KiiUser.CurrentUser.Has ("code")) {
					UpdateViewCode (savedObj);
				}
			});
		});



	}

	/// <summary>
	/// Handles a tap on any ad object. It reads the URI and redirect URL that the load paths stored
	/// on the ad's BannerController, adds one click to the ad object, logs an "AD CLICK" event, and
	/// opens the ad's link.
	/// </summary>
	public void onBannerClicked (GameObject banner)
	{
		UnityEngine.Debug.Log ("EnterOnClick");

		// Read before the asynchronous work starts, so a later ad load that overwrites the
		// BannerController does not change which link this tap opens.
		string bannerUrl = banner.GetComponent<BannerController> ().redirUrl;
		Uri bannerUriObj = banner.GetComponent<BannerController> ().objectUri;

		UnityEngine.Debug.Log ("SetOnClick");

		// Builds a fresh object from the stored URI instead of using currentBanner, so this
		// handler works the same for the banner, video and bus ad objects.
		KiiObject referencedObj = KiiObject.CreateByUri (bannerUriObj);
		referencedObj.Refresh ((obj2, e) => {
			if (obj2.Has ("clicks")) {
				int clicks = obj2.GetInt ("clicks");
				clicks++;
				obj2 ["clicks"] = clicks;
			} else {
				obj2 ["clicks"] = 1;

			}

			RegisterAnalyticsBasics (obj2.GetString ("title"), 1);

			obj2.Save ((savedObject, e2) => {
				// save the object completed
				// to handle error
				if (e2 != null) {
					// error handling
				}

				// The link opens only after the save callback returns, and it opens even when the
				// save failed.
				ShowUrl (bannerUrl);

				if (KiiUser.CurrentUser.Has ("code")) {
					UpdateClickCode (savedObject);
				}

			});
		});
	}

	/// <summary>
	/// Keeps one ClicksViewsPerCode record for each pair of user code and ad _id. The first view
	/// creates it with views = 1, and later views add one. If the query fails, nothing is recorded.
	/// </summary>
	void UpdateViewCode (KiiObject obj)
	{

		obj.Refresh ((obj2, e) => {
			KiiQuery query1 = new KiiQuery (
				KiiClause.And (
					KiiClause.Equals ("code", (KiiUser.CurrentUser.GetString ("code"))),
					KiiClause.Equals ("ad_id", (obj2.GetString ("_id")))));

			Kii.Bucket ("ClicksViewsPerCode").Query (query1, (result, e2) => {
				if (e2 != null) {
					return;
				}

				// A record first created by a click has no "views" field, so the else branch below
				// starts it at 1 instead of incrementing.
				if (result.Count == 0) {
					KiiHelper.CreateObjectInAppBucket ("ClicksViewsPerCode"
						, new string[] {
							"views",
							"code",
							"ad_id",
							"redir_url"
						}
						, new object[] {
							1,
							KiiUser.CurrentUser.GetString ("code"),
							obj2.GetString ("_id"),
							obj2.GetString ("redir_url")
						}
					);

				} else {
					if (result [0].Has ("views")) {
						int views = result [0].GetInt ("views");
						views++;
						result [0] ["views"] = views;
						result [0].Save ();
					} else {
						result [0] ["views"] = 1;
						result [0].Save ();
					}

				}

			});


		});

	}

	/// <summary>
	/// Click counterpart of UpdateViewCode: it creates the (code, ad) record with clicks = 1, or
	/// adds one to an existing record's "clicks", setting it to 1 when the field is missing.
	/// </summary>
	void UpdateClickCode (KiiObject obj)
	{

		obj.Refresh ((obj2, e) => {
			KiiQuery query1 = new KiiQuery (
				KiiClause.And (
					KiiClause.Equals ("code", (KiiUser.CurrentUser.GetString ("code"))),
					KiiClause.Equals ("ad_id", (obj2.GetString ("_id"))))
			);

			Kii.Bucket ("ClicksViewsPerCode").Query (query1, (result, e2) => {
				if (e2 != null) {
					return;
				} else {
					if (result.Count == 0) {
						// A new record created here holds only "clicks"; its "views" field is
						// added by the next view.
						KiiHelper.CreateObjectInAppBucket ("ClicksViewsPerCode", new string[] {
							"clicks",
							"code",
							"ad_id",
							"redir_url"
						},
							new object[] {
								1,
								KiiUser.CurrentUser.GetString ("code"),
								obj2.GetString ("_id"),
								obj2.GetString ("redir_url")

							});

					} else {
						if (result [0].Has ("clicks")) {
							int clicks = result [0].GetInt ("clicks");
							clicks++;
							result [0] ["clicks"] = clicks;
							result [0].Save ();
						} else {
							result [0] ["clicks"] = 1;
							result [0].Save ();
						}

					}
				}

			});


		});




	}

	void ShowUrl (string url)
	{
		if (url.StartsWith ("http://") || url.StartsWith ("https://")) {
			Application.OpenURL (url);
		} else {
			Application.OpenURL ("http://" + url);
		}
	}

	/// <summary>
	/// Maps the weather status to the name stored in the ads' "weather" field and starts the lookup
	/// chain. Any other status starts nothing and leaves currentWeather as it was.
	/// </summary>
	public void CheckWeather ()
	{
		// Depending on current weather, ask for banner for sunny or rainy
		if (weatherController.currentWeather == WeatherController.STATUS.sunny) {
			LoadBanner ("Sunny");
			// The query is started before currentWeather is set; the fallback steps read the field
			// only inside query callbacks.
			currentWeather = "Sunny";
		}
		else if (weatherController.currentWeather == WeatherController.STATUS.rainy) {
			LoadBanner ("Rainy");
			currentWeather = "Rainy";
		} else if(weatherController.currentWeather == WeatherController.STATUS.cloudy){
			LoadBanner ("Cloudy");
			currentWeather = "Cloudy";
		}else if (weatherController.currentWeather == WeatherController.STATUS.snowy) {
			LoadBanner ("Snowy");
			currentWeather = "Snowy";
		}
	}



	// Returns an ad request with custom ad targeting.
	private AdRequest CreateAdRequest ()
	{
		return new AdRequest.Builder ().Build ();
	}

	/// <summary>
	/// Mobile Ads event handlers with the SDK's (sender, args) signature; each one only prints
	/// which event arrived.
	/// </summary>
	public void HandleAdLoaded (object sender, EventArgs args)
	{
		MonoBehaviour.print ("HandleAdLoaded event received");
	}

	public void HandleAdFailedToLoad (object sender, AdFailedToLoadEventArgs args)
	{
		MonoBehaviour.print (
			"HandleFailedToReceiveAd event received with message: " + args.Message);
	}

	public void HandleAdOpened (object sender, EventArgs args)
	{
		MonoBehaviour.print ("HandleAdOpened event received");
	}

	public void HandleAdClosed (object sender, EventArgs args)
	{
		MonoBehaviour.print ("HandleAdClosed event received");
	}

	public void HandleAdLeftApplication (object sender, EventArgs args)
	{
		MonoBehaviour.print ("HandleAdLeftApplication event received");
	}

	/// <summary>
	/// Sends one Google Analytics event for an ad view (click = 0) or click (click = 1), labelled
	/// with the ad's title. Profile fields that are missing are sent as empty strings.
	/// </summary>
	void RegisterAnalyticsBasics (string data, int click)
	{
		ApplicationController app;
		NavigationController nav;

		// With no ApplicationController there is no analytics tracker or navigation to read, so
		// nothing is logged.
		if (ApplicationController.GetInstance () != null) {
			app = ApplicationController.GetInstance ();
			nav = app.navigationController;

		} else {
			return;
		}

		string action = "AD VIEW";
		string label = data;

		// Any value other than 1 is logged as a view.
		if (click == 1) {
			action = "AD CLICK";
		}

		string codigo = string.Empty;
		string edad = string.Empty;
		string sexo = string.Empty;

		if (KiiUser.CurrentUser.Has ("code")) {
			codigo = KiiUser.CurrentUser.GetString ("code");
		}

		if (KiiUser.CurrentUser.Has ("birthday")) {
			string format = "dd/MM/yyyy";

			DateTime today = System.DateTime.Now;

			DateTime bday;

			// A birthday containing "s" is cut to its first 10 characters, the length of
			// "dd/MM/yyyy", before being parsed.
			if (KiiUser.CurrentUser.GetString ("birthday").Contains ("s")) {
				bday = System.DateTime.ParseExact (KiiUser.CurrentUser.GetString ("birthday").Substring(0, 10), format, System.Globalization.CultureInfo.InvariantCulture);
			} else {
				bday = System.DateTime.ParseExact (KiiUser.CurrentUser.GetString ("birthday"), format, System.Globalization.CultureInfo.InvariantCulture);
			}

			// Packs each date as yyyymmdd, so whole years are the difference divided by 10000.
			// Example: with year parts 30 apart and today's month-day 0315 just below the
			// birthday's 0316, the difference is 300000 − 1 = 299999, which gives 29, because that
			// birthday has not yet come round this year.
			int td = (today.Year * 100 + today.Month) * 100 + today.Day;
			int bd = (bday.Year * 100 + bday.Month) * 100 + bday.Day;
			edad = ((td - bd) / 10000).ToString ();
		}

		if (KiiUser.CurrentUser.Has ("gender")) {
			sexo = KiiUser.CurrentUser.GetString ("gender");
		}

		// The custom dimension slots are, in order: user type, code, age, gender, app version,
		// current and previous view names, platform, user ID, then city, area and country.
		app.googleAnalytics.LogEvent (new EventHitBuilder ()
			.SetEventCategory ("ADS")
			.SetEventAction (action)
			.SetEventLabel (label)
			.SetEventValue (1)
			.SetCustomDimension (1, "User")
			.SetCustomDimension (2, codigo)
			.SetCustomDimension (3, edad)
			.SetCustomDimension (4, sexo)
			.SetCustomDimension (5, Application.version)
			.SetCustomDimension (6, nav.currentView.GetComponent<GenericViewController> ().viewName)
			.SetCustomDimension (7, nav.previousView.GetComponent<GenericViewController> ().viewName)
			.SetCustomDimension (8, Application.platform.ToString ())
			.SetCustomDimension (9, KiiUser.CurrentUser.ID)
			.SetCustomDimension (10, app.countryController.geoCity)
			.SetCustomDimension (11, app.countryController.geoAdArea)
			.SetCustomDimension (12, app.countryController.geoCountry));
	}


}
