/*
 * Keeps a static, process-wide map from event-type strings to lists of parameterless callbacks.
 * Code can register callbacks, fire every callback of a type in registration order, and remove
 * callbacks by the object they are bound to. Types are plain strings, so any string works and the
 * constants below only give shared names.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Singular
{
    public class EventManager
    {
        #region Delegates

        public delegate void SingularEvent();

        #endregion

        #region Event Types

        public const string OnUserCreditsChangeEvent = "OnUserCreditsChangeEvent";
        public const string OnUserPremiumCreditsChangeEvent = "OnUserPremiumCreditsChangeEvent";
        public const string OnUserChangeLevelEvent = "OnUserChangeLevel";

        #endregion

        #region Private Static Variables

        /// <summary>
        /// A list is created on the first registration for a type and is never removed, even once
        /// it is emptied.
        /// </summary>
        private static Dictionary<string, List<SingularEvent>> eventHandlers = new Dictionary<string, List<SingularEvent>>();

        #endregion

        #region Public Static Methods

        public static void RegisterListenerForType(string type, SingularEvent listenerEvent)
        {
            if (!eventHandlers.ContainsKey(type))
            {
                eventHandlers.Add(type, new List<SingularEvent>());
            }

            // Duplicates are kept, so registering the same delegate twice makes it run twice per
            // FireEvent.
            eventHandlers[type].Add(listenerEvent);
        }

        public static void UnregisterListenerFromAll(object listener)
        {
            foreach (string key in eventHandlers.Keys)
            {
                UnregisterListenerFromType(listener, key);
            }
        }

        public static void UnregisterListenerFromType(object listener, string type)
        {
            if (eventHandlers.ContainsKey(type))
            {
                List<SingularEvent> listenersList = eventHandlers[type];

                for (int i = 0; i < listenersList.Count; ++i)
                {
                    // Matching is by delegate Target, so only callbacks bound to listener's
                    // instance methods are removed; static-method delegates have a null Target.
                    if (listenersList[i].Target == listener)
                    {
                        listenersList.RemoveAt(i);
                        // Steps back after a removal so the item shifted into slot i is not
                        // skipped; for [a.M, b.N, a.P] and listener a, both a entries go and b.N
                        // stays.
                        --i;
                    }
                }
            }
        }

        public static void FireEvent(string type)
        {
            // Firing a type with no registered callbacks does nothing.
            if (eventHandlers.ContainsKey(type))
            {
                List<SingularEvent> listenersList = eventHandlers[type];

                foreach (var listener in listenersList) 
                {
                    listener();
                }
            }
        }

        #endregion
    }
}
