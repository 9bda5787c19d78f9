using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using KiiCorp.Cloud.Storage;
using UnityEngine;
using UnityEngine.UI;

/**
* Clase UserViewController.
* Se encarga de obtener los datos de cada usuario y de creacion de regalos y codigos
*/
public class UserViewController : GenericViewController
{
    public Transform usersPanelParent;
    public GameObject userData;
    public Transform codePanelParent;
    public GameObject codeData;
    private Text savedSearchedString = null;
    public Text pointsGiftText;
    public InputField pointsInput;
    private int id;
    private bool next;

    public static event Action<KiiObject, GameObject, int> OnCustomFieldsChanged;

    private List<GameObject> userComponents = new List<GameObject>();
    private List<GameObject> codeComponents = new List<GameObject>();
    
    public static event Action<KiiQueryResult<KiiObject>> OnObjectRetrievedFromAppBucketUserList;
    public static event Action<KiiQueryResult<KiiObject>> OnObjectRetrievedFromAppBucketCodeList;
    public static event Action<KiiQueryResult<KiiObject>> OnObjectFoundOnAppBucketUserList;
    public static event Action<Text> OnUserListRefreshed;
    public Text pageCounter;
    public Text codeText;
    public Button codeButton;
    public InputField tag;


    private int actualPage = 1;
    private int min = 1;

    private static int MULTIPLIER = 5;
    private int max = MULTIPLIER;
    public Dropdown filterDrop;
    private int filterDropValue;
    private string code = string.Empty;
    void Awake()
    {
        savedSearchedString = null;
        Initialize();
        viewName = "USER_LIST_VIEW";
        viewType = ViewTypes.CONTENT_SEQUENCE;
    }

    void Start()
    {
        RefreshListOfUsers(savedSearchedString);
        codeButton.gameObject.SetActive(true);
        codeText.gameObject.SetActive(true);
        pointsGiftText.text = "You are giving";
    }

    private void OnEnable()
    {
        // Subscriptions are paired with OnDisable. The events are static, so a missing removal
        // would keep calling a disabled view.
        OnObjectRetrievedFromAppBucketUserList += ObjectRetrieved;
        OnObjectRetrievedFromAppBucketCodeList += CodeRetrieved;
        OnCustomFieldsChanged += FieldsChanged;
        KiiHelper.OnObjectCreatedInAppBucket += CreatedCodeInAppBucket;
        // Rows from earlier visits are destroyed before reloading, so a re-enabled view does not
        // show duplicates.
        foreach (GameObject component in userComponents)
        {
            Destroy(component);
        }

        foreach (GameObject component in codeComponents)
        {
            Destroy(component);
        }
        // The list loads only for a logged-in user. Start also issues a load, so the first enable
        // can request the list twice.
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
        // Leaving the view drops the gift target, so a gift needs a new user selection.
        isUserClicked = false;
        pointsGiftText.text = "You are giving";
    }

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

    /**
     * Metodo MoveToNextPage.
     * Se encarga de realizar la paginación para el listado de los usuarios
     */
    public void MoveToNextPage()
    {
        // The bounds are not changed here. ObjectRetrieved moves them once the list size is known,
        // so the last page can't be passed.
        next = true;
        RefreshListOfUsers(savedSearchedString);
    }

    /**
     * Metodo MoveToPreviousPage.
     * Se encarga de realizar la paginación para el listado de los usuarios
     */
    public void MoveToPreviousPage()
    {
        // The page can only step back while it is past the first page; on page 1 the call just
        // reloads.
        if (max > MULTIPLIER)
        {
            max -= MULTIPLIER;
            min -= MULTIPLIER;
            actualPage--;
        }
        RefreshListOfUsers(savedSearchedString);
    }

    /**
     * Metodo RefreshList.
     * Se encarga de refrescar la lista de usuarios en la tabla
     */
    public void RefreshList()
    {
        // Clearing the search makes RefreshListOfUsers take the unfiltered path, sorted by email.
        savedSearchedString = null;
        actualPage = 1;
        min = 1;
        max = MULTIPLIER;
        RefreshListOfUsers(savedSearchedString);
    }

    /**
     * Metodo RefreshCodes.
     * Se encarga de refrescar la lista de codigos en la tabla
     */
    public void RefreshCodes()
    {
        KiiQuery codequery = new KiiQuery();
        codequery.SortByDesc("_modified");
        Kii.Bucket("Codes")
            .Query(codequery, delegate (KiiQueryResult<KiiObject> result, Exception e)
            {
                if (e != null)
                {
                    return;
                }

                OnObjectRetrievedFromAppBucketCodeList?.Invoke(result);
            });
    }

    /**
     * Metodo RefreshListOfUsers.
     * Se encarga de refrescar la lista de usuarios, y filtrarlos según el filtro elegido
     * @param inputString Si el inputString es diferente de null realizara la ordenación y filtrado según el filtro escolgido:
     * Email, Rol o codigo del usuario.
     * Si el inputString es null ordenara alfabeticamente por email.
     */
    public void RefreshListOfUsers(Text inputString)
    {
        KiiQuery queryStarting;
        KiiBucket Bucket = Kii.Bucket("Usrs");
        // The dropdown is read on every call, so paging with a saved search uses the filter
        // selected now. Value 0 matches no case and sends no query.
        filterDropValue = filterDrop.value;
        if (inputString != null)
        {
            // The search Text component is stored by reference, so later pages read whatever the
            // field holds at that moment.
            savedSearchedString = inputString;
            switch (filterDropValue)
            {
                case 1:
                    Debug.Log("Filtrado por email");
                    savedSearchedString = inputString;
                    KiiQuery queryEmail = new KiiQuery(KiiClause.And(KiiClause.StartsWith("email", inputString.text)));
                    queryEmail.SortByAsc("email");
                    Bucket.Query(queryEmail, delegate (KiiQueryResult<KiiObject> result, Exception e)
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
                        KiiQuery queryRole = new KiiQuery(KiiClause.And(KiiClause.StartsWith("role", inputString.text)));
                        queryRole.SortByAsc("email");
                        Bucket.Query(queryRole, delegate (KiiQueryResult<KiiObject> result, Exception e)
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
                        KiiQuery queryCode = new KiiQuery(KiiClause.And(KiiClause.StartsWith("code", inputString.text)));
                        queryCode.SortByAsc("email");
                        Bucket.Query(queryCode, delegate (KiiQueryResult<KiiObject> result, Exception e)
                        {
                            if (e != null)
                            {
                                return;
                            }

                            OnObjectRetrievedFromAppBucketUserList?.Invoke(result);
                        });
                    }

                    break;
            }
        }
        else
        {
            queryStarting = new KiiQuery();
            queryStarting.SortByAsc("email");

            Bucket.Query(queryStarting, delegate (KiiQueryResult<KiiObject> result, Exception e)
            {
                if (e != null)
                {
                    return;
                }

                OnObjectRetrievedFromAppBucketUserList?.Invoke(result);
            });
        }
    }

    /**
     * Metodo CodeRetrieved.
     * Recibe los codigos de KII y genera un gameObject con la información del codigo: codigo y tag
     * @Param obj Lista de codigos
     */
    private void CodeRetrieved(KiiQueryResult<KiiObject> obj)
    {
        Debug.Log("Tamaño obj: " + obj.Count);
        foreach (GameObject component in codeComponents)
        {
            Destroy(component);
        }
        codeComponents.Clear();
        foreach (KiiObject code in obj)
        {
            GameObject clonedInfoUser = Instantiate(codeData, codePanelParent);
            clonedInfoUser.GetComponent<CodeComponentController>().code.text = code.GetString("code");
            clonedInfoUser.GetComponent<CodeComponentController>().tag.text = code.GetString("tag");
            clonedInfoUser.SetActive(true);
            codeComponents.Add(clonedInfoUser);
        }
    }

    /**
     * Metodo ObjectRetrieved.
     * Recibe los usuarios de KII y genera un gameObject con la información del usuario:
     * Email, Rol, Admin, ID, y si es administrador tendra un dropdown para cambiar el rol
     * @Param obj Lista de usuarios
     */
    private void ObjectRetrieved(KiiQueryResult<KiiObject> obj)
    {
        // Page count rounds up, so 11 users with MULTIPLIER 5 give 3 pages; an empty result gives
        // 0 pages, and the reset below then shows "1/0".
        int pagCount = (int)Math.Ceiling(obj.Count / (float)MULTIPLIER);
        // The forward move is applied only when the fetched list still has rows past the current
        // window and MoveToNextPage asked for it; on the last page the bounds stay put. For
        // example, with max 10 and 10 users there is no page 3.
        if (max < obj.Count && next)
        {
            min += MULTIPLIER;
            max += MULTIPLIER;
            actualPage++;
        }

        // The flag is cleared on every result, so a later filter or refresh never advances the
        // page by itself.
        next = false;
        // Going back to the first page here covers a narrower filter whose results no longer reach
        // the current page.
        if (pagCount < actualPage)
        {
            actualPage = 1;
            min = 1;
            max = MULTIPLIER;
        }

        pageCounter.text = actualPage + "/" + pagCount;
        int counter = 0;
        // The loop starts at 1 so the first child of the panel, kept as a header or template,
        // survives each redraw.
        for (int i = 1; i < usersPanelParent.childCount; i++)
        {
            Destroy(usersPanelParent.GetChild(i).gameObject);
        }

        foreach (KiiObject item in obj)
        {
            counter++;
            // min and max are 1-based positions within the full, sorted result. Paging happens on
            // the client after fetching every match.
            if (counter >= min && counter <= max)
            {
                GameObject clonedInfoUser = Instantiate(userData, usersPanelParent);
                clonedInfoUser.GetComponent<UserComponentController>().role.text = item["role"].ToString();
                clonedInfoUser.GetComponent<UserComponentController>().email.text = item["email"].ToString();
                clonedInfoUser.GetComponent<UserComponentController>().admin.text = item["admin"].ToString();
                clonedInfoUser.GetComponent<UserComponentController>().id.text = item["userid"].ToString();
                // Each row's listeners capture that row's KiiObject, so a later save changes the
                // same instance that was shown.
                clonedInfoUser.GetComponent<UserComponentController>().setUserAsAdmin.onClick.AddListener(() => SetUserAsAdmin(clonedInfoUser, item));

                // The comparison is against the text of a boolean field, so it depends on that
                // field's string form being "True".
                if (item["admin"].ToString() == "True")
                {
                    clonedInfoUser.GetComponent<UserComponentController>().changeRole.gameObject.SetActive(true);
                    clonedInfoUser.GetComponent<UserComponentController>().changeRole.onValueChanged.AddListener((int a) => ChangeAdminRole(clonedInfoUser, item));
                }
                else
                {
                    clonedInfoUser.GetComponent<UserComponentController>().changeRole.gameObject.SetActive(false);
                }

                clonedInfoUser.SetActive(true);
                userComponents.Add(clonedInfoUser);
            }
        }
        // Codes are reloaded after each user list, so the code panel follows every refresh and
        // page move.
        RefreshCodes();
    }

    /**
     * Metodo ChangeAdminRole.
     * Recibe El objeto del usuario y el dropdon para ejecutar el cambio de rol, llama al metodo SaveData para guardar los datos modificados
     * @Param clonedInfo GameObject de la informació del usuario seleccionado para cambiar el rol
     * @param item Objeto del usuario seleccionado para cambiar el rol
     */
    private void ChangeAdminRole(GameObject clonedInfo, KiiObject item)
    {
        // The dropdown index maps 0 to admin and 1 to expert; any other index becomes superAdmin.
        // The id passed on tells FieldsChanged how to update the row.
        int adminSelectedRole = clonedInfo.GetComponent<UserComponentController>().changeRole.value;
        const int roleAdmin = 0;
        const int roleExpert = 1;
        const int idRoleAdmin = 1;
        const int idRoleExpert = 2;
        const int idRoleSuperAdmin = 3;
        
        switch (adminSelectedRole)
        {
            case roleAdmin:
                item["role"] = "admin";
                id = idRoleAdmin;
                break;
            case roleExpert:
                item["role"] = "expert";
                id = idRoleExpert;
                break;
            default:
                item["role"] = "superAdmin";
                id = idRoleSuperAdmin;
                break;
        }
        SaveData(item, clonedInfo, id);
    }

    /**
     * Metodo SetUserAsAdmin.
     * Se encarga de cambiar la variable Admin del usuario, añadiendo o quitando permisos de Administrador
     * @Param clonedInfo GameObject de la informació del usuario seleccionado para cambiar el rol
     * @param item Objeto del usuario seleccionado para cambiar el rol
     */
    private void SetUserAsAdmin(GameObject clonedInfo, KiiObject item)
    {
        const int idRoleUser = 0;
        const int idRoleAdmin = 1;
        // The toggle reads the row's label rather than the stored object, so it depends on
        // FieldsChanged keeping that label in step.
        if (clonedInfo.GetComponent<UserComponentController>().admin.text == "True")
        {
            item["role"] = "user";
            item["admin"] = false;
            id = idRoleUser;
        }
        else
        {
            item["role"] = "admin";
            item["admin"] = true;
            id = idRoleAdmin;
        }
        SaveData(item, clonedInfo, id);
    }

    /**
     * Metodo SaveData.
     * Se encarga de guardar la modificación de datos del usuario en el Bucket de App Usuarios
     * @Param item Onjeto del usuario seleccionado para cambiar el rol
     * @Param id Parametro para definir el rol que decidira el administrador
     * @Param clonedInfo GameObject de la informació del usuario seleccionado para cambiar el rol
     */
    private void SaveData(KiiObject item, GameObject clonedInfo, int id)
    {
        item.Save(delegate (KiiObject savedObj, Exception e)
        {
            if (e != null)
            {
                Debug.Log("Admin change Failed!");
                return;
            }
            
            // The row UI updates only after a successful save; on failure the object keeps its
            // local changes, but the row does not show them.
            OnCustomFieldsChanged?.Invoke(savedObj, clonedInfo, id);
        });
    }

    /**
     * Metodo FieldsChanged.
     * Se encarga de realizar los cambios pertinentes en el GameObject de la información del usuario en la pagina
     * @Param obj Onjeto del usuario seleccionado para cambiar el rol
     * @Param id Parametro para definir el rol que decidira el administrador
     * @Param clonedInfo GameObject de la informació del usuario seleccionado para cambiar el rol
     */
    private void FieldsChanged(KiiObject obj, GameObject clonedInfo, int id)
    {
        const int idRoleUser = 0;
        const int idRoleAdmin = 1;
        const int idRoleExpert = 2;
        const int idRoleSuperAdmin = 3;
        switch (id)
        {
            case idRoleAdmin:
                clonedInfo.GetComponent<UserComponentController>().admin.text = "True";
                clonedInfo.GetComponent<UserComponentController>().role.text = "admin";
                clonedInfo.GetComponent<UserComponentController>().changeRole.gameObject.SetActive(true);
                // The row's earlier listeners are removed first, so a row promoted again runs
                // ChangeAdminRole once per change.
                clonedInfo.GetComponent<UserComponentController>().changeRole.onValueChanged.RemoveAllListeners();
                clonedInfo.GetComponent<UserComponentController>().changeRole.onValueChanged.AddListener((int a) => ChangeAdminRole(clonedInfo, obj));
                break;
            case idRoleUser:
                // A lowercase "false" still fails the "True" checks, so this row counts as not
                // admin.
                clonedInfo.GetComponent<UserComponentController>().admin.text = "false";
                clonedInfo.GetComponent<UserComponentController>().role.text = "user";
                clonedInfo.GetComponent<UserComponentController>().changeRole.gameObject.SetActive(false);
                break;
            case idRoleExpert:
                clonedInfo.GetComponent<UserComponentController>().role.text = "expert";
                break;
            case idRoleSuperAdmin:
                clonedInfo.GetComponent<UserComponentController>().role.text = "superAdmin";
                break;
        }
    }

    /**
     * Metodo OnCodeButtonClicked.
     * Borra el valor de la variable code, Coge un valor de la constante glyphs aleatoriamente durante 9 iteraciones, concatenandolo en la variable code
     * La variable sera el codigo que tendran aquellas personas que quieran registrarse a la app
     * Tambien en este Metodo se guardara la fecha de expiración del codigo y la visualización en pantalla del codigo
     */
    public void OnCodeButtonClicked()
    {
        // The field is cleared first because CreatedCodeInAppBucket appends it to the label once
        // the save has completed.
        code = string.Empty;
        codeButton.gameObject.SetActive(true);
        codeText.text = "Login Code for: " + tag.text;
        codeText.gameObject.SetActive(true);
        // A cryptographic generator is used instead of UnityEngine.Random, so codes are hard to
        // guess.
        using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
        {
            // The bounds 0 to 8 inclusive give a 9-character code.
            for (int i = 0; i <= 8; i++)
            {
                code = code + glyphs[NextGlyphIndex(rng, glyphs.Length)];
            }
        }
        Debug.Log(code);
        GenerateCode();
    }

    private static int NextGlyphIndex(RandomNumberGenerator rng, int range)
    {
        byte[] buffer = new byte[1];
        // Byte values at or above the largest multiple of range are redrawn so each glyph has the
        // same chance. With 62 glyphs the limit is 248, and bytes 248 to 255 are discarded.
        int limit = 256 - (256 % range);
        do
        {
            rng.GetBytes(buffer);
        } while (buffer[0] >= limit);
        return buffer[0] % range;
    }

    private const string glyphs = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

    /**
     * Metodo GenerateCode.
     * Genera el Objeto del GameObjecto de la lista de codigos y recoge el valor del TAG si hubiese sino pone default
     */
    private void GenerateCode()
    {
        string tagInfo = string.Empty;
        // An empty tag is stored as "default", so every code carries a tag.
        if (tag.text.Length != 0)
        {
            tagInfo = tag.text;
        }
        else
        {
            tagInfo = "default";
        }
        CreateNewCode(code, tagInfo);
    }

    /**
     * Metodo CreateNewCode.
     * Crea un nuevo KIIOBject en el KIIBuvket Codes, llama al KIIHelper para crearlo
     * @param code Codigo generado para compartir la app
     * @param tag Variable para guardar una etiqueta sobre el codigo
     */
    private void CreateNewCode(string code, string tag)
    {
        Debug.Log("CreateNewCode");
        KiiHelper.CreateObjectInAppBucket("Codes", new[] { "code", "tag" }, new[] { code, tag });
    }

    /**
     * Metodo CreatedCodeInAppBucket.
     * Despues de haber llamado a KIIHelper y KII si la creación es correcta visualiza el codigo por pantala dentro del apartado del codigo
     * @param obj Objeto obtenido de KII
     */
    private void CreatedCodeInAppBucket(KiiObject obj)
    {
        Debug.Log("CreatedCodeInAppBucket");
        // This handler runs for any object created through KiiHelper while this view is enabled,
        // not just for codes.
        codeText.text = codeText.text + " " + code;
    }

    /**
     * Metodo UserClicked.
     * Cuando se presiona un elemento de la tabla de base de datos, con cada elemento del gameObject del usuario obtendra la información
     * El nombre del usuario para dar el regalo y el ID para guardarlo en la base de datos
     * @param user variable del gameObject de la tabla de base de datos
     */
    public void UserClicked(GameObject user)
    {
        pointsGiftText.text = "You are giving";
        userClicked = user.GetComponent<UserComponentController>();
        pointsGiftText.text = pointsGiftText.text + " to " + userClicked.email.text;
        isUserClicked = true;
    }

    /**
     * Metodo GenerateGift.
     * Crea un modelo (KIIObject) con la información del email, id, puntos y el estado de apertura(+claimed+) y se guarda en la base de datos
     * Por usuario seleccionado anteriormente
     * Si no se ha seleccionado el usuario lanzara un aviso sobre la inexistencia de seleccción.
     * Si los puntos estan vacios también avisara de que no hay ningún valor en los puntos.
     * Si se ha guardado el regalo correctamente se mostrara un aviso
     */
    private UserComponentController userClicked;
    private bool isUserClicked = false;
    public void GenerateGift()
    {
        if (isUserClicked)
        {
            if (String.IsNullOrEmpty(pointsInput.text))
            {
                applicationController.alertViewController.SetDescription("Please enter points to give");
                StartCoroutine(ShowDialog());
            }
            else
            {
                // int.Parse throws on text that is not an integer or that overflows Int32, and no
                // gift is saved.
                int points = int.Parse(pointsInput.text);
                KiiObject newGift = Kii.Bucket("Gifts").NewKiiObject();
                newGift["email"] = userClicked.email.text;
                newGift["userid"] = userClicked.id.text;
                newGift["points"] = points;
                newGift["claimed"] = false;
                // Extecute save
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

    /**
     * Metodo ShowDialog.
     * Muestra el aviso que contiene la variable applicationController de la clase Genericviewcontroller
     */
    private IEnumerator ShowDialog()
    {
        // Each alert stays visible for 2.5 seconds before it hides and the gift fields are reset.
        const float waitSeconds = 2.5f;
        applicationController.alertViewController.Show();
        yield return new WaitForSeconds(waitSeconds);
        applicationController.alertViewController.Hide();
        // The points input and gift label are reset after every alert shown here, including the
        // warnings.
        SetGift();
    }

    /**
     * Metodo SetGift.
     * Limpia la variable del input de los puntos y del texto donde muestra el usuario del regalo
     */
    private void SetGift()
    {
        pointsInput.text = string.Empty;
        pointsGiftText.text = "You are giving";
    }
}
