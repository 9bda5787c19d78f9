/*
 * Pairs a game object with an enum value choosing between the 2D and 3D variants.
 */
using UnityEngine;

namespace CrazyMinnow.SALSA.Examples
{
    public class CM_SalsaTypeAndObject
    {
        public enum SalsaTypeOf {Salsa2D, Salsa3D}
        public GameObject salsaGameObject;
        public SalsaTypeOf salsaType;
    }
}
