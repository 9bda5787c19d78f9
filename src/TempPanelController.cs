/*
 * Drives a test panel that adds contact buttons and round-trips an image through cloud storage via
 * KiiHelper. Each KiiHelper step reports back through an event subscribed in OnEnable, so the work
 * runs as a chain. LoadTexture fetches and JPEG-encodes an image and creates an app-bucket object.
 * ObjectCreated then uploads those bytes, ObjectUploaded records the object's Uri, and
 * DownloadFile fetches that body back into ObjectDownloaded, which shows it in rawImage. The
 * textureToUpload and currentUri fields carry data between these callbacks, so the steps must
 * happen in that order.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using SimpleJSON;
using UnityEngine.VR.WSA.WebCam;
using System.IO;
using KiiCorp.Cloud.Storage;

public class TempPanelController : MonoBehaviour
{

    public GameObject contactPanel;
    public GameObject contactButton;

    public Text text;

    public RawImage rawImage;

    public Text username;
    public Text password;

    private string url = string.Empty;

    private int count = 0;

    /// <summary>
    /// JPEG bytes set by LoadTexture and wrapped in the upload stream by ObjectCreated, so they
    /// must be assigned before that callback runs.
    /// </summary>
    private byte[] textureToUpload;

    /// <summary>
    /// Uri of the last uploaded object; it stays null until ObjectUploaded runs, and DownloadFile
    /// does nothing while it is null.
    /// </summary>
    private System.Uri currentUri = null;
   
    private void Start()
    {
        KiiHelper.Login("demo_user", "<PASSWORD>");
    }

    private void Update()
    {
    }    
    
    /// <summary>
    /// Every handler added here is removed in OnDisable, so a disabled panel gets no callbacks and
    /// re-enabling does not subscribe twice.
    /// </summary>
    void OnEnable()
    {
        NativeToolkit.OnContactPicked += ContactPicked;

        KiiHelper.OnUserSigned += UserSigned;
        KiiHelper.OnUserLogged += UserLogged;
        KiiHelper.OnGroupCreated += GroupCreated;
        KiiHelper.OnUserFieldsChanged += UserFieldsChanged;
        KiiHelper.OnCustomFieldsChanged += CustomFieldsChanged;

        KiiHelper.OnObjectCreatedInAppBucket += ObjectCreated;
        KiiHelper.OnObjectUploaded += ObjectUploaded;
        KiiHelper.OnObjectUploading += ObjectUploading;
        KiiHelper.OnObjectDownloaded += ObjectDownloaded;
        KiiHelper.OnObjectDownloading += ObjectDownloading;
    }

    void OnDisable()
    {
        NativeToolkit.OnContactPicked -= ContactPicked;

        KiiHelper.OnUserSigned -= UserSigned;
        KiiHelper.OnUserLogged -= UserLogged;
        KiiHelper.OnGroupCreated -= GroupCreated;
        KiiHelper.OnUserFieldsChanged -= UserFieldsChanged;
        KiiHelper.OnCustomFieldsChanged -= CustomFieldsChanged;

        KiiHelper.OnObjectCreatedInAppBucket -= ObjectCreated;
        KiiHelper.OnObjectUploaded -= ObjectUploaded;
        KiiHelper.OnObjectUploading -= ObjectUploading;
        KiiHelper.OnObjectDownloaded -= ObjectDownloaded;
        KiiHelper.OnObjectDownloading -= ObjectDownloading;
    }

    public void OnPickContactPress()
    {
        NativeToolkit.PickContact();
    }

    private void ContactPicked(string name, string number, string email)
    {
        // A button is made when either the name or the number is non-empty, so a contact with
        // neither is skipped.
        if (!string.IsNullOrEmpty(name) || !string.IsNullOrEmpty(number))
        {
            GameObject g = Instantiate<GameObject>(contactButton, contactPanel.transform);
            g.GetComponent<ContactDataPanelController>().SetUpContact(name, number);
        }
    }

    public void PlaceButton()
    {
        // count is raised first, so the first press labels the button Name 1 and Phone 1.
        ++count;
        GameObject g = Instantiate<GameObject>(contactButton, contactPanel.transform);
        g.GetComponent<ContactDataPanelController>().SetUpContact("Name "+ count, "Phone " + count);
    }
    
    public void Login()
    {
        // KiiHelper.Login is called only when both fields pass the KiiUser checks; otherwise the
        // press does nothing.
        if( KiiUser.IsValidUserName(username.text) && KiiUser.IsValidPassword(password.text))
        {
            KiiHelper.Login(username.text, password.text);
        }
    }

    public void SignUp()
    {

        if (KiiUser.IsValidUserName(username.text) && KiiUser.IsValidPassword(password.text))
        {
            KiiHelper.SignUpWithNameOnly(username.text, password.text);
        }
    }
    
    private void UserSigned(KiiUser user)
    {
        text.text = user.Username + " signed in"; 
        Debug.Log(user.Displayname + " signed in");
    }
    private void UserLogged(KiiUser user) {
        text.text = user.Displayname + " logged in";
        Debug.Log(user.Displayname + " logged in");

    }
    private void GroupCreated(KiiGroup group) {
        // Field names and values are paired by index: groupId gets group.ID and groupUri gets
        // group.Uri.
        KiiHelper.CustomFields(new string[] { "groupId", "groupUri" }, new object[] { group.ID, group.Uri });
    }
    private void UserFieldsChanged(KiiUser user) {
        Debug.Log(user.Displayname + " fields were changed successfully");
    }
    private void CustomFieldsChanged(KiiUser user) {
        Debug.Log(user.Displayname + " fields were changed successfully");
    }
    private void ObjectCreated(KiiObject obj)
    {
        Debug.Log("Object created");
        text.text += "\nObject created";

        // Wraps the bytes LoadTexture encoded before it requested this object's creation.
        MemoryStream stream = new MemoryStream(textureToUpload);
        KiiHelper.UploadBodyToObject(obj, stream, "image/jpeg");
    }
    private void ObjectUploaded(KiiObject obj) {
        Debug.Log(  "File uploaded");
        text.text += "\nFileUploaded";
        // Saved so DownloadFile can later rebuild the object from its Uri.
        currentUri = obj.Uri;
    }
    private void ObjectUploading(KiiObject obj, float progress) {
        // progress is scaled by 100, so 0.25 logs 25%.
        Debug.Log("Uploading: " + (progress * 100.0f) + "%");
    }
    private void ObjectDownloaded(KiiObject obj, Stream s) {
        text.text += "\nFileDownloaded";
        // The 100x100 size is only a starting point; LoadImage resizes the texture to the decoded
        // image.
        Texture2D tex = new Texture2D(100, 100);
        tex.LoadImage( ReadFully(s) );
        tex.Apply();
        rawImage.texture = tex;
    }

    public static byte[] ReadFully(Stream input)
    {
        // Copies in 16 KiB chunks until Read returns 0; a 40000-byte stream takes reads of 16384,
        // 16384 and 7232 bytes, and the next read of 0 ends the loop.
        byte[] buffer = new byte[16*1024];
            using (MemoryStream ms = new MemoryStream())
            {
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                ms.Write(buffer, 0, read);
            }
            return ms.ToArray();
        }
    }

    private void ObjectDownloading(KiiObject obj, float progress)
    {
        Debug.Log("Downloading: " + (progress * 100.0f) + "%");
    }
    IEnumerator LoadTexture(string url)
    {
        WWW image = new WWW(url);

        // Wait for download to complete.
        yield return image;

        // Load downloaded image into a texture.
        Texture2D texture = new Texture2D(1, 1);
        // LoadImageIntoTexture resizes the 1x1 texture to the downloaded image, so the sizes
        // reported below are the image's own.
        image.LoadImageIntoTexture(texture);
        this.url = url;
        textureToUpload = texture.EncodeToJPG();

        text.text += "\nLoaded image size: " + texture.width + "x" + texture.height;

        // Creating the object fires ObjectCreated, which uploads textureToUpload, so the encoding
        // above must come first; the names name and age pair with xnbld and 2 by index.
        KiiHelper.CreateObjectInAppBucket("sample", new string[] { "name", "age" }, new object[] { "xnbld", 2 });

        Debug.Log("Loaded image size: " + texture.width + "x" + texture.height);
    }

    private void FileSelected(string url)
    {
        // Runs as a coroutine because LoadTexture yields until the web request finishes.
        StartCoroutine(LoadTexture(url));
    }

    public void DownloadFile()
    {
        if (currentUri != null)
        {
            // Rebuilds the object from the Uri saved in ObjectUploaded; the body arrives later
            // through ObjectDownloaded.
            KiiObject obj = KiiObject.CreateByUri(currentUri);
            KiiHelper.DownloadBodyFromObject(obj);
        }
    }

    public void OnButtonPointerDown()
    {
    }

}
