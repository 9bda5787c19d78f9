using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using KiiCorp.Cloud.Storage;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The Controller of the Groups Screen, handles the task of showing each user individually on a list
/// and retrieving from the bucket the amount of them that are needed,
/// containing those that fit only between value "min" and value "max" in order to create a page view system.
///
/// It can also give an admin or expert role to each one, showing an interface so as to change their role
/// or remove the admin attribute.
///
/// It also manages the creation of codes to link the Unity App to a new Kii Group, and sets up a filtering system
/// to lessen the amount of users on the list depending on the filter chosen.
///
/// Also contains a Giftbox system to give points to users.
/// </summary>
///
public class GroupsViewController  : GenericViewController
{
    //-------Variables-------//
    public Transform usersPanelParent;

    public GameObject userData;

    public Transform codePanelParent;

    public GameObject codeData;

    private Text savedSearchedString;

    public Text pointsGiftText;
    public InputField pointsInput;
    private UserComponentController userClicked;
    private bool isUserClicked;

    private List<GameObject> userComponents = new List<GameObject>();
    private List<GameObject> codeComponents = new List<GameObject>();

    private int id;
    private bool next = false;

    private int actualPage = 1;
    private static int MULTIPLIER = 5;

    //Amount of users in the page that are going to be shown when updated
    private int min = 1;

    //Maximum amount of Users that can be in the page in a page
    private int max = MULTIPLIER;

    public Text pageCounter;

    //Text that shows the Login Code

    public Text codeText;

    public Button codeButton;
    private string code = string.Empty;

    public InputField tag;

    public Dropdown filterDrop;
    private int filterDropValue = 0;

    //-------Delegates-------//
    public static event Action<KiiObject, GameObject, int> OnCustomFieldsChanged;
    public static event Action<KiiQueryResult<KiiObject>> OnObjectRetrievedFromAppBucketUserList;

    public static event Action<KiiQueryResult<KiiObject>> OnObjectRetrievedFromAppBucketCodeList;

    public static event Action<KiiQueryResult<KiiObject>> OnObjectFoundOnAppBucketUserList;

    public static event Action<Text> OnUserListRefreshed;

    //-------Character creation-------///
    //Source : http://wiki.unity3d.com/index.php/RandomStringFromCharList
    //Glyphs is a list of chars that we can add to the list
    private const string glyphs = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

    private static readonly RNGCryptoServiceProvider codeRandom = new RNGCryptoServiceProvider();


    #region Unity_Methods

    /// <summary>
    /// Initializes the current script
    /// </summary>
    private void Awake()
    {
        // A null search means the first load, in Start, shows all users.
        savedSearchedString = null;
        Initialize();
        viewName = "GROUPS_LIST_VIEW";
        viewType = ViewTypes.CONTENT_SEQUENCE;
    }

    /// <summary>
    /// The start Unity method, it refreshes the list of users and shows the code button and text
    /// </summary>
    private void Start()
    {
        RefreshListOfUsers(savedSearchedString);

        codeButton.gameObject.SetActive(true);
        codeText.gameObject.SetActive(true);
        pointsGiftText.text = "You are giving";
    }

    /// <summary>
    /// OnEnable Unity Method
    /// </summary>
    private void OnEnable()
    {
        OnObjectRetrievedFromAppBucketUserList += ObjectRetrieved;
        OnObjectRetrievedFromAppBucketCodeList += CodeRetrieved;
        OnCustomFieldsChanged += FieldsChanged;

        // The handler is static, so it must be removed in OnDisable. Otherwise a disabled view
        // would still receive creation events.
        KiiHelper.OnObjectCreatedInAppBucket += CreatedCodeInAppBucket;

        // The lists are never cleared here, so later passes call Destroy again on objects already
        // destroyed.
        foreach (GameObject g in userComponents)
        {
            Destroy(g);
        }

        foreach (GameObject g in codeComponents)
        {
            Destroy(g);
        }

        // Users can only be queried after login. Before that the list stays empty until a later
        // enable.
        if (applicationController.userLogged)
        {
            RefreshList();
        }
    }

    /// <summary>
    /// OnDisable Unity Method
    /// </summary>
    private void OnDisable()
    {
        OnObjectRetrievedFromAppBucketUserList -= ObjectRetrieved;
        OnObjectRetrievedFromAppBucketCodeList -= CodeRetrieved;
        OnCustomFieldsChanged -= FieldsChanged;
        KiiHelper.OnObjectCreatedInAppBucket -= CreatedCodeInAppBucket;
        // Clearing the selection means a gift needs a new user choice after the screen is hidden.
        isUserClicked = false;
        pointsGiftText.text = "You are giving";
    }

    #endregion Unity_Methods

    /// <summary>
    /// Shows the view, or deactivates it when hidden
    /// </summary>
    public override void Show(bool value = true, string previousScreenPath = "")
    {
        // The base receives an empty path whatever the caller passes.
        base.Show(value, string.Empty);
        if (!value)
        {
            gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Method that moves to the next page in the current list
    /// </summary>
    public void MoveToNextPage()
    {
        // Leave the page counters alone here. ObjectRetrieved advances them once the result shows
        // there is a further page.
        next = true;
        RefreshListOfUsers(savedSearchedString);
    }

    /// <summary>
    /// Move to previous page in the current list
    /// </summary>
    public void MoveToPreviousPage()
    {
        // Stay on page 1 when max is already 5, so min never drops below 1.
        if (max > MULTIPLIER)
        {
            max -= MULTIPLIER;
            min -= MULTIPLIER;
            actualPage--;
        }

        RefreshListOfUsers(savedSearchedString);
    }

    /// <summary>
    /// Refreshes the current list to the original unfiltered list
    /// </summary>
    public void RefreshList()
    {
        // A null search selects the unfiltered branch in RefreshListOfUsers. The page window goes
        // back to items 1 through 5.
        savedSearchedString = null;
        actualPage = 1;
        min = 1;
        // Keep these reset values in step with the field defaults and with the reset in
        // ObjectRetrieved.
        max = MULTIPLIER;
        RefreshListOfUsers(savedSearchedString);
    }

    /// <summary>
    /// Refreshes the List of codes
    /// </summary>
    public void RefreshCodes()
    {
        KiiBucket bucket = Kii.Bucket("Codes");
        KiiQuery bucketquery = new KiiQuery();

        bucketquery.SortByDesc("_modified");

        bucket.Query(bucketquery, delegate (KiiQueryResult<KiiObject> result, Exception e)
        {
            if (e != null)
            {
                return;
            }
            //we will notify of the objects modifications to all subscribers of the delegate
            OnObjectRetrievedFromAppBucketCodeList?.Invoke(result);
        });
    }

    /// <summary>
    /// RefreshListOfUsers method, which uses a search bar with a list and depending on the filter value selected
    /// creates a Kii Query retrieving the users that correspond or start with the String as their Email, role or code
    /// </summary>
    /// <param name="inputString">Is the input string used in the searchbar, if it is not empty, the list will refresh with
    /// a query containing the input string.</param>
    public void RefreshListOfUsers(Text inputString)
    {

        KiiBucket bucket = Kii.Bucket("Usrs");

        // The filter is read on each refresh, so paging reuses whatever filter the dropdown shows
        // now.
        filterDropValue = filterDrop.value;

        if (inputString != null)
        {
            // Store the Text component and not its string. Later pages then requery with the
            // current contents of the search field.
            savedSearchedString = inputString;

            // Value 0 matches no case, so a non-null search with that filter sends no query and
            // the list stays as it was.
            switch (filterDropValue)
            {
                case 1:
                    Debug.Log("Filtrado por email");
                    savedSearchedString = inputString;
                    // StartsWith is a prefix match, and it is case-sensitive as written. An empty
                    // search text matches every user.
                    KiiClause clause1 = KiiClause.And( KiiClause.StartsWith("email", inputString.text));
                    KiiQuery query1 = new KiiQuery(clause1);
                    // Sorting by email keeps the item order stable between page requests. The
                    // min/max window counts positions in this order.
                    query1.SortByAsc("email");

                    bucket.Query(query1, delegate (KiiQueryResult<KiiObject> result, Exception e)
                    {
                        if (e != null)
                        {
                            return;
                        }
                        //we will notify of the objects modifications to all subscribers of the delegate
                        OnObjectRetrievedFromAppBucketUserList?.Invoke(result);
                    });
                    break;

                case 2:

                    Debug.Log("Filtrado por rol");
                    savedSearchedString = inputString;
                    if (inputString != null)
                    {
                        KiiClause clause2 = KiiClause.And(KiiClause.StartsWith("role", inputString.text));
                        KiiQuery query2 = new KiiQuery(clause2);
                        query2.SortByAsc("email");

                        bucket.Query(query2, delegate (KiiQueryResult<KiiObject> result, Exception e)
                        {
                            if (e != null)
                            {
                                return;
                            }
                            //we will notify of the objects modifications to all subscribers of the delegate
                            OnObjectRetrievedFromAppBucketUserList?.Invoke(result);
                        });
                    }
                    break;

                case 3:

                    Debug.Log("Filtrado por codigo");
                    savedSearchedString = inputString;
                    if (inputString != null)
                    {
                        KiiClause clause3 = KiiClause.And(KiiClause.StartsWith("code", inputString.text));
                        KiiQuery query3 = new KiiQuery(clause3);
                        query3.SortByAsc("email");

                        bucket.Query(query3, delegate (KiiQueryResult<KiiObject> result, Exception e)
                        {
                            if (e != null)
                            {
                                return;
                            }
                            //we will notify of the objects modifications to all subscribers of the delegate
                            OnObjectRetrievedFromAppBucketUserList?.Invoke(result);
                        });
                    }
                    break;
            }
        }
        else
        {
            // Without a search, the query fetches every user. Paging is done on the client in
            // ObjectRetrieved.
            KiiQuery query4 = new KiiQuery();

            query4.SortByAsc("email");

            bucket.Query(query4, delegate (KiiQueryResult<KiiObject> result, Exception e)
            {
                if (e != null)
                {
                    return;
                }
                //we will notify of the objects modifications to all subscribers of the delegate
                OnObjectRetrievedFromAppBucketUserList?.Invoke(result);
            });
        }
    }

    /// <summary>
    /// This method is called when the objects from the Codes bucket are retrieved
    /// </summary>
    /// <param name="obj">KiiQueryResult containing all the Codes from Kii Bucket</param>
    private void CodeRetrieved(KiiQueryResult<KiiObject> obj)
    {
        Debug.Log("Tamaño obj: " + obj.Count);
        foreach (GameObject g in codeComponents)
        {
            Destroy(g);
        }
        codeComponents.Clear();

        foreach (KiiObject k in obj)
        {
            GameObject clonedInfo = Instantiate(codeData, codePanelParent);
            clonedInfo.GetComponent<CodeComponentController>().code.text = k.GetString("code");
            clonedInfo.GetComponent<CodeComponentController>().tag.text = k.GetString("tag");

            //To remove the cloned UI prefab is necessary to make it active 
            clonedInfo.SetActive(true);
            codeComponents.Add(clonedInfo);
        }
    }

    /// <summary>
    /// This method is called when the objects from the Query are retrieved, either from
    /// the user list or from a filter. It shows the users and enables de buttons depending on their role,
    /// adding listeners for when clicked.
    ///
    /// Also sets up the page view system, and removes the children each refresh.
    ///
    /// Calls the RefreshCodes() method after each refresh.
    /// </summary>
    /// <param name="obj">KiiQueryResult with requested Objects</param>
    private void ObjectRetrieved(KiiQueryResult<KiiObject> obj)
    {
        // Round up so a last partial page still counts. With 12 users and 5 per page this gives 3
        // pages, and with 0 users it gives 0 pages.
        int pages = (int)Math.Ceiling(obj.Count / (float)MULTIPLIER);

        // Only step forward while users remain past the current window. On the last page the Next
        // button re-shows the same page and never leaves an empty one.
        if (max < obj.Count && next)
        {
            min += MULTIPLIER;
            max += MULTIPLIER;
            actualPage++;
        }

        // Clear the flag on every result so that refreshes from filters, Start or role saves never
        // advance the page.
        next = false;

        // Reset to the first page when a filter returns fewer pages than the current one. With 0
        // results this still leaves the counter at "1/0".
        if (pages < actualPage)
        {
            actualPage = 1;
            min = 1;
            max = MULTIPLIER;
        }

        pageCounter.text = "" + actualPage + "/" + pages;

        int i = 0;

        //We clear the children parent and only shows the first, which makes the objects appear unique on the page
        for (int j = 1; j < usersPanelParent.childCount; j++)
        {
            Destroy (usersPanelParent.GetChild(j).gameObject);
        }

        foreach (KiiObject item in obj)
        {
            i++;
            //Only the users between min and max are shown on the userPanel
            if (i >= min && i <= max)
            {
                GameObject clonedInfo = Instantiate(userData, usersPanelParent);
                clonedInfo.GetComponent<UserComponentController>().role.text = item["role"].ToString();
                clonedInfo.GetComponent<UserComponentController>().email.text = item["email"].ToString();
                clonedInfo.GetComponent<UserComponentController>().admin.text = item["admin"].ToString();
                clonedInfo.GetComponent<UserComponentController>().id.text = item["userid"].ToString();

                // The lambda captures this row and its KiiObject, so each button edits only its
                // own user.
                clonedInfo.GetComponent<UserComponentController>().setUserAsAdmin.onClick.AddListener(() => SetUserAsAdmin(clonedInfo, item));

                // This compares the text form of the stored admin value. A boolean true prints as
                // "True", which is the case this branch relies on.
                if (item["admin"].ToString() == "True")
                {
                    clonedInfo.GetComponent<UserComponentController>().changeRole.gameObject.SetActive(true);
                    // The listener ignores the dropdown index it receives. ChangeAdminRole reads
                    // the dropdown value itself.
                    clonedInfo.GetComponent<UserComponentController>().changeRole.onValueChanged.AddListener((int a) => ChangeAdminRole(clonedInfo, item));
                }
                else
                {
                    clonedInfo.GetComponent<UserComponentController>().changeRole.gameObject.SetActive(false);
                }

                //To remove the cloned UI prefab is necessary to make it active
                clonedInfo.SetActive(true);

                userComponents.Add(clonedInfo);
            }
        }

        // The code list is rebuilt after every user refresh and not on its own schedule.
        RefreshCodes();
    }

    /// <summary>
    /// When one of the buttons clicked on the UserComponents is clicked, a listener will detect the click
    /// and pass through that value as it can contain 3 values that correspond to each of the roles
    /// </summary>
    /// <param name="clonedInfo">The cloned instance of the UserComponents, clicked</param>
    /// <param name="item">The KiiObject corresponding to the user from the Bucket</param>
    private void ChangeAdminRole(GameObject clonedInfo, KiiObject item)
    {
        // Dropdown index 0 maps to admin, 1 to expert, and any other value to superAdmin. Keep
        // this order in line with the dropdown options.
        int change = clonedInfo.GetComponent<UserComponentController>().changeRole.value;
        if (change == 0)
        {
            item["role"] = "admin";
            // These id values are the codes FieldsChanged switches on: 0 user, 1 admin, 2 expert,
            // 3 superAdmin.
            id = 1;

            SaveData(item, clonedInfo, id);
        }
        else if (change == 1)
        {
            item["role"] = "expert";
            id = 2;

            SaveData(item, clonedInfo, id);
        }
        else
        {
            item["role"] = "superAdmin";
            id = 3;

            SaveData(item, clonedInfo, id);
        }

    }

    /// <summary>
    /// When one of the buttons clicked on the UserComponents is clicked, a listener will detect the click
    /// and toggle the admin attribute of the user, saving the change
    /// </summary>
    /// <param name="clonedInfo">The cloned instance of the UserComponents, clicked</param>
    /// <param name="item">The KiiObject corresponding to the user from the Bucket</param>
    private void SetUserAsAdmin(GameObject clonedInfo, KiiObject item)
    {
        // The label text is the toggle state, so the button flips between a plain user and admin.
        if (clonedInfo.GetComponent<UserComponentController>().admin.text == "True")
        {
            item["role"] = "user";
            // Demoting clears both fields. Promoting always starts at the admin role.
            item["admin"] = false;
            id = 0;

            SaveData(item, clonedInfo, id);
        }
        else
        {
            item["role"] = "admin";
            item["admin"] = true;
            id = 1;

            SaveData(item, clonedInfo, id);
        }
    }

    /// <summary>
    /// Method that saves the user data by changing his attribute "admin" value, with the current clicked object,
    /// which will go through a listener.
    /// </summary>
    /// <param name="item">The item KiiObject, from the Bucket to change it's value.</param>
    /// <param name="clonedInfo">The current clicked object, needed to pass it to the listener</param>
    /// <param name="id">The id refers to where should the listeners of the ChangeAdminRole button dropdown go to</param>
    private void SaveData(KiiObject item, GameObject clonedInfo, int id)
    {
        item.Save(delegate (KiiObject savedObj, Exception e)
        {
            if (e != null)
            {
                Debug.Log("Admin change Failed!");
                return;
            }

            // The row is updated only after the server confirms the save. On failure the UI keeps
            // its old values.
            OnCustomFieldsChanged?.Invoke(savedObj, clonedInfo, id);

        });
    }

    /// <summary>
    /// The method that changes the Fields of the current Prefab depending on the admin attribute value
    /// </summary>
    /// <param name="obj">The KiiObject that changed and would be transformed into a GameObject</param>
    /// <param name="clonedInfo">The GameObject we need to change for the current prefab</param>
    /// <param name="id">Used to know what attribute to change</param>
    private void FieldsChanged(KiiObject obj, GameObject clonedInfo, int id)
    {
        if (id == 1)
        {
            clonedInfo.GetComponent<UserComponentController>().admin.text = "True";
            clonedInfo.GetComponent<UserComponentController>().role.text = "admin";

            clonedInfo.GetComponent<UserComponentController>().changeRole.gameObject.SetActive(true);
            // The row's earlier listeners are removed first, so a row promoted again runs
            // ChangeAdminRole once per change.
            clonedInfo.GetComponent<UserComponentController>().changeRole.onValueChanged.RemoveAllListeners();
            clonedInfo.GetComponent<UserComponentController>().changeRole.onValueChanged.AddListener((int a) => ChangeAdminRole(clonedInfo, obj));
        }
        else if (id == 0)
        {
            clonedInfo.GetComponent<UserComponentController>().admin.text = "false";
            clonedInfo.GetComponent<UserComponentController>().role.text = "user";

            clonedInfo.GetComponent<UserComponentController>().changeRole.gameObject.SetActive(false);
        }
        else if (id == 2)
        {
            clonedInfo.GetComponent<UserComponentController>().role.text = "expert";
        }
        else if (id == 3)
        {
            clonedInfo.GetComponent<UserComponentController>().role.text = "superAdmin";
        }
    }

    /// <summary>
    /// Method that generates the new code and shows the Text containing the Login Code
    /// depending on the Tag chosen, which does not have to be filled.
    /// </summary>
    public void OnCodeButtonClicked()
    {
        // Clear the previous code so a new one is not appended to it.
        code = string.Empty;

        codeButton.gameObject.SetActive(true);
        codeText.text = "Login Code for: " + tag.text;
        codeText.gameObject.SetActive(true);

        // The bound is inclusive, so the code has 9 characters, indices 0 through 8.
        for (int i = 0; i <= 8; i++)
        {
            code += glyphs[NextGlyphIndex()];
        }

        Debug.Log(code);

        GenerateCode();
    }

    //Returns a random index into the glyphs list
    private static int NextGlyphIndex()
    {
        byte[] buffer = new byte[4];
        codeRandom.GetBytes(buffer);
        // Use a cryptographic random source so codes cannot be predicted. 2^32 is not a multiple
        // of 62, so the remainder favours the lower indices very slightly.
        return (int)(BitConverter.ToUInt32(buffer, 0) % (uint)glyphs.Length);
    }

    //Method that checks for the tag text and generates the new code
    private void GenerateCode()
    {
        string currentTag = string.Empty;

        // An empty tag is saved as "default" so every code has a tag. The label still shows the
        // empty tag.
        if (tag.text.Length != 0)
        {
            currentTag = tag.text;
        }
        else
        {
            currentTag = "default";
        }

        CreateNewCode(code, currentTag);
    }

    /// <summary>
    /// Method that calls the Create Object on the Kiihelper, in order to create a new code
    /// with that code and the chosen tag.
    /// </summary>
    /// <param name="code">The randomly generated Login Code</param>
    /// <param name="tag">The tag chosen to identify the Code</param>
    private void CreateNewCode(string code, string tag)
    {
        Debug.Log("CreateNewCode");
        KiiHelper.CreateObjectInAppBucket("Codes", new string[]{"code", "tag"}, new string[]{code, tag});
    }


    /// <summary>
    /// When the object we created is contained on the app bucket,
    /// we can show the code text
    /// </summary>
    /// <param name="obj">The recently created Code object</param>
    private void CreatedCodeInAppBucket(KiiObject obj)
    {
        Debug.Log("CreatedCodeInAppBucket");
        // This appends the field value, which holds the most recent generated code when the
        // creation event arrives.
        codeText.text += " " + code;
    }

    ///Methods for the gift to which user

    public void UserClicked(GameObject user)
    {
        pointsGiftText.text = "You are giving";
        userClicked = user.GetComponent<UserComponentController>();
        pointsGiftText.text += " to " + userClicked.email.text;

        isUserClicked = true;
    }

    public void GenerateGift()
    {
        if (isUserClicked)
        {
            if(String.IsNullOrEmpty(pointsInput.text))
            {
                applicationController.alertViewController.SetDescription("Please enter points to give");
                StartCoroutine(ShowDialog());
            }
            else
            {
                // int.Parse throws on input that is not a number or is out of range. Only an empty
                // field is checked first.
                int points = int.Parse(pointsInput.text);

                KiiObject newGift = Kii.Bucket("Gifts").NewKiiObject();
                newGift["email"] = userClicked.email.text;
                newGift["userid"] = userClicked.id.text;
                newGift["points"] = points;
                newGift["claimed"] = false;

                // A failed save keeps the points and the selected user, so the gift can be tried
                // again.
                newGift.Save(delegate (KiiObject savedObj, Exception e)
                { 
                    if (e != null)
                    {
                        applicationController.alertViewController.SetDescription("Gift could not be given");
                        applicationController.alertViewController.SetButton1("Accept", () => { applicationController.alertViewController.Hide(); });
                        applicationController.alertViewController.Show();
                        return;
                    }
                    applicationController.alertViewController.SetDescription("Gift has been correctly given");
                    StartCoroutine(ShowDialog());

                });
            }
   
        }
        else
        {
            applicationController.alertViewController.SetDescription("User not selected, please choose one");
            StartCoroutine(ShowDialog());
        }
    }

    private IEnumerator ShowDialog()
    {
        applicationController.alertViewController.Show();
        yield return new WaitForSeconds(2.5f);
        applicationController.alertViewController.Hide();
        // The input and label reset only after the dialog closes. The selected user stays set, so
        // the next gift goes to the same user.
        SetGift();
    }
    private void SetGift()
    {
        pointsInput.text = string.Empty;
        pointsGiftText.text = "You are giving";
    }
}
