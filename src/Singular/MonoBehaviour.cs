/*
 * Base behaviour that removes every EventManager callback bound to this object when Unity destroys
 * it.
 */
using UnityEngine;

namespace Singular
{
    public class MonoBehaviour : UnityEngine.MonoBehaviour
    {
        #region Unity Lifecycle

        void OnDestroy()
        {
            EventManager.UnregisterListenerFromAll(this);
        }

        #endregion
    }
}
