/*
 * Drives a chain of cloud-storage steps through KiiHelper events and shows progress in a UI text
 * and an image. OnEnable subscribes the handlers and OnDisable removes them. Once a user logs in,
 * an object is created in the app bucket. A file is then uploaded as that object's body and
 * downloaded again to a second path. The downloaded file is finally loaded into a texture on the
 * RawImage. The Test methods log whether sample strings pass KiiUser's name, email and password
 * checks.
 */
using System;
using System.IO;
using KiiCorp.Cloud.Storage;
using UnityEngine;
using UnityEngine.UI;


public class KiiTester : MonoBehaviour {

    /// <summary>
    /// Receives the texture built from the downloaded file in ObjectDownloaded.
    /// </summary>
    public RawImage rawImage;
    /// <summary>
    /// Status line: set on login, then each later step appends a new line to it.
    /// </summary>
    public Text text;
 
    // Use this for initialization
    void Start () {
		
	}
	
	void OnEnable () {
        // The events are static, so they hold this component until OnDisable removes the handlers;
        // without that pairing, re-enabling would subscribe each handler twice.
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

    private void OnDisable()
    {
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

    void TestNames()
    {
        // Each sample is logged with "is valid" or "is not valid" according to
        // KiiUser.IsValidUserName.
        string[] names = { "Jdoe", "jdoe", "jd" };

        foreach(string name in names)
        {
            if(KiiUser.IsValidUserName(name))
            {
                Debug.Log(name + " is valid");
            }
            else
            {
                Debug.Log(name + " is not valid");
            }
        }
    }

    void TestEmails()
    {
        string[] strings = { "jdoe.sample@example.com", "jdoe@company.example", "j.d0e.s4mpl3.@example.com", "jd" };

        foreach (string str in strings)
        {
            if (KiiUser.IsValidEmail(str))
            {
                Debug.Log(str + " is valid");
            }
            else
            {
                Debug.Log(str + " is not valid");
            }
        }
    }


    void TestPaswords()
    {
        // Includes a non-ASCII character and a short value to see how IsValidPassword treats them.
        string[] passwords = { "jdoe", "Jdoe", "jd@e", "jñoe", "jd" };

        foreach (string password in passwords)
        {
            if (KiiUser.IsValidPassword(password))
            {
                Debug.Log(password + " is valid");
            }
            else
            {
                Debug.Log(password + " is not valid");
            }
        }
    }

    void UserLogged(KiiUser user)
    {
        // Uses = rather than +=, so a new login clears the lines appended by earlier steps.
        text.text = user.Displayname + " logged in";
        Debug.Log(user.Displayname + " logged in");

        // Keys and values are parallel arrays: "name" pairs with "xnbld" and "age" with 2.
        KiiHelper.CreateObjectInAppBucket("sample", new string[] { "name", "age" }, new object[] { "xnbld", 2 });
    }

    void GroupCreated(KiiGroup group)
    {
        // Stores the new group's ID and Uri as custom fields under the keys in the same positions.
        KiiHelper.CustomFields(new string[] { "groupId", "groupUri" }, new object[] { group.ID, group.Uri });
    }

    void UserFieldsChanged(KiiUser user)
    {
        Debug.Log(user.Displayname + " fields were changed successfully");
    }

    void CustomFieldsChanged(KiiUser user)
    {
        Debug.Log(user.Displayname + " fields were changed successfully");
    }

    void ObjectCreated(KiiObject obj)
    {
        Debug.Log("Object created");
        text.text += "\nObject created";
        // Uploading starts only after creation succeeds, because this handler receives the created
        // object.
        KiiHelper.UploadBodyToObject(obj, "C:/Users/Player/Downloads/5ff.jpeg", "image/jpeg");
    }

    void ObjectUploaded(KiiObject obj)
    {
        Debug.Log("File uploaded");
        text.text += "\nFileUploaded";
        // Download targets a different path from the upload source, and ObjectDownloaded reads
        // from that same path.
        KiiHelper.DownloadBodyFromObject(obj, "C:/Users/Player/Downloads/xnbd2.jpeg");
    }

    void ObjectUploading(KiiObject obj, float progress)
    {
        // Progress is multiplied by 100 for display, so 0.25 logs "Uploading: 25%".
        Debug.Log("Uploading: " + progress*100f + "%");
    }

    void ObjectDownloaded(KiiObject obj, Stream s)
    {
        Debug.Log("File downloaded");
        text.text += "\nFileDownloaded";
        // A 100x100 placeholder; LoadImage replaces its size with the image's. If the file is
        // absent, this blank texture is still assigned.
        Texture2D tex = new Texture2D(100, 100);
        if (File.Exists("C:/Users/Player/Downloads/xnbd2.jpeg"))
        {
            byte[] imageData = File.ReadAllBytes("C:/Users/Player/Downloads/xnbd2.jpeg");
            tex.LoadImage(imageData);
            tex.Apply();
        }
        rawImage.texture = tex;
    }

    void ObjectDownloading(KiiObject obj, float progress)
    {
        Debug.Log("Downloading: " + progress*100f + "%");
    }
}
