using System.Collections;
using System.Collections.Generic;
using UnityEngine;
 
 /// <summary>
 /// Applies one blend-shape weight to the mesh, one fixed-update step after Start, instead of
 /// during Start itself.
 /// </summary>
 public class ClothModifier : MonoBehaviour
 {
     public SkinnedMeshRenderer meshRenderer;
     public int index;
     public int value;
 
     void Start ()
     {
         StartCoroutine(LateStart());
     }
 
     IEnumerator LateStart()
     {
         yield return new WaitForFixedUpdate ();
         meshRenderer.SetBlendShapeWeight(index, value);
     }
 }
