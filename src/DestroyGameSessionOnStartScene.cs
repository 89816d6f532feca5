/*
 * Start and Update are both empty, so this component does nothing.
 */
using UnityEngine;

public class DestroyGameSessionOnStartScene : MonoBehaviour
{
    void Start()
    {
    }

    void Update()
    {
     
    }
}
