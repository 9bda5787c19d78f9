/*
 * Holds UI Text references that show one ad's fields and counts.
 */
using UnityEngine;
using UnityEngine.UI;

public class AdComponentController : MonoBehaviour
{
    public Text id, code, title, url, clicks, views, type, region, cpm, cpc;
}
