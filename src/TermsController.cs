/*
 * Requests the "terms" app bucket on enable and builds one prefab copy per string in the chosen
 * object's "terms" array. On disable it destroys those copies and unsubscribes, so re-enabling
 * starts from an empty list.
 */
using UnityEngine;
using KiiCorp.Cloud.Storage;
using JsonOrg;
using System;

public class TermsController : MonoBehaviour {
    public GameObject termPrefab;
    public Transform termsContainer;

    void OnEnable()
    {
        KiiHelper.OnObjectRetrievedFromAppBucket += ObjectRetrieved;
        KiiHelper.RetrieveObjectsFromAppBucket("terms");
    }

    void OnDisable()
    {
        foreach(Transform child in termsContainer.transform)
        {
            Destroy(child.gameObject);
        }
        KiiHelper.OnObjectRetrievedFromAppBucket -= ObjectRetrieved;
    }

    void ObjectRetrieved(KiiQueryResult<KiiObject> result, string bucketName)
    {
        KiiObject value;
        // Objects are picked by position: index 0 for English, 2 for Japanese and 1 for any other
        // language. The bucket must therefore hold at least three objects in that order.
        if (Application.systemLanguage.Equals(SystemLanguage.English))
        {
            value = result[0];
        }
        else if (Application.systemLanguage.Equals(SystemLanguage.Japanese))
        {
            value = result[2];
        }
        else
        {
            value = result[1];
        }

        if (value.Has("terms"))
        {
            JsonArray terms = value.GetJsonArray("terms");
            for (int i = 0; i < terms.Length(); i++)
            {
                Debug.Log(terms.GetString(i));
                // Parenting under termsContainer lets OnDisable find and destroy each copy.
                GameObject go = Instantiate(termPrefab, termsContainer);
                go.SetActive(true);
                go.GetComponent<TermContainer>().SetTerms(terms.GetString(i));
            }
        }
    }

    void Start () {
    
    }

	// Update is called once per frame
	void Update () {
		
	}
}
