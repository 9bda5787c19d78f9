/*
 * Runs an admin screen that lists users from the "Usrs" bucket five to a page, lets each row
 * promote, demote or re-role a user, creates random login codes in the "Codes" bucket and saves
 * point gifts in "Gifts". Every query callback raises a static event instead of touching the UI.
 * The handlers are attached in OnEnable and detached in OnDisable, so results only reach the rows
 * while the view is enabled. A user list load runs ObjectRetrieved, which rebuilds the visible
 * page and then calls RefreshCodes. Row edits go from SaveData through OnCustomFieldsChanged to
 * FieldsChanged, which updates the row labels.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using KiiCorp.Cloud.Storage;
using UnityEngine;
using UnityEngine.UI;

public class CodesViewController : GenericViewController
{
    public Transform usersPanelParent;
    public GameObject userData;
    public Transform codePanelParent;
    public GameObject codeData;

    /// <summary>
    /// Holds the search field last passed to RefreshListOfUsers; paging reuses it so the next or
    /// previous page keeps the same filter, and null means an unfiltered list.
    /// </summary>
    private Text savedSearchedString;
    public Text pointsGiftText;
    public InputField pointsInput;
    private List<GameObject> userComponents = new List<GameObject>();
    private List<GameObject> codeComponents = new List<GameObject>();
    /// <summary>
    /// Role code from the last row edit: 0 user, 1 admin, 2 expert, 3 superAdmin, as read by
    /// FieldsChanged.
    /// </summary>
    private int id;
    /// <summary>
    /// actualPage, min and max describe the visible page as a 1-based inclusive window of result
    /// positions, MULTIPLIER wide; page 2 is positions 6 to 10.
    /// </summary>
    private int actualPage = 1;
    private int min = 1;
    private int max = MULTIPLIER;
    /// <summary>
    /// Set only by MoveToNextPage and consumed by the next ObjectRetrieved call, which clears it
    /// after deciding whether to advance.
    /// </summary>
    private bool next;
    private static int MULTIPLIER = 5;
    public Text pageCounter;

    public Text codeText;
    public Button codeButton;
    public InputField tag;

    /// <summary>
    /// Last generated code, kept after creation so CreatedCodeInAppBucket can append it to the
    /// label when the bucket write is reported.
    /// </summary>
    private string code = string.Empty;
    public Dropdown filterDrop;
    private int filterDropValue;

    private UserComponentController userClicked;
    /// <summary>
    /// True once a row has been picked through UserClicked; GenerateGift refuses to save without
    /// it, and OnDisable clears it.
    /// </summary>
    private bool isUserClicked;
    private const string glyphs = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
    /// <summary>
    /// Shared cryptographic source for code characters, used through NextGlyphIndex.
    /// </summary>
    private static readonly RandomNumberGenerator codeRandom = RandomNumberGenerator.Create();

    /// <summary>
    /// Static events, so they are shared by every instance of this view; this class attaches its
    /// handlers only while enabled.
    /// </summary>
    public static event Action<KiiObject, GameObject, int> OnCustomFieldsChanged;
    public static event Action<KiiQueryResult<KiiObject>> OnObjectRetrievedFromAppBucketUserList;
    public static event Action<KiiQueryResult<KiiObject>> OnObjectRetrievedFromAppBucketCodeList;
    public static event Action<KiiQueryResult<KiiObject>> OnObjectFoundOnAppBucketUserList;
    public static event Action<Text> OnUserListRefreshed;

    private void Awake()
    {
        savedSearchedString = null;
        Initialize();
        viewName = "CODES_VIEW";
        viewType = ViewTypes.CONTENT_SEQUENCE;
    }

    /// <summary>
    /// Unity runs Start after the first OnEnable, so on first activation a logged-in user may
    /// trigger both this unfiltered load and the one from RefreshList.
    /// </summary>
    private void Start()
    {
        RefreshListOfUsers(savedSearchedString);
        codeButton.gameObject.SetActive(true);
        codeText.gameObject.SetActive(true);
        pointsGiftText.text = "You are giving";
    }

    private void OnEnable()
    {
        OnObjectRetrievedFromAppBucketUserList += ObjectRetrieved;
        OnObjectRetrievedFromAppBucketCodeList += CodeRetrieved;
        OnCustomFieldsChanged += FieldsChanged;
        KiiHelper.OnObjectCreatedInAppBucket += CreatedCodeInAppBucket;

        // Rows left from an earlier activation are destroyed before the list is rebuilt.
        foreach (GameObject clonedInfo in userComponents)
        {
            Destroy(clonedInfo);
        }

        foreach (GameObject clonedInfo in codeComponents)
        {
            Destroy(clonedInfo);
        }

        if (applicationController.userLogged)
        {
            RefreshList();
        }
    }

    private void OnDisable()
    {
        OnObjectRetrievedFromAppBucketUserList -= ObjectRetrieved;
        OnObjectRetrievedFromAppBucketCodeList -= CodeRetrieved;
        OnCustomFieldsChanged -= FieldsChanged;
        KiiHelper.OnObjectCreatedInAppBucket -= CreatedCodeInAppBucket;
        isUserClicked = false;
        pointsGiftText.text = "You are giving";
    }

    /// <summary>
    /// Ignores the given previous path and passes an empty one to the base; hiding deactivates the
    /// GameObject, which runs OnDisable and detaches the handlers.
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
    #region HELPERS
    /// <summary>
    /// Only raises the next flag and reloads; ObjectRetrieved advances the window when more results
    /// exist past max, so the last page does not move.
    /// </summary>
    public void MoveToNextPage()
    {
        next = true;
        RefreshListOfUsers(savedSearchedString);
    }

    public void MoveToPreviousPage()
    {
        // Stepping back happens only when the window is past the first page: with max 10 it
        // becomes 1 to 5 on page 1, while with max 5 nothing changes and the page just reloads.
        if (max > MULTIPLIER)
        {
            max -= MULTIPLIER;
            min -= MULTIPLIER;
            actualPage--;
        }

        RefreshListOfUsers(savedSearchedString);
    }

    /// <summary>
    /// Draws one random byte and rejects values at or above the largest multiple of the glyph
    /// count, so each index is equally likely. With 62 glyphs the limit is 248, bytes 248 to 255
    /// are redrawn, and byte 130 maps to index 6.
    /// </summary>
    private static int NextGlyphIndex()
    {
        byte[] buffer = new byte[1];
        int limit = 256 - 256 % glyphs.Length;
        do
        {
            codeRandom.GetBytes(buffer);
        } while (buffer[0] >= limit);

        return buffer[0] % glyphs.Length;
    }
    #endregion

    #region FUNCTIONALITY
    /// <summary>
    /// Clears the filter and returns to the first page before an unfiltered load.
    /// </summary>
    public void RefreshList()
    {
        savedSearchedString = null;
        actualPage = 1;
        min = 1;
        max = MULTIPLIER;
        RefreshListOfUsers(savedSearchedString);
    }

    /// <summary>
    /// Loads all codes, most recently modified first; a failed query is dropped and leaves the
    /// current code rows on screen.
    /// </summary>
    public void RefreshCodes()
    {
        var bucket = Kii.Bucket("Codes");
        var query = new KiiQuery();
        query.SortByDesc("_modified");

        bucket.Query(query, (KiiQueryResult<KiiObject> result, Exception e) =>
        {
            if (e != null)
            {
                return;
            }

            OnObjectRetrievedFromAppBucketCodeList?.Invoke(result);
        });
    }

    /// <summary>
    /// With a null field, loads every user sorted by email. Otherwise the dropdown picks a prefix
    /// match on email (1), role (2) or code (3), each sorted by email; any other dropdown value
    /// sends no query and leaves the list as it was. Results go out through
    /// OnObjectRetrievedFromAppBucketUserList, and errors are dropped.
    /// </summary>
    public void RefreshListOfUsers(Text inputString)
    {
        var bucket = Kii.Bucket("Usrs");
        filterDropValue = filterDrop.value;
        if (inputString != null)
        {
            savedSearchedString = inputString;

            switch (filterDropValue)
            {
                case 1:
                    Debug.Log("Filtrado por email");
                    savedSearchedString = inputString;
                    var clause1 = KiiClause.And(KiiClause.StartsWith("email", inputString.text));
                    var query = new KiiQuery(clause1);
                    query.SortByAsc("email");

                    bucket.Query(query, (KiiQueryResult<KiiObject> result, Exception e) =>
                    {
                        if (e != null)
                        {
                            return;
                        }

                        OnObjectRetrievedFromAppBucketUserList?.Invoke(result);
                    });
                    break;
                case 2:
                    Debug.Log("Filtrado por rol");
                    savedSearchedString = inputString;
                    if (inputString != null)
                    {
                        var clause2 = KiiClause.And(KiiClause.StartsWith("role", inputString.text));
                        var query2 = new KiiQuery(clause2);
                        query2.SortByAsc("email");

                        bucket.Query(query2, (KiiQueryResult<KiiObject> result, Exception e) =>
                        {
                            if (e != null)
                            {
                                return;
                            }

                            OnObjectRetrievedFromAppBucketUserList?.Invoke(result);
                        });
                    }

                    break;
                case 3:
                    Debug.Log("Filtrado por codigo");
                    savedSearchedString = inputString;
                    if (inputString != null)
                    {
                        var clause3 = KiiClause.And(KiiClause.StartsWith("code", inputString.text));
                        var query3 = new KiiQuery(clause3);
                        query3.SortByAsc("email");

                        bucket.Query(query3, (KiiQueryResult<KiiObject> result, Exception e) =>
                        {
                            if (e != null)
                            {
                                return;
                            }

                            OnObjectRetrievedFromAppBucketUserList?.Invoke(result);
                        });
                    }

                    break;
                default:
                    break;
            }
        }
        else
        {
            var query = new KiiQuery();
            query.SortByAsc("email");

            bucket.Query(query, (KiiQueryResult<KiiObject> result, Exception e) =>
            {
                if (e != null)
                {
                    return;
                }

                OnObjectRetrievedFromAppBucketUserList?.Invoke(result);
            });
        }

    }

    /// <summary>
    /// Replaces every code row with one per result; the list is cleared after destroying so later
    /// calls don't destroy the same objects again.
    /// </summary>
    private void CodeRetrieved(KiiQueryResult<KiiObject> obj)
    {
        Debug.Log("Tamaño obj: " + obj.Count);
        foreach (GameObject clonedInfo in codeComponents)
        {
            Destroy(clonedInfo);
        }
        codeComponents.Clear();
        foreach (KiiObject item in obj)
        {
            GameObject clonedInfo = Instantiate(codeData, codePanelParent);
            clonedInfo.GetComponent<CodeComponentController>().code.text = item.GetString("code");
            clonedInfo.GetComponent<CodeComponentController>().tag.text = item.GetString("tag");
            clonedInfo.SetActive(true);
            codeComponents.Add(clonedInfo);
        }
    }

    /// <summary>
    /// Rebuilds the visible page from the full result set. With 12 users totalPage is 3; after next
    /// from page 1, max 5 is below 12, so the window moves to 6 to 10 on page 2; on page 3 (11 to
    /// 15), max 15 is not below 12 and the page stays.
    /// </summary>
    private void ObjectRetrieved(KiiQueryResult<KiiObject> obj)
    {
        int totalPage = (int)Math.Ceiling(obj.Count / (float)MULTIPLIER);
        if (max < obj.Count && next)
        {
            min += MULTIPLIER;
            max += MULTIPLIER;
            actualPage++;
        }

        next = false;

        // When a new filter shrinks the results below the current page, the view falls back to
        // page 1; with no results totalPage is 0, so the counter reads 1/0.
        if (totalPage < actualPage)
        {
            actualPage = 1;
            min = 1;
            max = MULTIPLIER;
        }

        pageCounter.text = actualPage.ToString() + "/" + totalPage;
        int i = 0;

        // Starts at index 1, so the first child of the panel is kept while every other row is
        // destroyed.
        for (int j = 1; j < usersPanelParent.childCount; j++)
        {
            Destroy(usersPanelParent.GetChild(j).gameObject);
        }
        foreach (KiiObject item in obj)
        {
            // i is the 1-based position of the item in the full result, matched against the min to
            // max window.
            i++;
            if (i >= min && i <= max)
            {
                GameObject clonedInfo = Instantiate(userData, usersPanelParent);
                clonedInfo.GetComponent<UserComponentController>().role.text = item["role"].ToString();
                clonedInfo.GetComponent<UserComponentController>().email.text = item["email"].ToString();
                clonedInfo.GetComponent<UserComponentController>().admin.text = item["admin"].ToString();
                clonedInfo.GetComponent<UserComponentController>().id.text = item["userid"].ToString();
                // Each row's controls capture their own clone and KiiObject, so edits save that
                // user's object directly.
                clonedInfo.GetComponent<UserComponentController>().setUserAsAdmin.onClick
                    .AddListener(() => SetUserAsAdmin(clonedInfo, item));
                // The role dropdown is shown and wired only for rows whose admin field prints as
                // True.
                if (item["admin"].ToString() == "True")
                {
                    clonedInfo.GetComponent<UserComponentController>().changeRole.gameObject.SetActive(true);
                    clonedInfo.GetComponent<UserComponentController>().changeRole.onValueChanged
                        .AddListener((int a) => ChangeAdminRole(clonedInfo, item));
                }
                else
                {
                    clonedInfo.GetComponent<UserComponentController>().changeRole.gameObject.SetActive(false);
                }

                clonedInfo.SetActive(true);
                userComponents.Add(clonedInfo);
            }
        }
        // Codes are reloaded after every user page build, including page changes.
        RefreshCodes();
    }

    /// <summary>
    /// Maps the dropdown index to a role: 0 admin, 1 expert, any other value superAdmin, and passes
    /// the matching code to SaveData; the admin flag is left as it is.
    /// </summary>
    private void ChangeAdminRole(GameObject clonedInfo, KiiObject item)
    {
        int val = clonedInfo.GetComponent<UserComponentController>().changeRole.value;

        if (val == 0)
        {
            item["role"] = "admin";
            id = 1;
        }
        else if (val == 1)
        {
            item["role"] = "expert";
            id = 2;
        }
        else
        {
            item["role"] = "superAdmin";
            id = 3;
        }

        SaveData(item, clonedInfo, id);
    }

    /// <summary>
    /// Toggles from the row label, not the stored field: "True" demotes to user with admin false,
    /// and any other text, including the "false" written by FieldsChanged, promotes to admin.
    /// </summary>
    private void SetUserAsAdmin(GameObject clonedInfo, KiiObject item)
    {
        if (clonedInfo.GetComponent<UserComponentController>().admin.text == "True")
        {
            item["role"] = "user";
            item["admin"] = false;
            id = 0;
        }
        else
        {
            item["role"] = "admin";
            item["admin"] = true;
            id = 1;
        }

        SaveData(item, clonedInfo, id);
    }

    /// <summary>
    /// The object's fields are already changed locally before this save; on failure only a log line
    /// is written and the row labels keep their old text. On success the row update goes through
    /// OnCustomFieldsChanged.
    /// </summary>
    private void SaveData(KiiObject item, GameObject clonedInfo, int id)
    {
        item.Save((KiiObject savedObj, Exception e) =>
        {
            if (e != null)
            {
                Debug.Log("Admin change Failed!");
            }
            else
            {
                OnCustomFieldsChanged?.Invoke(savedObj, clonedInfo, id);
            }
        });
    }

    /// <summary>
    /// Applies a saved change to the row labels by role code; codes 2 and 3 change only the role
    /// label, since the user stays admin.
    /// </summary>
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
            clonedInfo.GetComponent<UserComponentController>().changeRole.onValueChanged
                .AddListener((int a) => ChangeAdminRole(clonedInfo, obj));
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
    /// Builds a nine-character code, since the loop runs for i from 0 to 8, then stores it. The
    /// label shows the raw tag text, which can be empty while the stored tag becomes "default".
    /// </summary>
    public void OnCodeButtonClicked()
    {
        code = string.Empty;
        codeButton.gameObject.SetActive(true);
        codeText.text = string.Concat("Login Code for: ", tag.text);
        codeText.gameObject.SetActive(true);
        for (int i = 0; i <= 8; i++)
        {
            code += glyphs[NextGlyphIndex()];
        }

        GenerateCode();
    }

    /// <summary>
    /// Stores the code under the tag field's text, or under "default" when the field is empty.
    /// </summary>
    private void GenerateCode()
    {
        string codeTag = string.Empty;

        if (tag.text.Length != 0)
        {
            codeTag = tag.text;
        }
        else
        {
            codeTag = "default";
        }

        CreateNewCode(code, codeTag);
    }

    private void CreateNewCode(string code, string tag)
    {
        Debug.Log("CreateNewCode");
        KiiHelper.CreateObjectInAppBucket("Codes", new string[] { "code", "tag" }, new string[] { code, tag });
    }

    /// <summary>
    /// Runs for any object creation KiiHelper reports while this view is enabled, and appends the
    /// current code to the label prepared by OnCodeButtonClicked.
    /// </summary>
    private void CreatedCodeInAppBucket(KiiObject obj)
    {
        Debug.Log("CreatedCodeInAppBucket");
        codeText.text = codeText.text + " " + code;
    }

    /// <summary>
    /// Resets the label before appending, so clicking another row replaces the recipient rather
    /// than adding a second one.
    /// </summary>
    public void UserClicked(GameObject user)
    {
        pointsGiftText.text = "You are giving";
        userClicked = user.GetComponent<UserComponentController>();
        pointsGiftText.text = pointsGiftText.text + " to " + userClicked.email.text;
        isUserClicked = true;
    }

    /// <summary>
    /// Needs a selected row and a non-empty points field; the gift stores the row's email and id
    /// labels, the parsed points and claimed false.
    /// </summary>
    public void GenerateGift()
    {
        if (isUserClicked)
        {
            if (string.IsNullOrEmpty(pointsInput.text))
            {
                applicationController.alertViewController.SetDescription("Please enter points to give");
                StartCoroutine(ShowDialog());
            }
            else
            {
                int points = int.Parse(pointsInput.text);

                KiiObject gift = Kii.Bucket("Gifts").NewKiiObject();
                gift["email"] = userClicked.email.text;
                gift["userid"] = userClicked.id.text;
                gift["points"] = points;
                gift["claimed"] = false;

                gift.Save((KiiObject savedObj, Exception e) =>
                {
                    // A failed save keeps the points and the selected user, so the gift can be tried
                    // again.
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

    /// <summary>
    /// Shows the shared alert for 2.5 seconds and then hides it; the timed messages here use it,
    /// while a failed gift save shows an Accept button instead.
    /// </summary>
    IEnumerator ShowDialog()
    {
        applicationController.alertViewController.Show();
        yield return new WaitForSeconds(2.5f);
        applicationController.alertViewController.Hide();
        // Clears the points field after every alert shown here, including the "not selected" and
        // "empty" cases.
        SetGift();
    }

    private void SetGift()
    {
        pointsInput.text = string.Empty;
        pointsGiftText.text = "You are giving";
    }
    #endregion
}
