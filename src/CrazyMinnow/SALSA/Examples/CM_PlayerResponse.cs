/*
 * Serializable player reply with its speaker, text and audio, an NPC dialog index defaulting to 0,
 * and an end flag.
 */
using UnityEngine;

namespace CrazyMinnow.SALSA.Examples
{
    [System.Serializable]
    public class CM_PlayerResponse
    {
        public GameObject player;
        public string playerText;
        public AudioClip playerAudio;
        public int npcDialogIndex = 0;
        public bool endDialog = false;
    }
}
