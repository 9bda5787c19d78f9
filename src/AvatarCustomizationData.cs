/*
 * Holds one avatar's look as a Unity-serializable record: a male flag, a skin color number and
 * string IDs for hair, each clothing piece and each shoe.
 */
using UnityEngine;

[System.Serializable]
public class AvatarCustomizationData
{
	public bool isMale;
	public int skinColor;
	public string hairID;
	public string jacketID;
	public string topID;
	public string pantsID;
	public string shoeLID;
	public string shoeRID;

	public AvatarCustomizationData(bool isMale, int skinColor, string hairID, string jacketID, string topID, string pantsID, string shoeLID, string shoeRID){
		this.isMale = isMale;
		this.skinColor = skinColor;
		this.hairID = hairID;
		this.jacketID = jacketID;
		this.topID = topID;
		this.pantsID = pantsID;
		this.shoeLID = shoeLID;
		this.shoeRID = shoeRID;
	}
}
