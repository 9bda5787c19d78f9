using UnityEngine;

public class AvatarCharacterController : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }

    /// <summary>
    /// The int overload of Random.Range returns 0 to 9. Values 5 to 9 fire "wait1" and values 0 to
    /// 4 fire "wait2", so each has an even chance.
    /// </summary>
    void SetWait()
    {
        float wait = Random.Range(0, 10);
        Debug.Log(wait);
        if(wait > 4)
        {
            gameObject.GetComponent<Animator>().SetTrigger("wait1");
        }
        else
        {
            gameObject.GetComponent<Animator>().SetTrigger("wait2");
        }
        
    }

}
