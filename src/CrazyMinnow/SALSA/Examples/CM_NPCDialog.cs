/*
 * Serializable NPC dialog step: speaker object, text, audio clip, possible player replies and an
 * end flag.
 */
using UnityEngine;

namespace CrazyMinnow.SALSA.Examples
{
    [System.Serializable]
    public class CM_NPCDialog
    {
        public GameObject npc;
        public string npcText;
        public AudioClip npcAudio;
        public CM_PlayerResponse[] playerResponse;
        public bool endDialog = false;
    }
}
