/*
 * Dresses one of two avatar bodies, female and male, by showing and hiding hair and clothing
 * pieces by ID and keeping one index per slot, where -1 means the slot is empty. The Change,
 * ChangePrev and TakeOff methods move those indices. Pieces that HairIsOwned or ItemIsOwned reject
 * are skipped, and CheckCompatibility then re-applies visibility for certain combinations.
 * Ownership comes from the store items on ApplicationController, which CheckAvailable updates from
 * the user's Purchases bucket, and from starting-costume sets unlocked by flags. At Start every
 * piece is hidden, and once the user is logged in the outfit is restored from customization.dat or
 * from defaults, after which a cloud record can overwrite the file and reload. SaveCustomization
 * writes the active body's selection both to that file and to a UserAvatar cloud object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

using UnityEngine;

using MORPH3D;
using MORPH3D.COSTUMING;

using KiiCorp.Cloud.Storage;

using I2.Loc;


public class AvatarCustomizationController : MonoBehaviour
{
    // AVATAR
    public M3DCharacterManager femaleAvatarBody, maleAvatarBody;
    /// <summary>
    /// Objects whose SkinnedMeshRenderer materials SetSkinColor tints: material slots 0 and 1 for
    /// the female, 0 and 2 for the male.
    /// </summary>
    public GameObject femaleMaterials, maleMaterials;

    // FEMALE COSTUMES
    public CIhair[] femaleHair;
    /// <summary>
    /// Index into attachedFemaleHair, not into femaleHair. -1 means no hair is shown. It starts at
    /// 0, so the first ChangeHair hides entry 0 before moving on.
    /// </summary>
    private int currentFemaleHair;

    /// <summary>
    /// Jackets in cycling order. ChangeJacket steps past the last entry into an empty slot instead
    /// of wrapping around.
    /// </summary>
    public CIclothing[] femaleJacket;
    /// <summary>
    /// Awake replaces the Inspector value with 2, and CheckAvailable adds to it for each unlocked
    /// costume set.
    /// </summary>
    public int femaleJacketOwned = 2;
    /// <summary>
    /// Selected jacket, or -1 when none is worn. TakeOffJacket, and ChangeJacket or
    /// ChangePrevJacket at the ends of the array, set it to -1.
    /// </summary>
    private int currentFemaleJacket;

    /// <summary>
    /// Shirts in cycling order. Unlike jackets, shirts wrap around, so cycling never empties this
    /// slot.
    /// </summary>
    public CIclothing[] femaleShirt;
    /// <summary>
    /// Awake resets this to 2 and CheckAvailable adds to it for unlocked sets.
    /// </summary>
    public int femaleShirtOwned = 2;
    /// <summary>
    /// Selected shirt. CheckCompatibility tests its ID to decide which other slots to hide.
    /// </summary>
    private int currentFemaleShirt;

    /// <summary>
    /// Pants in cycling order; ChangePants and ChangePrevPants wrap around at both ends.
    /// </summary>
    public CIclothing[] femalePants;
    /// <summary>
    /// Awake overwrites this with 2.
    /// </summary>
    public int femalePantsOwned = 1;
    /// <summary>
    /// Selected pants, or -1 after TakeOffPants.
    /// </summary>
    private int currentFemalePants;

    /// <summary>
    /// Left and right shoes are parallel arrays that share one index. Only the left array's length
    /// bounds that index and only the left piece's ownership is checked, so each right entry must
    /// sit at the same position as its left partner.
    /// </summary>
    public CIclothing[] femaleShoesL;
    public CIclothing[] femaleShoesR;
    /// <summary>
    /// Awake overwrites this with 2, and CheckAvailable adds to it per unlocked set.
    /// </summary>
    public int femaleShoesOwned = 1;
    /// <summary>
    /// Shared index into femaleShoesL and femaleShoesR, or -1 when no shoes are worn.
    /// </summary>
    private int currentFemaleShoes;

    // MALE COSTUMES
    public CIhair[] maleHair;
    /// <summary>
    /// Index into attachedMaleHair, or -1 for no hair. It starts at 0.
    /// </summary>
    private int currentMaleHair;

    /// <summary>
    /// Male jackets. They cycle into an empty slot at the ends, the same as the female jackets.
    /// </summary>
    public CIclothing[] maleJacket;
    /// <summary>
    /// Awake overwrites this with 2.
    /// </summary>
    public int maleJacketOwned = 1;
    /// <summary>
    /// Selected male jacket, or -1. The default outfits start the male with no jacket.
    /// </summary>
    private int currentMaleJacket;

    /// <summary>
    /// Male shirts. They wrap around when cycled.
    /// </summary>
    public CIclothing[] maleShirt;
    /// <summary>
    /// Awake overwrites this with 2.
    /// </summary>
    public int maleShirtOwned = 1;
    /// <summary>
    /// Selected male shirt. CheckCompatibility compares its ID against two IDs when a particular
    /// jacket is worn.
    /// </summary>
    private int currentMaleShirt;

    /// <summary>
    /// Male pants. They wrap around when cycled.
    /// </summary>
    public CIclothing[] malePants;
    /// <summary>
    /// Awake overwrites this with 2.
    /// </summary>
    public int malePantsOwned = 1;
    /// <summary>
    /// Selected male pants, or -1.
    /// </summary>
    private int currentMalePants;

    /// <summary>
    /// Parallel left and right male shoe arrays. Only the left array's length and ownership are
    /// checked.
    /// </summary>
    public CIclothing[] maleShoesL;
    public CIclothing[] maleShoesR;
    /// <summary>
    /// Awake overwrites this with 2.
    /// </summary>
    public int maleShoesOwned = 1;
    /// <summary>
    /// Shared index into maleShoesL and maleShoesR, or -1.
    /// </summary>
    private int currentMaleShoes;

    // STARTING COSTUMES
    public CIclothing[] femaleAvatar1Items;
    /// <summary>
    /// Pieces of the female starting-costume sets. ItemIsOwned treats a piece as owned when its ID
    /// appears in the array of a set whose flag below is true.
    /// </summary>
    public CIclothing[] femaleAvatar2Items;
    public CIclothing[] femaleAvatar3Items;
    public CIclothing[] femaleAvatar4Items;
    /// <summary>
    /// Set 1 is owned from the start. Sets 2 to 4 become owned only when CheckAvailable finds the
    /// matching purchase.
    /// </summary>
    private bool femaleAvatar1Owned = true;
    private bool femaleAvatar2Owned = false;
    private bool femaleAvatar3Owned = false;
    private bool femaleAvatar4Owned = false;

    // STARTING COSTUMES
    public CIclothing[] maleAvatar1Items;
    /// <summary>
    /// Pieces of the male starting-costume sets, used by ItemIsOwned in the same way as the female
    /// arrays.
    /// </summary>
    public CIclothing[] maleAvatar2Items;
    public CIclothing[] maleAvatar3Items;
    public CIclothing[] maleAvatar4Items;
    /// <summary>
    /// Male set 1 is owned from the start; CheckAvailable sets the other three flags.
    /// </summary>
    private bool maleAvatar1Owned = true;
    private bool maleAvatar2Owned = false;
    private bool maleAvatar3Owned = false;
    private bool maleAvatar4Owned = false;

    //BOOLS
    private bool clothesInitialized = false;
    
    /// <summary>
    /// Skin-colour palette. SetSkinColor indexes it directly, so every saved skinColor must be a
    /// valid index into it.
    /// </summary>
    [SerializeField]
    private Color[] color;
    /// <summary>
    /// Palette index last applied by SetSkinColor. It is saved and reloaded as skinColor.
    /// </summary>
    private int currentSkinColor;

    /// <summary>
    /// Chooses which body and which set of indices every method reads and writes, so it must be set
    /// before calling the Change, TakeOff or Save methods.
    /// </summary>
    public bool genderIsMale = false;

    /// <summary>
    /// Hair lists read from each body by GetAllHair. They are filled by SetDefaultClothes or, if
    /// still null, on the first ChangeHair or ChangePrevHair call. Load code reads entry 0, so each
    /// body needs at least one hair.
    /// </summary>
    private List<CIhair> attachedFemaleHair, attachedMaleHair;

    private bool one = false;

    /// <summary>
    /// Set when a cloud fetch starts and cleared only if that fetch fails, so
    /// LoadCloudCustomization does its work at most once while fetches succeed.
    /// </summary>
    private bool cloudLoaded = false;


    /// <summary>
    /// Runs before Start, so these counts hold 2 whatever the Inspector says, and CheckAvailable
    /// adds to these values.
    /// </summary>
    void Awake()
    {
        femaleJacketOwned = 2;
        femaleShirtOwned = 2;
        femalePantsOwned = 2;
        femaleShoesOwned = 2;

        maleJacketOwned = 2;
        maleShirtOwned = 2;
        malePantsOwned = 2;
        maleShoesOwned = 2;

        clothesInitialized = true;
    }

    /// <summary>
    /// Hides everything and starts waiting for login. Nothing is visible until LoadCustomization
    /// picks an outfit.
    /// </summary>
    void Start()
    {
        SetDefaultClothes();
    }

    void Update()
    {
    }

    void OnEnable()
    {
    }

    void OnDisable()
    {
    }

    /// <summary>
    /// Marks store items as owned from the current user's purchase records and unlocks costume
    /// sets. It queries the Purchases bucket asynchronously and, in the callback, compares every
    /// returned object against every store item. The counts and flags change only inside that
    /// callback, so callers must not expect them to be updated when this method returns.
    /// </summary>
    public void CheckAvailable(){
        ApplicationController appController;
        // The instance is captured by the query callback below. Without it the method returns
        // before showing the loading alert.
        if(ApplicationController.GetInstance() != null){
            appController = ApplicationController.GetInstance();
        }else{
            return;
        }

        // The alert stays up until the callback hides it, either on error or after processing.
        appController.alertViewController.SetDescription(LocalizationManager.GetTranslation("loading"));
        appController.alertViewController.Show();

        // With no logged-in user no query is made.
        if(KiiUser.CurrentUser != null){
            // A KiiQuery with no clause matches every object in the bucket.
            KiiQuery allQuery = new KiiQuery();

            KiiUser.CurrentUser.Bucket("Purchases").Query(allQuery, delegate(KiiQueryResult<KiiObject> result, Exception e) {
                // On a query error ownership is left as it was and only the alert is hidden.
                if(e != null){
                    appController.alertViewController.Hide();
                    return;
                }

                // Nothing in this loop sets owned back to false, so an item stays owned once any
                // purchase object marks it.
                foreach(KiiObject ko in result){
                    foreach(GameObject item in ApplicationController.GetInstance().store.items){
                        // A purchase object marks an item when it has a field named after the
                        // item's itemName that holds true. For example, a field female_avatar_2 =
                        // true marks the store item with itemName female_avatar_2.
                        if(ko.Has(item.GetComponent<AvatarShopItemController>().itemName) && ko.GetBoolean(item.GetComponent<AvatarShopItemController>().itemName)){
                            item.GetComponent<AvatarShopItemController>().owned = true;
                        }

                        // This test runs for every store item on every purchase object, including
                        // items owned before this call. The unlock blocks below therefore run once
                        // per returned object. For example, two purchase objects and an owned
                        // female_avatar_2 add 2 to femaleShirtOwned.
                        if(item.GetComponent<AvatarShopItemController>().owned){
                            #region FEMALE UNLOCKS
                            // Owning this set makes ItemIsOwned accept femaleAvatar2Items. It also
                            // marks the store items for those pieces as owned, so the store check
                            // in ItemIsOwned agrees.
                            if(item.GetComponent<AvatarShopItemController>().itemName.Equals("female_avatar_2")){
                                femaleAvatar2Owned = true;
                                femaleShirtOwned += 1;
                                femaleShoesOwned += 1;

                                // Store items are matched to clothing by itemName equal to the
                                // piece ID, the same key ItemIsOwned and HairIsOwned use.
                                foreach(CIclothing c in femaleAvatar2Items){
                                    foreach(GameObject gm in appController.store.items){
                                        if(gm.GetComponent<AvatarShopItemController>().itemName.Equals(c.ID)){
                                            gm.GetComponent<AvatarShopItemController>().owned = true;
                                        }
                                    }
                                }
                            }

                            // This set adds 1 to the jacket count and 2 each to the pants and shoe
                            // counts.
                            if(item.GetComponent<AvatarShopItemController>().itemName.Equals("female_avatar_3")){
                                femaleAvatar3Owned = true;
                                femaleJacketOwned += 1;
                                femalePantsOwned += 1;
                                femalePantsOwned += 1;
                                femaleShoesOwned += 1;
                                femaleShoesOwned += 1;

                                // Marks the store entries for set 3's pieces as owned.
                                foreach(CIclothing c in femaleAvatar3Items){
                                    foreach(GameObject gm in appController.store.items){
                                        if(gm.GetComponent<AvatarShopItemController>().itemName.Equals(c.ID)){
                                            gm.GetComponent<AvatarShopItemController>().owned = true;
                                        }
                                    }
                                }
                            }

                            // This set adds only one shirt to the count.
                            if(item.GetComponent<AvatarShopItemController>().itemName.Equals("female_avatar_4")){
                                femaleAvatar4Owned = true;
                                femaleShirtOwned += 1;

                                // Marks the store entries for set 4's pieces as owned.
                                foreach(CIclothing c in femaleAvatar4Items){
                                    foreach(GameObject gm in appController.store.items){
                                        if(gm.GetComponent<AvatarShopItemController>().itemName.Equals(c.ID)){
                                            gm.GetComponent<AvatarShopItemController>().owned = true;
                                        }
                                    }
                                }
                            }
                            #endregion
                            #region MALE UNLOCKS
                            // Male set 2 adds one shirt, one pants and one pair of shoes, then
                            // marks the set's store entries as owned.
                            if(item.GetComponent<AvatarShopItemController>().itemName.Equals("male_avatar_2")){
                                maleAvatar2Owned = true;
                                maleShirtOwned += 1;
                                malePantsOwned += 1;
                                maleShoesOwned += 1;

                                foreach(CIclothing c in maleAvatar2Items){
                                    foreach(GameObject gm in appController.store.items){
                                        if(gm.GetComponent<AvatarShopItemController>().itemName.Equals(c.ID)){
                                            gm.GetComponent<AvatarShopItemController>().owned = true;
                                        }
                                    }
                                }
                            }

                            // Male set 3 adds one to each of the four male counts.
                            if(item.GetComponent<AvatarShopItemController>().itemName.Equals("male_avatar_3")){
                                maleAvatar3Owned = true;
                                maleJacketOwned += 1;
                                maleShirtOwned += 1;
                                malePantsOwned += 1;
                                maleShoesOwned += 1;

                                foreach(CIclothing c in maleAvatar3Items){
                                    foreach(GameObject gm in appController.store.items){
                                        if(gm.GetComponent<AvatarShopItemController>().itemName.Equals(c.ID)){
                                            gm.GetComponent<AvatarShopItemController>().owned = true;
                                        }
                                    }
                                }
                            }

                            // Male set 4 adds a jacket, pants and shoes to the counts.
                            if(item.GetComponent<AvatarShopItemController>().itemName.Equals("male_avatar_4")){
                                maleAvatar4Owned = true;
                                maleJacketOwned += 1;
                                malePantsOwned += 1;
                                maleShoesOwned += 1;

                                foreach(CIclothing c in maleAvatar4Items){
                                    foreach(GameObject gm in appController.store.items){
                                        if(gm.GetComponent<AvatarShopItemController>().itemName.Equals(c.ID)){
                                            gm.GetComponent<AvatarShopItemController>().owned = true;
                                        }
                                    }
                                }
                            }
                            #endregion
                        }
                    }
                }

                // Runs after all purchases are processed, so the customize view's buttons reflect
                // the new ownership.
                appController.customizeView.CheckButtons();
                appController.alertViewController.Hide();
            });
        }
    }

    #region HAIR
    /// <summary>
    /// Moves to the next owned hair on the active body, wrapping from the last to the first. It
    /// hides the current hair, advances the index and shows the new hair if owned. Otherwise it
    /// calls itself to try the next one. For example, with 3 hairs and index 2, the index becomes
    /// 3, which is at least 3, so it resets to 0.
    /// </summary>
    public void ChangeHair(){
        if(!genderIsMale){
            // The list is read from the body on first use if SetDefaultClothes has not filled it.
            if(attachedFemaleHair == null){
                attachedFemaleHair = femaleAvatarBody.GetAllHair();
            }

            // An index of -1 means nothing is shown, so there is nothing to hide.
            if(currentFemaleHair >= 0){
                attachedFemaleHair[currentFemaleHair].SetVisibility(false);
            }

            currentFemaleHair += 1;
            if(currentFemaleHair >= attachedFemaleHair.Count){
                currentFemaleHair = 0;
            }

            // The recursive call does not show this unowned entry. It skips it, and because the
            // index is already advanced, the next call tests the following hair.
            if(HairIsOwned(attachedFemaleHair[currentFemaleHair])){
                attachedFemaleHair[currentFemaleHair].SetVisibility(true);
            }else{
                ChangeHair();
            }
        }else{
            // Same cycle on the male hair list and index.
            if(attachedMaleHair == null){
                attachedMaleHair = maleAvatarBody.GetAllHair();
            }

            if(currentMaleHair >= 0){
                attachedMaleHair[currentMaleHair].SetVisibility(false);
            }

            currentMaleHair += 1;
            if(currentMaleHair >= attachedMaleHair.Count){
                currentMaleHair = 0;
            }

            // Unowned male hair is skipped by calling again from the advanced index.
            if(HairIsOwned(attachedMaleHair[currentMaleHair])){
                attachedMaleHair[currentMaleHair].SetVisibility(true);
            }else{
                ChangeHair();
            }
        }
    }

    /// <summary>
    /// Moves to the previous owned hair, wrapping from the first to the last. From 0 or from -1 the
    /// index drops below zero and becomes Count - 1. For example, with 4 hairs the index moves 0 →
    /// 3.
    /// </summary>
    public void ChangePrevHair(){
        if(!genderIsMale){
            if(attachedFemaleHair == null){
                attachedFemaleHair = femaleAvatarBody.GetAllHair();
            }

            if(currentFemaleHair >= 0){
                attachedFemaleHair[currentFemaleHair].SetVisibility(false);
            }

            currentFemaleHair -= 1;
            if(currentFemaleHair < 0){
                currentFemaleHair = attachedFemaleHair.Count - 1;
            }

            // Unowned hair is skipped by recursing backward from the index just set.
            if(HairIsOwned(attachedFemaleHair[currentFemaleHair])){
                attachedFemaleHair[currentFemaleHair].SetVisibility(true);
            }else{
                ChangePrevHair();
            }
        }else{
            // The male branch mirrors the female one on attachedMaleHair and currentMaleHair.
            if(attachedMaleHair == null){
                attachedMaleHair = maleAvatarBody.GetAllHair();
            }

            if(currentMaleHair >= 0){
                attachedMaleHair[currentMaleHair].SetVisibility(false);
            }

            // From -1 this reaches -2 and is then wrapped to the last hair.
            currentMaleHair -= 1;
            
            if(currentMaleHair < 0){
                currentMaleHair = attachedMaleHair.Count - 1;
            }

            if(HairIsOwned(attachedMaleHair[currentMaleHair])){
                attachedMaleHair[currentMaleHair].SetVisibility(true);
            }else{
                ChangePrevHair();
            }
        }
    }
    #endregion

    #region JACKET
    /// <summary>
    /// Steps forward through owned jackets, with an empty slot after the last one. With 3 jackets
    /// the order is 0, 1, 2, none, 0. From the empty slot (-1) nothing is hidden and the index goes
    /// to 0. Each visible change is followed by CheckCompatibility, because a jacket can hide the
    /// shirt.
    /// </summary>
    public void ChangeJacket(){
        if(!genderIsMale){
            if(currentFemaleJacket >= 0){
                femaleAvatarBody.SetClothingVisibility(femaleJacket[currentFemaleJacket].ID, false);
            }

            currentFemaleJacket += 1;
            if(currentFemaleJacket >= femaleJacket.Length){
                // The index is stepped back so TakeOffJacket indexes a real entry. Otherwise
                // femaleJacket[Length] would be read there.
                currentFemaleJacket -= 1;
                TakeOffJacket();
                CheckCompatibility();
                return;
            }

            // An unowned jacket is skipped by recursing. If no later jacket is owned, the
            // recursion reaches the end and the slot becomes empty.
            if(ItemIsOwned(femaleJacket[currentFemaleJacket])){
                femaleAvatarBody.SetClothingVisibility(femaleJacket[currentFemaleJacket].ID, true);
                CheckCompatibility();
            }else{
                ChangeJacket();
            }
        }else{
            // Same cycle for the male body.
            if(currentMaleJacket >= 0){
                maleAvatarBody.SetClothingVisibility(maleJacket[currentMaleJacket].ID, false);
            }

            currentMaleJacket += 1;
            // Past the last male jacket the index is stepped back, then TakeOffJacket hides it and
            // sets -1.
            if(currentMaleJacket >= maleJacket.Length){
                currentMaleJacket -= 1;
                TakeOffJacket();
                CheckCompatibility();
                return;
            }

            // Unowned male jackets are skipped by recursing forward.
            if(ItemIsOwned(maleJacket[currentMaleJacket])){
                maleAvatarBody.SetClothingVisibility(maleJacket[currentMaleJacket].ID, true);
                CheckCompatibility();
            }else{
                ChangeJacket();
            }
        }
    }

    /// <summary>
    /// Steps backward through owned jackets. From the empty slot it jumps to the last jacket, and
    /// from index 0 it empties the slot. With 3 jackets the order is 0, none, 2, 1, 0.
    /// </summary>
    public void ChangePrevJacket(){
        if(!genderIsMale){
            // From the empty slot the last jacket is tried first. If it is unowned, the recursive
            // call sees a valid index and continues with the normal backward step.
            if(currentFemaleJacket < 0){
                currentFemaleJacket = femaleJacket.Length - 1;
                if(ItemIsOwned(femaleJacket[currentFemaleJacket])){
                    femaleAvatarBody.SetClothingVisibility(femaleJacket[currentFemaleJacket].ID, true);
                    CheckCompatibility();
                }else{
                    ChangePrevJacket();
                }
                // CheckCompatibility runs again after the branch above, including after the
                // recursive call.
                CheckCompatibility();
                return;
            }

            if(currentFemaleJacket >= 0){
                femaleAvatarBody.SetClothingVisibility(femaleJacket[currentFemaleJacket].ID, false);
            }

            // Moving back from index 0 reaches -1, which means taking the jacket off.
            currentFemaleJacket -= 1;
            if(currentFemaleJacket < 0){
                // Restores index 0 so TakeOffJacket can hide the jacket that is still recorded as
                // shown.
                currentFemaleJacket += 1; 
                TakeOffJacket();
                CheckCompatibility();
                return;
            }

            // Unowned jackets are skipped by recursing backward.
            if(ItemIsOwned(femaleJacket[currentFemaleJacket])){
                femaleAvatarBody.SetClothingVisibility(femaleJacket[currentFemaleJacket].ID, true);
                CheckCompatibility();
            }else{
                ChangePrevJacket();
            }
        }else{
            // Male version of the jump from the empty slot to the last jacket.
            if(currentMaleJacket < 0){
                currentMaleJacket = maleJacket.Length - 1;
                if(ItemIsOwned(maleJacket[currentMaleJacket])){
                    maleAvatarBody.SetClothingVisibility(maleJacket[currentMaleJacket].ID, true);
                    CheckCompatibility();
                }else{
                    ChangePrevJacket();
                }
                CheckCompatibility();
                return;
            }

            if(currentMaleJacket >= 0){
                maleAvatarBody.SetClothingVisibility(maleJacket[currentMaleJacket].ID, false);
            }

            // Stepping back from the first male jacket empties the slot in the same way.
            currentMaleJacket -= 1;
            if(currentMaleJacket < 0){
                currentMaleJacket += 1; 
                TakeOffJacket();
                CheckCompatibility();
                return;
            }

            // Unowned male jackets are skipped by recursing backward.
            if(ItemIsOwned(maleJacket[currentMaleJacket])){
                maleAvatarBody.SetClothingVisibility(maleJacket[currentMaleJacket].ID, true);
                CheckCompatibility();
            }else{
                ChangePrevJacket();
            }
        }
    }

    /// <summary>
    /// Hides the active body's jacket and marks the slot empty. With an already empty slot it does
    /// nothing. LoadCustomization calls it to clear the slot before applying a saved jacket.
    /// </summary>
    public void TakeOffJacket(){
        if(!genderIsMale){
            if(currentFemaleJacket < 0){
                return;
            }else{
                femaleAvatarBody.SetClothingVisibility(femaleJacket[currentFemaleJacket].ID, false);
                currentFemaleJacket = -1;
            }
        }else{
            if(currentMaleJacket < 0){
                return;
            }else{
                maleAvatarBody.SetClothingVisibility(maleJacket[currentMaleJacket].ID, false);
                currentMaleJacket = -1;
            }
        }
    }
    #endregion

    #region SHIRT
    /// <summary>
    /// Steps forward through owned shirts with wrap-around. For example, with 2 shirts and index 1
    /// the index becomes 2, which resets to 0. Only TakeOffShirt empties this slot.
    /// </summary>
    public void ChangeShirt(){
        if(!genderIsMale){
            if(currentFemaleShirt >= 0){
                femaleAvatarBody.SetClothingVisibility(femaleShirt[currentFemaleShirt].ID, false);
            }

            currentFemaleShirt += 1;
            // At the end the index wraps to the first shirt instead of going to an empty slot as
            // jackets do.
            if(currentFemaleShirt >= femaleShirt.Length){
                currentFemaleShirt = 0;
            }

            // CheckCompatibility follows each change because some shirt IDs hide the jacket, pants
            // or shoes.
            if(ItemIsOwned(femaleShirt[currentFemaleShirt])){
                femaleAvatarBody.SetClothingVisibility(femaleShirt[currentFemaleShirt].ID, true);
                CheckCompatibility();
            }else{
                ChangeShirt();
            }
        }else{
            // Male branch: same wrap-around cycle on maleShirt.
            if(currentMaleShirt >= 0){
                maleAvatarBody.SetClothingVisibility(maleShirt[currentMaleShirt].ID, false);
            }

            currentMaleShirt += 1;
            if(currentMaleShirt >= maleShirt.Length){
                currentMaleShirt = 0;
            }

            // Unowned male shirts are skipped by recursing forward.
            if(ItemIsOwned(maleShirt[currentMaleShirt])){
                maleAvatarBody.SetClothingVisibility(maleShirt[currentMaleShirt].ID, true);
                CheckCompatibility();
            }else{
                ChangeShirt();
            }
        }
    }

    /// <summary>
    /// Steps backward through owned shirts. Index 0, or -1 after TakeOffShirt, wraps to the last
    /// shirt.
    /// </summary>
    public void ChangePrevShirt(){
        if(!genderIsMale){
            if(currentFemaleShirt >= 0){
                femaleAvatarBody.SetClothingVisibility(femaleShirt[currentFemaleShirt].ID, false);
            }

            currentFemaleShirt -= 1;
            if(currentFemaleShirt < 0){
                currentFemaleShirt = femaleShirt.Length - 1;
            }

            // Unowned shirts are skipped by recursing backward.
            if(ItemIsOwned(femaleShirt[currentFemaleShirt])){
                femaleAvatarBody.SetClothingVisibility(femaleShirt[currentFemaleShirt].ID, true);
                CheckCompatibility();
            }else{
                ChangePrevShirt();
            }
        }else{
            // Male branch of the backward shirt cycle.
            if(currentMaleShirt >= 0){
                maleAvatarBody.SetClothingVisibility(maleShirt[currentMaleShirt].ID, false);
            }

            currentMaleShirt -= 1;
            if(currentMaleShirt < 0){
                currentMaleShirt = maleShirt.Length - 1;
            }

            // Unowned male shirts are skipped by recursing backward.
            if(ItemIsOwned(maleShirt[currentMaleShirt])){
                maleAvatarBody.SetClothingVisibility(maleShirt[currentMaleShirt].ID, true);
                CheckCompatibility();
            }else{
                ChangePrevShirt();
            }
        }
    }

    /// <summary>
    /// Hides the current shirt and sets the index to -1. It is the only path to an empty shirt slot
    /// besides loading a saved "-1".
    /// </summary>
    public void TakeOffShirt(){
        if(!genderIsMale){
            if(currentFemaleShirt < 0){
                return;
            }else{
                femaleAvatarBody.SetClothingVisibility(femaleShirt[currentFemaleShirt].ID, false);
                currentFemaleShirt = -1;
            }
        }else{
            if(currentMaleShirt < 0){
                return;
            }else{
                maleAvatarBody.SetClothingVisibility(maleShirt[currentMaleShirt].ID, false);
                currentMaleShirt = -1;
            }
        }
    }
    #endregion

    #region PANTS
    /// <summary>
    /// Steps forward through owned pants with wrap-around, then runs CheckCompatibility.
    /// </summary>
    public void ChangePants(){
        if(!genderIsMale){
            if(currentFemalePants >= 0){
                femaleAvatarBody.SetClothingVisibility(femalePants[currentFemalePants].ID, false);
            }

            currentFemalePants += 1;
            if(currentFemalePants >= femalePants.Length){
                currentFemalePants = 0;
            }

            // Unowned pants are skipped by calling again from the advanced index.
            if(ItemIsOwned(femalePants[currentFemalePants])){
                femaleAvatarBody.SetClothingVisibility(femalePants[currentFemalePants].ID, true);
                CheckCompatibility();
            }else{
                ChangePants();
            }
        }else{
            // Male branch of the forward pants cycle.
            if(currentMalePants >= 0){
                maleAvatarBody.SetClothingVisibility(malePants[currentMalePants].ID, false);
            }

            currentMalePants += 1;
            if(currentMalePants >= malePants.Length){
                currentMalePants = 0;
            }

            // Unowned male pants are skipped by recursing forward.
            if(ItemIsOwned(malePants[currentMalePants])){
                maleAvatarBody.SetClothingVisibility(malePants[currentMalePants].ID, true);
                CheckCompatibility();
            }else{
                ChangePants();
            }
        }
    }

    /// <summary>
    /// Steps backward through owned pants. From 0 or -1 it wraps to the last entry.
    /// </summary>
    public void ChangePrevPants(){
        if(!genderIsMale){
            if(currentFemalePants >= 0){
                femaleAvatarBody.SetClothingVisibility(femalePants[currentFemalePants].ID, false);
            }

            currentFemalePants -= 1;
            if(currentFemalePants < 0){
                currentFemalePants = femalePants.Length - 1;
            }

            // Unowned pants are skipped by recursing backward.
            if(ItemIsOwned(femalePants[currentFemalePants])){
                femaleAvatarBody.SetClothingVisibility(femalePants[currentFemalePants].ID, true);
                CheckCompatibility();
            }else{
                ChangePrevPants();
            }
        }else{
            // Male branch of the backward pants cycle.
            if(currentMalePants >= 0){
                maleAvatarBody.SetClothingVisibility(malePants[currentMalePants].ID, false);
            }

            currentMalePants -= 1;
            if(currentMalePants < 0){
                currentMalePants = malePants.Length - 1;
            }

            if(ItemIsOwned(malePants[currentMalePants])){
                maleAvatarBody.SetClothingVisibility(malePants[currentMalePants].ID, true);
                CheckCompatibility();
            }else{
                ChangePrevPants();
            }
        }
    }

    /// <summary>
    /// Hides the active body's pants and sets the index to -1. It does nothing if the slot is
    /// already empty.
    /// </summary>
    public void TakeOffPants(){
        if(!genderIsMale){
            if(currentFemalePants < 0){
                return;
            }else{
                femaleAvatarBody.SetClothingVisibility(femalePants[currentFemalePants].ID, false);
                currentFemalePants = -1;
            }
        }else{
            if(currentMalePants < 0){
                return;
            }else{
                maleAvatarBody.SetClothingVisibility(malePants[currentMalePants].ID, false);
                currentMalePants = -1;
            }
        }
    }
    #endregion

    #region SHOES
    /// <summary>
    /// Steps forward through owned shoe pairs with wrap-around, hiding and showing left and right
    /// together. Ownership is judged only by the left piece. The length of the left array decides
    /// where the index wraps.
    /// </summary>
    public void ChangeShoes(){
        if(!genderIsMale){
            if(currentFemaleShoes >= 0){
                femaleAvatarBody.SetClothingVisibility(femaleShoesL[currentFemaleShoes].ID, false);
                femaleAvatarBody.SetClothingVisibility(femaleShoesR[currentFemaleShoes].ID, false);
            }

            currentFemaleShoes += 1;
            if(currentFemaleShoes >= femaleShoesL.Length){
                currentFemaleShoes = 0;
            }

            // Only the left shoe's ownership is checked before both pieces of the pair are shown.
            if(ItemIsOwned(femaleShoesL[currentFemaleShoes])){
                femaleAvatarBody.SetClothingVisibility(femaleShoesL[currentFemaleShoes].ID, true);
                femaleAvatarBody.SetClothingVisibility(femaleShoesR[currentFemaleShoes].ID, true);
                CheckCompatibility();
            }else{
                ChangeShoes();
            }
        }else{
            // Male branch. The pair shares one index, as on the female body.
            if(currentMaleShoes >= 0){
                maleAvatarBody.SetClothingVisibility(maleShoesL[currentMaleShoes].ID, false);
                maleAvatarBody.SetClothingVisibility(maleShoesR[currentMaleShoes].ID, false);
            }

            currentMaleShoes += 1;
            if(currentMaleShoes >= maleShoesL.Length){
                currentMaleShoes = 0;
            }

            // Only the left male shoe's ownership is checked before both pieces are shown.
            if(ItemIsOwned(maleShoesL[currentMaleShoes])){
                maleAvatarBody.SetClothingVisibility(maleShoesL[currentMaleShoes].ID, true);
                maleAvatarBody.SetClothingVisibility(maleShoesR[currentMaleShoes].ID, true);
                CheckCompatibility();
            }else{
                ChangeShoes();
            }
        }
        // This runs after either branch, including on the way back out of each recursive call. One
        // click can therefore run CheckCompatibility several times.
        CheckCompatibility();
    }

    /// <summary>
    /// Steps backward through owned shoe pairs, wrapping from 0 or -1 to the last pair.
    /// </summary>
    public void ChangePrevShoes(){
        if(!genderIsMale){
            if(currentFemaleShoes >= 0){
                femaleAvatarBody.SetClothingVisibility(femaleShoesL[currentFemaleShoes].ID, false);
                femaleAvatarBody.SetClothingVisibility(femaleShoesR[currentFemaleShoes].ID, false);
            }

            currentFemaleShoes -= 1;
            if(currentFemaleShoes < 0){
                currentFemaleShoes = femaleShoesL.Length - 1;
            }

            // Unowned pairs are skipped by recursing backward.
            if(ItemIsOwned(femaleShoesL[currentFemaleShoes])){
                femaleAvatarBody.SetClothingVisibility(femaleShoesL[currentFemaleShoes].ID, true);
                femaleAvatarBody.SetClothingVisibility(femaleShoesR[currentFemaleShoes].ID, true);
                CheckCompatibility();
            }else{
                ChangePrevShoes();
            }
        }else{
            // Male branch of the backward shoe cycle.
            if(currentMaleShoes >= 0){
                maleAvatarBody.SetClothingVisibility(maleShoesL[currentMaleShoes].ID, false);
                maleAvatarBody.SetClothingVisibility(maleShoesR[currentMaleShoes].ID, false);
            }

            currentMaleShoes -= 1;
            if(currentMaleShoes < 0){
                currentMaleShoes = maleShoesL.Length - 1;
            }

            if(ItemIsOwned(maleShoesL[currentMaleShoes])){
                maleAvatarBody.SetClothingVisibility(maleShoesL[currentMaleShoes].ID, true);
                maleAvatarBody.SetClothingVisibility(maleShoesR[currentMaleShoes].ID, true);
                CheckCompatibility();
            }else{
                ChangePrevShoes();
            }
        }
    }

    /// <summary>
    /// Hides both shoes of the current pair and empties the slot. It does nothing when no shoes are
    /// worn.
    /// </summary>
    public void TakeOffShoes(){
        if(!genderIsMale){
            if(currentFemaleShoes < 0){
                return;
            }else{
                femaleAvatarBody.SetClothingVisibility(femaleShoesL[currentFemaleShoes].ID, false);
                femaleAvatarBody.SetClothingVisibility(femaleShoesR[currentFemaleShoes].ID, false);
                currentFemaleShoes = -1;
            }
        }else{
            if(currentMaleShoes < 0){
                return;
            }else{
                maleAvatarBody.SetClothingVisibility(maleShoesL[currentMaleShoes].ID, false);
                maleAvatarBody.SetClothingVisibility(maleShoesR[currentMaleShoes].ID, false);
                currentMaleShoes = -1;
            }
        }
    }
    #endregion

    /// <summary>
    /// Decides whether a hair may be shown. It returns false when no ApplicationController exists.
    /// Two specific IDs count as owned without any store entry. Otherwise the result is the owned
    /// flag of the first store item whose itemName equals the hair ID, and false if none matches.
    /// Unlike ItemIsOwned, it does not consult the starting-costume sets.
    /// </summary>
    private bool HairIsOwned(CIhair hair){
        ApplicationController appController;
        if(ApplicationController.GetInstance() != null){
            appController = ApplicationController.GetInstance();
        }else{
            return false;
        }

        // These two IDs are accepted before the store is searched.
        if(hair.ID.Equals("a30d2f75-014f-4d4e-9fbc-106673d0315b") || hair.ID.Equals("a11c8ddb-3b96-4b87-b178-794138bcd242")){
            return true;
        }

        // The first store match decides, so a listed but unowned hair returns false.
        foreach(GameObject go in appController.store.items){
            if(go.GetComponent<AvatarShopItemController>().itemName.Equals(hair.ID)){
                return go.GetComponent<AvatarShopItemController>().owned;
            }
        }

        return false;
    }

    /// <summary>
    /// Decides whether a clothing piece may be shown. A store item with a matching itemName decides
    /// outright, even when it is unowned. The starting-costume arrays are reached only for IDs with
    /// no store item. Both female and male sets are checked whatever genderIsMale is.
    /// </summary>
    private bool ItemIsOwned(CIclothing item){
        ApplicationController appController;
        if(ApplicationController.GetInstance() != null){
            appController = ApplicationController.GetInstance();
        }else{
            return false;
        }

        // Store lookup by itemName equal to the piece ID. Here an unowned match returns false
        // before the set arrays are checked.
        foreach(GameObject go in appController.store.items){
            if(go.GetComponent<AvatarShopItemController>().itemName.Equals(item.ID)){
                return go.GetComponent<AvatarShopItemController>().owned;
            }
        }

        // This flag starts true, so pieces listed in femaleAvatar1Items are owned unless a store
        // item says otherwise.
        if(femaleAvatar1Owned){
            for(int i = 0; i < femaleAvatar1Items.Length; i++){
                if(item.ID.Equals(femaleAvatar1Items[i].ID)){
                    return true;
                }
            }
        }

        // Set 2 counts only after CheckAvailable has set its flag.
        if(femaleAvatar2Owned){
            for(int i = 0; i < femaleAvatar2Items.Length; i++){
                if(item.ID.Equals(femaleAvatar2Items[i].ID)){
                    return true;
                }
            }
        }

        // Set 3 counts only after CheckAvailable has set its flag.
        if(femaleAvatar3Owned){
            for(int i = 0; i < femaleAvatar3Items.Length; i++){
                if(item.ID.Equals(femaleAvatar3Items[i].ID)){
                    return true;
                }
            }
        }

        // Set 4 counts only after CheckAvailable has set its flag.
        if(femaleAvatar4Owned){
            for(int i = 0; i < femaleAvatar4Items.Length; i++){
                if(item.ID.Equals(femaleAvatar4Items[i].ID)){
                    return true;
                }
            }
        }

        // This flag also starts true, so male set 1 pieces are owned by default.
        if(maleAvatar1Owned){
            for(int i = 0; i < maleAvatar1Items.Length; i++){
                if(item.ID.Equals(maleAvatar1Items[i].ID)){
                    return true;
                }
            }
        }

        // Male sets 2 to 4 count only after CheckAvailable has set their flags.
        if(maleAvatar2Owned){
            for(int i = 0; i < maleAvatar2Items.Length; i++){
                if(item.ID.Equals(maleAvatar2Items[i].ID)){
                    return true;
                }
            }
        }

        if(maleAvatar3Owned){
            for(int i = 0; i < maleAvatar3Items.Length; i++){
                if(item.ID.Equals(maleAvatar3Items[i].ID)){
                    return true;
                }
            }
        }

        if(maleAvatar4Owned){
            for(int i = 0; i < maleAvatar4Items.Length; i++){
                if(item.ID.Equals(maleAvatar4Items[i].ID)){
                    return true;
                }
            }
        }

        // An ID found neither in the store nor in any owned set is treated as not owned.
        return false;
    }

    /// <summary>
    /// Re-applies visibility rules that depend on combinations on the active body. It changes only
    /// visibility, never an index. A piece hidden here stays selected, stays saved and reappears
    /// once the rule stops applying. For an empty slot, some branches show entry 0 while the index
    /// stays -1.
    /// </summary>
    private void CheckCompatibility(){
        if(!genderIsMale){
            // The female shirt rules run only while a shirt is selected. With no shirt, control
            // goes straight to the jacket rules.
            if(currentFemaleShirt >= 0){
                // Contains performs a substring match on the ID. With this shirt the jacket and
                // pants are hidden and shoes are shown, falling back to pair 0.
                if(femaleShirt[currentFemaleShirt].ID.Contains("d9362e05-ee8d-4c0d-9e04-81f1dbf7e8a9")){
                    if(currentFemaleJacket != -1){
                        femaleAvatarBody.SetClothingVisibility(femaleJacket[currentFemaleJacket].ID, false);
                    }
                    if(currentFemalePants != -1){
                        femaleAvatarBody.SetClothingVisibility(femalePants[currentFemalePants].ID, false);
                    }
                    if(currentFemaleShoes != -1){
                        femaleAvatarBody.SetClothingVisibility(femaleShoesL[currentFemaleShoes].ID, true);
                        femaleAvatarBody.SetClothingVisibility(femaleShoesR[currentFemaleShoes].ID, true);
                    }else{
                        // With no shoes selected, pair 0 is shown but currentFemaleShoes stays -1,
                        // so saving still writes "-1" for shoes.
                        femaleAvatarBody.SetClothingVisibility(femaleShoesR[0].ID, true);
                        femaleAvatarBody.SetClothingVisibility(femaleShoesL[0].ID, true);
                    }
                    // Returning here skips the jacket rules, so this shirt rule takes precedence.
                    return;
                }

                // With this shirt the jacket, pants and shoes are all hidden.
                if(femaleShirt[currentFemaleShirt].ID.Contains("85499e6d-ba00-4b52-ad83-7766cee7da16")){
                    if(currentFemaleJacket != -1){
                        femaleAvatarBody.SetClothingVisibility(femaleJacket[currentFemaleJacket].ID, false);
                    }
                    if(currentFemalePants != -1){
                        femaleAvatarBody.SetClothingVisibility(femalePants[currentFemalePants].ID, false);
                    }
                    if(currentFemaleShoes != -1){
                        femaleAvatarBody.SetClothingVisibility(femaleShoesL[currentFemaleShoes].ID, false);
                        femaleAvatarBody.SetClothingVisibility(femaleShoesR[currentFemaleShoes].ID, false);
                    }
                    return;
                }

                // For any other shirt every slot is shown, and empty pants or shoes slots fall
                // back to entry 0.
                if(currentFemaleJacket != -1){
                    femaleAvatarBody.SetClothingVisibility(femaleJacket[currentFemaleJacket].ID, true);
                }
                if(currentFemaleShirt != -1){
                    femaleAvatarBody.SetClothingVisibility(femaleShirt[currentFemaleShirt].ID, true);
                }else{
                    femaleAvatarBody.SetClothingVisibility(femaleShirt[0].ID, true);
                }
                if(currentFemalePants != -1){
                    femaleAvatarBody.SetClothingVisibility(femalePants[currentFemalePants].ID, true);
                }else{
                    femaleAvatarBody.SetClothingVisibility(femalePants[0].ID, true);
                }
                if(currentFemaleShoes != -1){
                    femaleAvatarBody.SetClothingVisibility(femaleShoesL[currentFemaleShoes].ID, true);
                    femaleAvatarBody.SetClothingVisibility(femaleShoesR[currentFemaleShoes].ID, true);
                }else{
                    femaleAvatarBody.SetClothingVisibility(femaleShoesR[0].ID, true);
                    femaleAvatarBody.SetClothingVisibility(femaleShoesL[0].ID, true);
                }
            }
            // The jacket rules run after the shirt rules unless a shirt rule returned. A shirt
            // shown just above can therefore be hidden here by the jacket that matches the ID
            // below.
            if(currentFemaleJacket >= 0){
                // This jacket hides the shirt.
                if(femaleJacket[currentFemaleJacket].ID.Contains("b8747829-1e06-4015-9d6d-7b577fb15930")){
                    if(currentFemaleShirt != -1){
                        femaleAvatarBody.SetClothingVisibility(femaleShirt[currentFemaleShirt].ID, false);
                    }
                    return;
                }
                
                // For any other jacket, the jacket, shirt and pants are shown, with entry 0 for an
                // empty shirt or pants slot. Shoes are left as the shirt rules set them.
                if(currentFemaleJacket != -1){
                    femaleAvatarBody.SetClothingVisibility(femaleJacket[currentFemaleJacket].ID, true);
                }
                if(currentFemaleShirt != -1){
                    femaleAvatarBody.SetClothingVisibility(femaleShirt[currentFemaleShirt].ID, true);
                }else{
                    femaleAvatarBody.SetClothingVisibility(femaleShirt[0].ID, true);
                }
                if(currentFemalePants != -1){
                    femaleAvatarBody.SetClothingVisibility(femalePants[currentFemalePants].ID, true);
                }else{
                    femaleAvatarBody.SetClothingVisibility(femalePants[0].ID, true);
                }
            }
        }else{
            // The male body has no shirt-based rules, only jacket rules, and none of its branches
            // touch shoes.
            if(currentMaleJacket >= 0){
                // This jacket hides the shirt and leaves pants as they are.
                if(maleJacket[currentMaleJacket].ID.Contains("8fa0e7a8-c36e-45bf-85a0-46557145c35c")){
                    if(currentMaleShirt != -1){
                        maleAvatarBody.SetClothingVisibility(maleShirt[currentMaleShirt].ID, false);
                    }
                    return;
                }
                
                // This jacket shows the shirt, then hides it again when the shirt matches either
                // of the two IDs below. Pants are not touched.
                if(maleJacket[currentMaleJacket].ID.Contains("db8e2cd5-b3bf-48d5-89e9-21e537abcc00")){
                    if(currentMaleShirt != -1){
                        maleAvatarBody.SetClothingVisibility(maleShirt[currentMaleShirt].ID, true);
                        if(maleShirt[currentMaleShirt].ID.Contains("8e0d27cc-7d22-4f61-981b-08afee7e0639")){
                            maleAvatarBody.SetClothingVisibility(maleShirt[currentMaleShirt].ID, false);
                        }
                        if(maleShirt[currentMaleShirt].ID.Contains("a8b38701-cef1-4f6c-8e74-e242ca94e62b")){
                            maleAvatarBody.SetClothingVisibility(maleShirt[currentMaleShirt].ID, false);
                        }
                    }
                    return;
                }

                // For any other male jacket, the jacket, shirt and pants are shown, falling back
                // to entry 0 for an empty shirt or pants slot.
                if(currentMaleJacket != -1){
                    maleAvatarBody.SetClothingVisibility(maleJacket[currentMaleJacket].ID, true);
                }
                if(currentMaleShirt != -1){
                    maleAvatarBody.SetClothingVisibility(maleShirt[currentMaleShirt].ID, true);
                }else{
                    maleAvatarBody.SetClothingVisibility(maleShirt[0].ID, true);
                }
                if(currentMalePants != -1){
                    maleAvatarBody.SetClothingVisibility(malePants[currentMalePants].ID, true);
                }else{
                    maleAvatarBody.SetClothingVisibility(malePants[0].ID, true);
                }
            }else if (currentMaleJacket == -1){
                if(currentMaleJacket != -1){
                    maleAvatarBody.SetClothingVisibility(maleJacket[currentMaleJacket].ID, true);
                }
                if(currentMaleShirt != -1){
                    maleAvatarBody.SetClothingVisibility(maleShirt[currentMaleShirt].ID, true);
                }else{
                    maleAvatarBody.SetClothingVisibility(maleShirt[0].ID, true);
                }
                if(currentMalePants != -1){
                    maleAvatarBody.SetClothingVisibility(malePants[currentMalePants].ID, true);
                }else{
                    maleAvatarBody.SetClothingVisibility(malePants[0].ID, true);
                }
            }
        }
    }

    /// <summary>
    /// Sets one blend shape weight on a renderer after waiting for the next fixed update. It logs
    /// the grandparent name, object name, blend shape name and value first.
    /// </summary>
    IEnumerator ClothModifier(SkinnedMeshRenderer component, int index, int value){
        yield return new WaitForFixedUpdate();
        Debug.Log(component.transform.parent.parent.name + ", " + component.gameObject.name + "->" + component.sharedMesh.GetBlendShapeName(index) + " : " + value);
        component.SetBlendShapeWeight(index, value);
    }
    
    /// <summary>
    /// Hides every hair and clothing piece on both bodies, then starts waiting for login. The
    /// indices are not changed, so their values no longer match what is visible until
    /// LoadCustomization sets them.
    /// </summary>
    public void SetDefaultClothes(){
        List<CIclothing> femaleAvatarDefaultClothes = femaleAvatarBody.GetAllClothing();
        List<CIhair> femaleAvatarDefaultHair = femaleAvatarBody.GetAllHair();
        List<CIclothing> maleAvatarDefaultClothes = maleAvatarBody.GetAllClothing();
        List<CIhair> maleAvatarDefaultHair = maleAvatarBody.GetAllHair();
        
        foreach(CIhair chair in femaleAvatarDefaultHair){
            chair.SetVisibility(false);
        }
        foreach(CIhair chair in maleAvatarDefaultHair){
            chair.SetVisibility(false);
        }
        foreach(CIclothing cc in femaleAvatarDefaultClothes){
            femaleAvatarBody.SetClothingVisibility(cc.ID, false);
        }
        foreach(CIclothing cc in maleAvatarDefaultClothes){
            maleAvatarBody.SetClothingVisibility(cc.ID, false);
        }

        // Filling the lists here lets the load code read attachedFemaleHair[0] and
        // attachedMaleHair[0] without any ChangeHair call having run.
        if(attachedFemaleHair == null){
            attachedFemaleHair = femaleAvatarDefaultHair;
        }
        if(attachedMaleHair == null){
            attachedMaleHair = maleAvatarDefaultHair;
        }

        // Loading is deferred to a coroutine so it can wait for the login flag.
        StartCoroutine(WaitToLoadCustomization());
    }

    /// <summary>
    /// Checks userLogged once per second and loads the customization when it turns true. It needs
    /// ApplicationController.GetInstance() to be non-null on every check.
    /// </summary>
    IEnumerator WaitToLoadCustomization(){
        while(!ApplicationController.GetInstance().userLogged){
            yield return new WaitForSeconds(1.0f);
        }

        LoadCustomization();
    }

    /// <summary>
    /// Saves only the active body's selection. Each slot is stored as a piece ID, or "-1" when the
    /// slot is empty. It starts a cloud create or update and then writes the same values to
    /// customization.dat with BinaryFormatter. It reads KiiUser.CurrentUser directly, so it
    /// requires a logged-in user.
    /// </summary>
    public void SaveCustomization(){
        string temppath = Application.persistentDataPath + "/customization.dat";
        FileStream file;
        // File.OpenWrite opens an existing file at its start without truncating it. The new data
        // is written over the old bytes from the beginning.
        if(File.Exists(temppath)){
            file = File.OpenWrite(temppath);
        }else{
            file = File.Create(temppath);
        }
        
        #region CUSTOMIZATION HAIR
        // "-1" is the marker for an empty slot, and LoadCustomization compares against the same
        // string.
        string hairID = "-1";
        if(!genderIsMale){
            if(currentFemaleHair < 0){
                hairID = "-1";
            }else{
                hairID = attachedFemaleHair[currentFemaleHair].ID;
            }
        }else{
            if(currentMaleHair < 0){
                hairID = "-1";
            }else{
                hairID = attachedMaleHair[currentMaleHair].ID;
            }
        }
        #endregion
        #region CUSTOMIZATION JACKET
        string jacketID = "-1";
        if(!genderIsMale){
            if(currentFemaleJacket < 0){
                jacketID = "-1";
            }else{
                jacketID = femaleJacket[currentFemaleJacket].ID;
            }
        }else{
            if(currentMaleJacket < 0){
                jacketID = "-1";
            }else{
                jacketID = maleJacket[currentMaleJacket].ID;
            }
        }
        #endregion
        #region CUSTOMIZATION TOP
        string topID = "-1";
        if(!genderIsMale){
            if(currentFemaleShirt < 0){
                topID = "-1";
            }else{
                topID = femaleShirt[currentFemaleShirt].ID;
            }
        }else{
            if(currentMaleShirt < 0){
                topID = "-1";
            }else{
                topID = maleShirt[currentMaleShirt].ID;
            }
        }
        #endregion
        #region CUSTOMIZATION PANTS
        string pantsID = "-1";
        if(!genderIsMale){
            if(currentFemalePants < 0){
                pantsID = "-1";
            }else{
                pantsID = femalePants[currentFemalePants].ID;
            }
        }else{
            if(currentMalePants < 0){
                pantsID = "-1";
            }else{
                pantsID = malePants[currentMalePants].ID;
            }
        }
        #endregion
        #region CUSTOMIZATION SHOES
        string shoeIDL = "-1";
        string shoeIDR = "-1";
        if(!genderIsMale){
            if(currentFemaleShoes < 0){
                shoeIDL = "-1";
                shoeIDR = "-1";
            }else{
                shoeIDL = femaleShoesL[currentFemaleShoes].ID;
                shoeIDR = femaleShoesR[currentFemaleShoes].ID;
            }
        }else{
            if(currentMaleShoes < 0){
                shoeIDL = "-1";
                shoeIDR = "-1";
            }else{
                shoeIDL = maleShoesL[currentMaleShoes].ID;
                shoeIDR = maleShoesR[currentMaleShoes].ID;
            }
        }
        #endregion

        // The user's custom field AvatarUri tells whether a cloud avatar object exists. The first
        // save creates one, and later saves update it through the stored URI.
        if(!KiiUser.CurrentUser.Has("AvatarUri")){
            // The handler is subscribed before the object is created so it can record the new
            // object's URI in the user's AvatarUri field.
            KiiHelper.OnObjectCreatedInAppBucket += ObjectCreated;

            // Field names and values are paired by position, so both arrays must keep the same
            // order. Only this creation path stores the user ID.
            KiiHelper.CreateObjectInAppBucket("UserAvatar", new string[]{"avatarIsMale", "skinColor", "hair", "jacket", "shirt", "pants", "shoeL", "shoeR", "user"}, 
                                                            new System.Object[]{genderIsMale, currentSkinColor, hairID, jacketID, topID, pantsID, shoeIDL, shoeIDR, KiiUser.CurrentUser.ID});
        }else{
            // The object is addressed by its stored URI, and the same fields are set except user.
            KiiObject newObj = KiiObject.CreateByUri(KiiUser.CurrentUser.GetUri("AvatarUri"));

            newObj["avatarIsMale"] = genderIsMale;
            newObj["skinColor"] = currentSkinColor;
            newObj["hair"] = hairID;
            newObj["jacket"] = jacketID;
            newObj["shirt"] = topID;
            newObj["pants"] = pantsID;
            newObj["shoeL"] = shoeIDL;
            newObj["shoeR"] = shoeIDR;

            // The save result is not acted on, so a failed cloud update leaves only the local file
            // updated.
            newObj.Save((updatedObj, e) => {
                if(e != null){
                }
            });
        }

        // The local file is written right after the cloud request is started, whatever its
        // outcome.
        AvatarCustomizationData data = new AvatarCustomizationData(genderIsMale, 
            currentSkinColor,
            hairID,
            jacketID,
            topID,
            pantsID,
            shoeIDL,
            shoeIDR);
        // The file is closed right after serializing one AvatarCustomizationData.
        BinaryFormatter bf = new BinaryFormatter();
        bf.Serialize(file, data);
        file.Close();
    }

    /// <summary>
    /// Records the new avatar object's URI on the user unless the field is already set. It then
    /// unsubscribes itself, so it handles only one creation per subscription.
    /// </summary>
    private void ObjectCreated(KiiObject obj){
        if(!KiiUser.CurrentUser.Has("AvatarUri")){
            KiiHelper.CustomFields(new string[]{"AvatarUri"}, new System.Object[]{obj.Uri});
        }

        KiiHelper.OnObjectCreatedInAppBucket -= ObjectCreated;
    }

    /// <summary>
    /// Waits 2 seconds before fetching the cloud avatar. LoadCustomization starts this after
    /// applying local or default data.
    /// </summary>
    IEnumerator WaitForCloudCustomization(){
        yield return new WaitForSeconds(2.0f);
        LoadCloudCustomization();
    }

    /// <summary>
    /// Replaces the local save with the user's cloud avatar record and reloads from it. A user
    /// without AvatarUri gets no fetch, yet the flag stays set.
    /// </summary>
    public void LoadCloudCustomization(){
        if(cloudLoaded){
            return;
        }

        if(KiiUser.CurrentUser == null){
            return;
        }
        
        // This flag is set before the asynchronous Refresh starts. The cloud record is therefore
        // fetched at most once per controller instance, even when LoadCustomization schedules it
        // again; a failed fetch clears the flag.
        cloudLoaded = true;

        if(KiiUser.CurrentUser.Has("AvatarUri")){
            KiiObject newObj = KiiObject.CreateByUri(KiiUser.CurrentUser.GetUri("AvatarUri"));

            // Refresh is asynchronous, and everything after the error check runs in its callback.
            newObj.Refresh((refreshedObj, e) => {
                if(e != null){
                    // Clearing the flag on failure lets a later call try the fetch again.
                    cloudLoaded = false;
                    return;
                }
                // The cloud values overwrite customization.dat, using the same
                // open-without-truncate handling as SaveCustomization.
                string temppath = Application.persistentDataPath + "/customization.dat";
                FileStream file;
                if(File.Exists(temppath)){
                    file = File.OpenWrite(temppath);
                }else{
                    file = File.Create(temppath);
                }
                
                AvatarCustomizationData data = new AvatarCustomizationData(refreshedObj.GetBoolean("avatarIsMale"), 
                    refreshedObj.GetInt("skinColor"),
                    refreshedObj.GetString("hair"),
                    refreshedObj.GetString("jacket"),
                    refreshedObj.GetString("shirt"),
                    refreshedObj.GetString("pants"),
                    refreshedObj.GetString("shoeL"),
                    refreshedObj.GetString("shoeR"));
                BinaryFormatter bf = new BinaryFormatter();
                bf.Serialize(file, data);
                file.Close();

                // Reloading through the file applies the cloud values. The cloud fetch it
                // schedules returns at once because cloudLoaded is set.
                LoadCustomization();
            });
        }
    }

    /// <summary>
    /// Applies a saved outfit to the saved gender's body and records that gender in PlayerPrefs
    /// "Male" as 1 or 0. The other body is reset to its default outfit and deactivated. Slots are
    /// restored by ID. A saved ID that is missing from its array is still shown on the body, but
    /// its index stays -1.
    /// </summary>
    private void LoadCustomization(AvatarCustomizationData data){
        if (!data.isMale){
            genderIsMale = false;
            femaleAvatarBody.gameObject.SetActive(true);
            PlayerPrefs.SetInt("Male", 0);
            
            #region LOAD HAIR
            // With a saved hair ID that matches no entry, every hair is hidden and
            // currentFemaleHair keeps its previous value.
            if(!data.hairID.Equals("-1")){
                // The loop shows the saved hair and hides every other one.
                for(int i = 0; i < attachedFemaleHair.Count; i++){
                    if(attachedFemaleHair[i].ID.Equals(data.hairID)){
                        attachedFemaleHair[i].SetVisibility(true);
                        currentFemaleHair = i;
                    }else{
                        attachedFemaleHair[i].SetVisibility(false);
                    }
                }
            }else{
                currentFemaleHair = -1;
            }
            #endregion
            #region LOAD JACKET
            // TakeOffJacket follows genderIsMale, which was set just above, so this clears the
            // jacket on the body being loaded. It also leaves the index at -1 in every case before
            // the search below.
            TakeOffJacket();
            if(!data.jacketID.Equals("-1")){
                femaleAvatarBody.SetClothingVisibility(data.jacketID, true);
                for(int i = 0; i < femaleJacket.Length; i++){
                    if(femaleJacket[i].ID.Equals(data.jacketID)){
                        currentFemaleJacket = i;
                        break;
                    }
                }
            }else{
                currentFemaleJacket = -1;
            }
            #endregion
            #region LOAD TOP
            // The shirt is cleared first so the index is -1 unless the saved ID is found.
            TakeOffShirt();
            if(!data.topID.Equals("-1")){
                femaleAvatarBody.SetClothingVisibility(data.topID, true);
                for(int i = 0; i < femaleShirt.Length; i++){
                    if(femaleShirt[i].ID.Equals(data.topID)){
                        currentFemaleShirt = i;
                        break;
                    }
                }
            }else{
                currentFemaleShirt = -1;
            }
            #endregion
            #region LOAD PANTS
            // The pants slot is cleared first in the same way.
            TakeOffPants();
            if(!data.pantsID.Equals("-1")){
                femaleAvatarBody.SetClothingVisibility(data.pantsID, true);
                for(int i = 0; i < femalePants.Length; i++){
                    if(femalePants[i].ID.Equals(data.pantsID)){
                        currentFemalePants = i;
                        break;
                    }
                }
            }else{
                currentFemalePants = -1;
            }
            #endregion
            #region LOAD SHOES
            // The shared shoe index is found from the left ID alone. The right shoe is shown by
            // its own saved ID.
            TakeOffShoes();
            if(!data.shoeLID.Equals("-1")){
                femaleAvatarBody.SetClothingVisibility(data.shoeLID, true);
                for(int i = 0; i < femaleShoesL.Length; i++){
                    if(femaleShoesL[i].ID.Equals(data.shoeLID)){
                        currentFemaleShoes = i;
                        break;
                    }
                }
            }else{
                currentFemaleShoes = -1;
            }

            if(!data.shoeRID.Equals("-1")){
                femaleAvatarBody.SetClothingVisibility(data.shoeRID, true);
            }
            #endregion
            // After avatarInitialized is set, a user who is not logged in has this controller and
            // world3D deactivated.
            ApplicationController.GetInstance().avatarInitialized = true;
            if(!ApplicationController.GetInstance().userLogged){
                gameObject.SetActive(false);
                ApplicationController.GetInstance().world3D.SetActive(false);
            }

            #region MALE SET DEFAULT
            // The inactive male body gets hair 0, no jacket, and shirt, pants and shoes 0, so
            // switching gender later shows this default.
            attachedMaleHair[0].SetVisibility(true);
            currentMaleHair = 0;

            currentMaleJacket = -1;

            maleAvatarBody.SetClothingVisibility(maleShirt[0].ID, true);
            currentMaleShirt = 0;

            maleAvatarBody.SetClothingVisibility(malePants[0].ID, true);
            currentMalePants = 0;

            maleAvatarBody.SetClothingVisibility(maleShoesL[0].ID, true);
            maleAvatarBody.SetClothingVisibility(maleShoesR[0].ID, true);
            currentMaleShoes = 0;

            maleAvatarBody.gameObject.SetActive(false);
            #endregion
        }else{
            // Male branch. It has the same steps with the male arrays and indices.
            genderIsMale = true;
            maleAvatarBody.gameObject.SetActive(true);
            PlayerPrefs.SetInt("Male", 1);
            
            #region LOAD HAIR
            // The saved hair is shown and every other male hair hidden. With no match the index
            // keeps its previous value.
            if(!data.hairID.Equals("-1")){
                for(int i = 0; i < attachedMaleHair.Count; i++){
                    if(attachedMaleHair[i].ID.Equals(data.hairID)){
                        attachedMaleHair[i].SetVisibility(true);
                        currentMaleHair = i;
                    }else{
                        attachedMaleHair[i].SetVisibility(false);
                    }
                }
            }else{
                currentMaleHair = -1;
            }
            #endregion
            #region LOAD JACKET
            // TakeOffJacket follows genderIsMale, set just above, so the male jacket is cleared
            // before the saved one is applied.
            TakeOffJacket();
            if(!data.jacketID.Equals("-1")){
                maleAvatarBody.SetClothingVisibility(data.jacketID, true);
                for(int i = 0; i < maleJacket.Length; i++){
                    if(maleJacket[i].ID.Equals(data.jacketID)){
                        currentMaleJacket = i;
                        break;
                    }
                }
            }else{
                currentMaleJacket = -1;
            }
            #endregion
            #region LOAD TOP
            TakeOffShirt();
            if(!data.topID.Equals("-1")){
                maleAvatarBody.SetClothingVisibility(data.topID, true);
                for(int i = 0; i < maleShirt.Length; i++){
                    if(maleShirt[i].ID.Equals(data.topID)){
                        currentMaleShirt = i;
                        break;
                    }
                }
            }else{
                currentMaleShirt = -1;
            }
            #endregion
            #region LOAD PANTS
            TakeOffPants();
            if(!data.pantsID.Equals("-1")){
                maleAvatarBody.SetClothingVisibility(data.pantsID, true);
                for(int i = 0; i < malePants.Length; i++){
                    if(malePants[i].ID.Equals(data.pantsID)){
                        currentMalePants = i;
                        break;
                    }
                }
            }else{
                currentMalePants = -1;
            }
            #endregion
            #region LOAD SHOES
            // The male shoe index is taken from the left ID, and the right shoe is shown by its
            // own ID.
            TakeOffShoes();
            if(!data.shoeLID.Equals("-1")){
                maleAvatarBody.SetClothingVisibility(data.shoeLID, true);
                for(int i = 0; i < maleShoesL.Length; i++){
                    if(maleShoesL[i].ID.Equals(data.shoeLID)){
                        currentMaleShoes = i;
                        break;
                    }
                }
            }else{
                currentMaleShoes = -1;
            }

            if(!data.shoeRID.Equals("-1")){
                maleAvatarBody.SetClothingVisibility(data.shoeRID, true);
            }
            #endregion
            // The same initialization flag and logged-out handling as the female branch.
            ApplicationController.GetInstance().avatarInitialized = true;
            if(!ApplicationController.GetInstance().userLogged){
                gameObject.SetActive(false);
                ApplicationController.GetInstance().world3D.SetActive(false);
            }

            #region FEMALE SET DEFAULT
            // The inactive female body defaults to entry 0 in every slot, jacket included. The
            // male default leaves the jacket empty.
            attachedFemaleHair[0].SetVisibility(true);
            currentFemaleHair = 0;

            femaleAvatarBody.SetClothingVisibility(femaleJacket[0].ID, true);
            currentFemaleJacket = 0;

            femaleAvatarBody.SetClothingVisibility(femaleShirt[0].ID, true);
            currentFemaleShirt = 0;

            femaleAvatarBody.SetClothingVisibility(femalePants[0].ID, true);
            currentFemalePants = 0;

            femaleAvatarBody.SetClothingVisibility(femaleShoesL[0].ID, true);
            femaleAvatarBody.SetClothingVisibility(femaleShoesR[0].ID, true);
            currentFemaleShoes = 0;

            femaleAvatarBody.gameObject.SetActive(false);
            #endregion
        }
        // Skin colour is applied after genderIsMale is set, so it tints the loaded body.
        // CheckCompatibility runs last, after all indices are final.
        SetSkinColor(data.skinColor);
        CheckCompatibility();
    }

    /// <summary>
    /// Restores the outfit from customization.dat. A missing or empty file puts both bodies in
    /// their default outfits and deactivates the male body. A non-empty file is deserialized and
    /// applied by the overload above. Every path schedules WaitForCloudCustomization, so a cloud
    /// record can replace the result.
    /// </summary>
    public void LoadCustomization(){
        string temppath = Application.persistentDataPath + "/customization.dat";
        FileStream file;
        if(File.Exists(temppath)){
            // The file stays open until after deserialization, or until the empty-file branch
            // closes it.
            file = File.OpenRead(temppath);
        }else{
            #region SET DEFAULT FEMALE CLOTHES
            // Default female outfit: entry 0 for hair and every clothing slot.
            attachedFemaleHair[0].SetVisibility(true);
            currentFemaleHair = 0;

            femaleAvatarBody.SetClothingVisibility(femaleJacket[0].ID, true); //Jacket
            currentFemaleJacket = 0;

            femaleAvatarBody.SetClothingVisibility(femaleShirt[0].ID, true); //Shirt
            currentFemaleShirt = 0;

            femaleAvatarBody.SetClothingVisibility(femalePants[0].ID, true); //Pants
            currentFemalePants = 0;

            femaleAvatarBody.SetClothingVisibility(femaleShoesL[0].ID, true); //Shoes
            femaleAvatarBody.SetClothingVisibility(femaleShoesR[0].ID, true); //Shoes
            currentFemaleShoes = 0;
            #endregion

            #region SET DEFAULT MALE CLOTHES
            // Default male outfit: hair 0, no jacket, and entry 0 for shirt, pants and shoes.
            attachedMaleHair[0].SetVisibility(true);
            currentMaleHair = 0;

            currentMaleJacket = -1;

            maleAvatarBody.SetClothingVisibility(maleShirt[0].ID, true);
            currentMaleShirt = 0;

            maleAvatarBody.SetClothingVisibility(malePants[0].ID, true);
            currentMalePants = 0;

            maleAvatarBody.SetClothingVisibility(maleShoesL[0].ID, true);
            maleAvatarBody.SetClothingVisibility(maleShoesR[0].ID, true);
            currentMaleShoes = 0;

            maleAvatarBody.gameObject.SetActive(false);
            #endregion
            // Without a save file the scene is still marked as initialized, and a logged-out user
            // has world3D hidden.
            ApplicationController.GetInstance().avatarInitialized = true;
            if(!ApplicationController.GetInstance().userLogged){
                ApplicationController.GetInstance().world3D.SetActive(false);
            }

            // The cloud fetch may still replace these defaults with the user's stored avatar.
            StartCoroutine(WaitForCloudCustomization());

            return;
        }

        // A zero-length file is handled like a missing one, with the same defaults.
        if(file.Length > 0){
            BinaryFormatter bf = new BinaryFormatter();
            // The binder admits only AvatarCustomizationData. Any other type name in the stream
            // makes Deserialize throw.
            bf.Binder = new CustomizationDataBinder();
            AvatarCustomizationData data = (AvatarCustomizationData)bf.Deserialize(file);
            file.Close();

            // The deserialized data decides gender, clothing, hair and skin colour.
            LoadCustomization(data);
        }else{
            file.Close();

            #region SET DEFAULT FEMALE CLOTHES
            // Default female outfit for an empty file.
            attachedFemaleHair[0].SetVisibility(true);
            currentFemaleHair = 0;

            femaleAvatarBody.SetClothingVisibility(femaleJacket[0].ID, true); //Jacket
            currentFemaleJacket = 0;

            femaleAvatarBody.SetClothingVisibility(femaleShirt[0].ID, true); //Shirt
            currentFemaleShirt = 0;

            femaleAvatarBody.SetClothingVisibility(femalePants[0].ID, true); //Pants
            currentFemalePants = 0;

            femaleAvatarBody.SetClothingVisibility(femaleShoesL[0].ID, true); //Shoes
            femaleAvatarBody.SetClothingVisibility(femaleShoesR[0].ID, true); //Shoes
            currentFemaleShoes = 0;
            #endregion

            #region SET DEFAULT MALE CLOTHES
            // Default male outfit for an empty file, with no jacket.
            attachedMaleHair[0].SetVisibility(true);
            currentMaleHair = 0;

            currentMaleJacket = -1;

            maleAvatarBody.SetClothingVisibility(maleShirt[0].ID, true);
            currentMaleShirt = 0;

            maleAvatarBody.SetClothingVisibility(malePants[0].ID, true);
            currentMalePants = 0;

            maleAvatarBody.SetClothingVisibility(maleShoesL[0].ID, true);
            maleAvatarBody.SetClothingVisibility(maleShoesR[0].ID, true);
            currentMaleShoes = 0;

            maleAvatarBody.gameObject.SetActive(false);
            #endregion
            ApplicationController.GetInstance().avatarInitialized = true;
            if(!ApplicationController.GetInstance().userLogged){
                ApplicationController.GetInstance().world3D.SetActive(false);
            }
        }

        // Reached only after a non-empty or empty existing file. The missing-file branch returned
        // after scheduling its own fetch.
        StartCoroutine(WaitForCloudCustomization());
    }

    /// <summary>
    /// Flips the gender and swaps which body is active. Unlike SetMaleAvatar and SetFemaleAvatar,
    /// it does not re-apply skin colour or compatibility.
    /// </summary>
    public void ChangeAvatarGender(){
        if(genderIsMale){
            genderIsMale = false;

            femaleAvatarBody.gameObject.SetActive(true);
            maleAvatarBody.gameObject.SetActive(false);
        }else{
            genderIsMale = true;

            femaleAvatarBody.gameObject.SetActive(false);
            maleAvatarBody.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Switches to the male body and applies the current skin index to its materials. It then
    /// re-runs CheckCompatibility and refreshes the customize view's buttons.
    /// </summary>
    public void SetMaleAvatar(){
        genderIsMale = true;
        femaleAvatarBody.gameObject.SetActive(false);
        maleAvatarBody.gameObject.SetActive(true);
        SetSkinColor(currentSkinColor);

        CheckCompatibility();
        ApplicationController.GetInstance().customizeView.CheckButtons();
    }

    /// <summary>
    /// Switches to the female body with the same follow-up steps as SetMaleAvatar.
    /// </summary>
    public void SetFemaleAvatar(){
        genderIsMale = false;
        femaleAvatarBody.gameObject.SetActive(true);
        maleAvatarBody.gameObject.SetActive(false);
        SetSkinColor(currentSkinColor);

        CheckCompatibility();
        ApplicationController.GetInstance().customizeView.CheckButtons();
    }

    #region COLOR
    /// <summary>
    /// Tints two skin materials of the active body with color[index] and records the index for
    /// saving. The index must lie within the palette. The female renderer needs at least two
    /// materials and the male renderer at least three.
    /// </summary>
    public void SetSkinColor(int index){
        if(!genderIsMale){
            femaleMaterials.GetComponent<SkinnedMeshRenderer>().materials[1].color = color[index];
            femaleMaterials.GetComponent<SkinnedMeshRenderer>().materials[0].color = color[index];
        }else{
            maleMaterials.GetComponent<SkinnedMeshRenderer>().materials[2].color = color[index];
            maleMaterials.GetComponent<SkinnedMeshRenderer>().materials[0].color = color[index];
        }

        currentSkinColor = index;
    }
    #endregion

    /// <summary>
    /// Resolves types during deserialization of customization.dat. Only AvatarCustomizationData is
    /// returned, and anything else throws SerializationException, which aborts Deserialize.
    /// </summary>
    private sealed class CustomizationDataBinder : SerializationBinder {
        public override Type BindToType(string assemblyName, string typeName){
            // Only the full type name is compared, and the assembly name is ignored.
            if(typeName == typeof(AvatarCustomizationData).FullName){
                return typeof(AvatarCustomizationData);
            }
            throw new SerializationException("Unexpected type in customization data: " + typeName);
        }
    }
}
