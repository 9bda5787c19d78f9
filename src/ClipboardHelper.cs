using System.Reflection;
using System;
using UnityEngine;
 
 /// <summary>
 /// Reads and writes the clipboard through GUIUtility's static non-public systemCopyBuffer
 /// property, found by reflection.
 /// </summary>
 public class ClipboardHelper
 {
     static PropertyInfo m_systemCopyBufferProperty = null;
  
     /// <summary>
     /// Looks the property up once and caches it; if the lookup fails, every clipboard access
     /// throws.
     /// </summary>
     static PropertyInfo GetSystemCopyBufferProperty()
     {
         if (m_systemCopyBufferProperty == null)
         {
             Type T = typeof(GUIUtility);
             m_systemCopyBufferProperty = T.GetProperty( "systemCopyBuffer", BindingFlags.Static | BindingFlags.NonPublic);
             if (m_systemCopyBufferProperty == null)
                 throw new Exception("Can't access internal member 'GUIUtility.systemCopyBuffer' it may have been removed / renamed");
         }
  
         return m_systemCopyBufferProperty;
     }
  
     public static string clipBoard {
         get {
             PropertyInfo P = GetSystemCopyBufferProperty();
             return (string) P.GetValue(null, null);
         }
  
         set {
             PropertyInfo P = GetSystemCopyBufferProperty();
             P.SetValue(null, value, null);
         }
     }
 
 }
