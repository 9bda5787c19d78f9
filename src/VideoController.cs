using System;
using UnityEngine;

/*
 * Clase para gestionar el controlador del video manipulando 
 * su uri obteniendola o seteandola
 */
public class VideoController : MonoBehaviour
{

    // atributo para guardar la uri del video
    private Uri _videoUri;

    // getter de la uri del video
    public Uri getVideoUri()
    {
        return _videoUri;
    }

    // setter de la uri del video
    public void setVideoUri(Uri videoUri)
    {
        _videoUri = videoUri;
    }
}
