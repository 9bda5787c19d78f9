/*
 * Displays a given string in an assigned UI Text, replacing its previous content.
 */
using UnityEngine;
using UnityEngine.UI;

public class TermContainer : MonoBehaviour {
    [SerializeField] private Text info;

	public void SetTerms(string terms)
    {
        info.text = terms;
    }
}
