/*
 * Provides an admin form that saves a news item to the "News" bucket in Kii Cloud, optionally with
 * a picked image as its body. Without an image, CreateNew saves the object, shows a confirmation
 * for 2.5 seconds and clears the form. With an image, the saved object goes to ObjectCreated,
 * which uploads the JPEG bytes. KiiHelper events then chain the steps: upload done leads to
 * publish, and publish writes the returned url back onto the object and hides the alert. Event
 * handlers are attached only while the component is enabled.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections;
using KiiCorp.Cloud.Storage;

public class AddNewsViewController : GenericViewController {

	public Text 		titletext;
	public InputField 	title;
	public Text 		descriptiontext;
	public InputField 	description;
	public Text 		text;
	public InputField 	textfield;
	public Text 		authortext;
	public InputField	author;
	public Text 		datetext;
	public InputField	date;
	public Dropdown 	region;

	private int 		regionValue;

	/// <summary>
	/// JPEG bytes produced by LoadTexture; ObjectCreated uploads these as the object body.
	/// </summary>
	private byte[]		textureToUpload;

	private string		url = string.Empty;

	private Uri			currentUri;
	/// <summary>
	/// Set true only after LoadTexture has encoded an image. It decides whether saving marks "body"
	/// and starts the upload chain, and Reload clears it.
	/// </summary>
	private bool		imageUpload;
	// Use this for initialization
	void Awake () {
		Initialize();
		viewName	= "ADDNEW_VIEW";
		viewType	= ViewTypes.WHOLE_WINDOW;
		imageUpload	= false;
		Reload ();
	}

	private void InitializeNew() {
		author.text	= KiiUser.CurrentUser.Email;
		date.text	= DateTime.Now.ToString ("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture);
	}

	private void OnEnable() {
		KiiHelper.OnObjectCreatedInAppBucket	+= ObjectCreated;
		KiiHelper.OnObjectUploaded				+= ObjectUploaded;
		KiiHelper.OnObjectUploading				+= ObjectUploading;
		KiiHelper.OnObjectPublished				+= ObjectPublished;
	}

	private void OnDisable() {
		KiiHelper.OnObjectCreatedInAppBucket	-= ObjectCreated;
		KiiHelper.OnObjectUploaded				-= ObjectUploaded;
		KiiHelper.OnObjectUploading				-= ObjectUploading;
		KiiHelper.OnObjectPublished				-= ObjectPublished;
	}

	#region NavigationMethods
	/// <summary>
	/// Opening the view fills author and date. Reload deliberately leaves those two fields alone,
	/// so they keep these values between saves.
	/// </summary>
	public override void Show (bool value = true, string previousScreenPath = "")  {
		base.Show (value, string.Empty);
		if (value) {
			InitializeNew ();
		} else {
			gameObject.SetActive (false);
		}
	}
	#endregion

	public void OnButtonPointsClicked() {
		Debug.Log ("Move to Points Admin");
		navigationController.GoTo ("POINTS_VIEW");
	}

	public void CreateNew() {
		KiiObject obj 											= Kii.Bucket ("News").NewKiiObject ();
		obj	["title"]											= title.text;
		obj	["description"]										= description.text;
		obj ["date"]											= date.text;
		obj	["text"]											= textfield.text;
		obj ["author"]											= author.text;
		regionValue												= region.value;
		obj	["region"]											= region.options [regionValue].text;
		obj ["language"]										= PlayerPrefs.GetString ("NewsLanguage");
		// The selected region text is stored as both "region" and "city"; country and
		// administrative area are left empty.
		obj ["city"]											= region.options [regionValue].text;
		obj ["country"]											= string.Empty;
		obj ["administrativeArea"]								= string.Empty;
		obj ["expert"]											= false;
		if (imageUpload) {
			obj ["body"]										= true;
		}
		// A save error shows an alert and stops, so neither the upload chain nor the confirmation
		// dialog runs.
		obj.Save (delegate(KiiObject savedObj, Exception e) {
			if (e != null) {
				applicationController.alertViewController.SetDescription ("Unexpected error");
				applicationController.alertViewController.SetButton1 ("Accept", delegate() { applicationController.alertViewController.Hide (); });
				applicationController.alertViewController.Show ();
				return;
			}
			if(imageUpload) {
				ObjectCreated(savedObj);
			}

			StartCoroutine (ShowDialog ());
		});
	}

	void Reload() {
		title.text			= string.Empty;
		description.text	= string.Empty;
		textfield.text		= string.Empty;
		region.value		= 0;
		imageUpload			= false;
	}

	IEnumerator ShowDialog() {
		applicationController.alertViewController.SetDescription ("New saved correctly.");
		applicationController.alertViewController.Show ();

		yield return new WaitForSeconds (2.5f);
		// With an image, the alert is left open to show upload progress and is closed by
		// ObjectPublished instead.
		if (!imageUpload) {
			Debug.Log ("Updated new");
			applicationController.alertViewController.Hide ();
		}
		// Reload resets imageUpload, so the next item starts without an image unless a new file is
		// picked.
		Reload ();
	}

	// Upload actions //
	private void ObjectCreated(KiiObject obj) {
		Debug.Log ("Object created");
		text.text	+= "\nObject created";
		System.IO.MemoryStream stream = new System.IO.MemoryStream (textureToUpload);
		KiiHelper.UploadBodyToObject (obj, stream, "image/jpeg");
	}

	private void ObjectUploaded(KiiObject obj) {
		Debug.Log ("File uploaded");
		text.text	+= "\nFileUploaded";
		currentUri	 = obj.Uri;
		KiiHelper.PublishObject (obj);
	}

	private void ObjectUploading(KiiObject obj, float progress) {
		// The progress value is scaled by 100 for display, so 0.25 is shown as "25%".
		Debug.Log ("Uploading: " + progress * 100f + "%");
		applicationController.alertViewController.SetDescription ("Uploading image: " + progress * 100f + "%");
	}

	private void ObjectPublished(KiiObject obj, string url) {
		Debug.Log ("Updating new");
		// The refresh and save run asynchronously, so the alert below is hidden before the url is
		// stored.
		obj.Refresh (delegate(KiiObject obj2, Exception e) {
			if (e != null) {
				return;
			}
			obj2	["url"]									= url;
			obj2.SaveAllFields (false, delegate(KiiObject updatedObj, Exception e2) { });
		});
		Debug.Log ("Updated new");
		applicationController.alertViewController.Hide ();
	}
	// End Upload actions //

	IEnumerator LoadTexture(string url) {
		WWW image = new WWW (url);
		yield return image;
		// A 1×1 placeholder texture is enough here, because LoadImageIntoTexture resizes it to the
		// downloaded image.
		Texture2D texture = new Texture2D (1, 1);
		image.LoadImageIntoTexture (texture);
		this.url			= url;
		textureToUpload		= texture.EncodeToJPG ();
		imageUpload			= true;
	}

	/*
	 * Implementations
	 */

	private void FileSelected(string url) {
		StartCoroutine (LoadTexture (url));
	}

	public void OnButtonPointerDown() {
	}
}
