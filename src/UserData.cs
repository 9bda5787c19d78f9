using UnityEngine;

/*
Class to serialize and save users token
 */
[System.Serializable]
public class UserData {
    /// <summary>
    /// Must stay a public field for JsonUtility, which writes {"token":"abc"} for "abc".
    /// </summary>
    public string token;

    public UserData(string token){
        this.token = token;
    }
}
