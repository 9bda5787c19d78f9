/*
 * Snapshots the state of a chat-list panel so it can be stored and later rebuilt. GetInfo copies
 * the panel's name, texts, flags and photo id into private fields, and SetInfo writes them back
 * onto a panel. SetInfo then loads the contact photo from a file under the app's persistent data
 * folder.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

[Serializable]
public class ChatInfo
{
    private String gameObjectName;
    private String shortMessage;
    private Boolean configured;
    private String contactName;
    private Boolean pending;

    /// <summary>
    /// Names a file under Application.persistentDataPath that holds the contact photo.
    /// </summary>
    public String photoId;

    private String id;
    private Boolean isGroup;

    public ChatInfo()
    {
    }

    /// <summary>
    /// Call GetInfo on some instance first; a fresh ChatInfo would write default field values onto
    /// the panel.
    /// </summary>
    public void SetInfo(FriendChatPanelViewController currentPanel)
    {
        currentPanel.gameObject.name = gameObjectName;
        currentPanel.shortMessage.text = shortMessage;
        currentPanel.configured = configured;
        currentPanel.contactName.text = contactName;
        currentPanel.id.text = id;
        currentPanel.isGroup = isGroup;
        currentPanel.contactName.text = contactName;
        currentPanel.pendingCircle.SetActive(pending);
        currentPanel.photoId = photoId;
        SetPhoto(currentPanel);
    }

    /// <summary>
    /// Does nothing when no file exists for the photo id.
    /// </summary>
    private void SetPhoto(FriendChatPanelViewController currentPanel)
    {
        if (File.Exists(Application.persistentDataPath + "/" + currentPanel.photoId))
        {
            Texture2D tex = new Texture2D(100, 100);
            tex.LoadImage(File.ReadAllBytes(Application.persistentDataPath + "/" + currentPanel.photoId));
            tex.Apply();
            // A texture with either side of exactly 8 pixels (e.g. 8×100) is not shown, and its
            // file is deleted.
            if (tex.width != 8 && tex.height != 8)
            {
                currentPanel.photo.texture = tex;
            }
            else
            {
                File.Delete(Application.persistentDataPath + "/" + currentPanel.photoId);
            }
        }
    }

    public void GetInfo(FriendChatPanelViewController currentPanel)
    {
        gameObjectName = currentPanel.gameObject.name;
        shortMessage = currentPanel.shortMessage.text;
        configured = currentPanel.configured;
        contactName = currentPanel.contactName.text;
        id = currentPanel.id.text;
        isGroup = currentPanel.isGroup;
        contactName = currentPanel.contactName.text;
        pending = currentPanel.pendingCircle.activeSelf;
        photoId = currentPanel.photoId;
    }
}
